/*
 * Shows a modal dialog that asks the operator to identify an original fiscal transaction and
 * returns the entered values to the caller through ref parameters. OpenForm stores the
 * business-logic and device objects in static fields, and the click handlers rely on them, so it
 * must run before the dialog is shown. It then reads the device type and firmware release to pick
 * between two layouts, shows the dialog, and copies the field contents out once it closes. The Ok
 * button closes the dialog only after CheckValues accepts the input.
 */
using System;
using System.Windows.Forms;
using System.Globalization;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.DataClasses;
using QUAVORIX.FrontEnd.UserInterface.Interfaces;
using QUAVORIX.FrontEnd.UserInterface;
using QUAVORIX.FrontEnd.UserInterface.Controls;
using QUAVORIX.DbHelper;
using QUAVORIX.Utilities;
using QUAVORIX.Translation;

namespace FiscalPrinterEpsonFP90III
{
    public partial class LotteryRetryOrigTrans : Form
    {
        public static BLogic _bl;
        public static FiscalDevice _myInstance;

        /// <summary>
        /// 1 selects the layout with closing number, document number and serial number; 0 selects
        /// the layout with only the combo box. Set in OpenForm before ShowDialog, then read by
        /// CheckValues and by the copy-out step.
        /// </summary>
        int flag_know_doc = 1;

        public LotteryRetryOrigTrans()
        {
            InitializeComponent();

            UserInterfaceHelper.TranslateForm(this);
        }

        public int OpenForm(BLogic BL, FiscalDevice MyInstance, ref string closingNum, ref string docNum, ref string Serial, ref string dateDoc)
        {
            _bl = BL;
            _myInstance = MyInstance;

            DialogResult result;
            // The release is parsed with the invariant culture, so "10.04" is 10.04 on any locale.
            // For example, type "M" at 10.04 or type "I" at 6.04 gets the question below, while
            // "I" at 6.03 skips it. A release string that decimal.Parse cannot read makes it throw
            // here.
            if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && ((FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04M) || (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04M)))
            {
                // If the answer is no, the original-document fields are hidden, and the serial row
                // becomes a choice among three fixed entries.
                bool res = _bl.MsgQuestion("E' presente il documento commerciale originale della stampante fiscale?", int.MaxValue);
                if (!res)
                {
                    flag_know_doc = 0;
                    this.lblNumChiusura.Visible = false;
                    this.lblNumDoc.Visible = false;
                    this.tbNumChiusura.Visible = false;
                    this.tbNumDoc.Visible = false;
                    this.lblSerialNumber.Text = "Altro Documento ";
                    this.comboBox1.Visible = true;
                    this.tbSerialNumber.Visible = false;
                    // Clearing first keeps exactly three entries even if OpenForm runs again on
                    // the same instance.
                    this.comboBox1.Items.Clear();
                    this.comboBox1.Items.Add("POS");
                    this.comboBox1.Items.Add("VR");
                    this.comboBox1.Items.Add("ND");
                }
                else 
                {
                    flag_know_doc = 1;
                    this.lblNumChiusura.Visible = true;
                    this.lblNumDoc.Visible = true;
                    this.tbNumChiusura.Visible = true;
                    this.tbNumDoc.Visible = true;
                    this.lblSerialNumber.Text = "Serial Number RT";
                    this.comboBox1.Visible = false;
                    this.tbSerialNumber.Visible = true;
                }
            }
            else 
            {
                flag_know_doc = 1;
                this.lblNumChiusura.Visible = true;
                this.lblNumDoc.Visible = true;
                this.tbNumChiusura.Visible = true;
                this.tbNumDoc.Visible = true;
                this.lblSerialNumber.Text = "Serial Number RT";
                this.comboBox1.Visible = false;
                this.tbSerialNumber.Visible = true;
            }

            // Blocks until the Ok or Exit handler sets DialogResult, or the window is closed.
            result = this.ShowDialog();

            // The outputs are written whatever the dialog result, Cancel included, so callers must
            // check the return value. In the combo-box layout, closingNum and docNum are left as
            // the caller passed them.
            if (flag_know_doc == 1)
            {
                closingNum = string.Format("{0}", SafeConvert.ToString(this.tbNumChiusura.Text));
                docNum = string.Format("{0}", SafeConvert.ToString(this.tbNumDoc.Text));
                Serial = string.Format("{0}", SafeConvert.ToString(this.tbSerialNumber.Text));
            }
            else 
            {
                Serial = string.Format("{0}", SafeConvert.ToString(this.comboBox1.Text));
            }

            dateDoc = string.Format("{0}", SafeConvert.ToString(this.tbDocDate.Text));

            // Returns the numeric value of the DialogResult enum, for example OK is 1 and Cancel
            // is 2.
            return Convert.ToInt32(result);
        }

        private void btnFind_Click(object sender, EventArgs e)
        {
            // If validation fails, DialogResult stays unset and the dialog remains open for
            // correction.
            if (CheckValues())
            {
                this.DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Checks in order: required fields for the active layout, numeric content of the two
        /// numbers (only when flag_know_doc is 1), then the document date. The first failure shows
        /// a warning and returns false.
        /// </summary>
        private bool CheckValues()
        {
            if (flag_know_doc == 1)
            {
                if (string.IsNullOrEmpty(tbNumChiusura.Text) || string.IsNullOrEmpty(tbNumDoc.Text) || string.IsNullOrEmpty(tbDocDate.Text) || string.IsNullOrEmpty(tbSerialNumber.Text))
                {
                    _bl.MsgWarning(Trl.T("Dati Mancanti"), Int32.MaxValue);
                    return false;
                }
            }
            else 
            {
                if (string.IsNullOrEmpty(comboBox1.Text))
                {
                    _bl.MsgWarning(Trl.T("Dati Mancanti"), Int32.MaxValue);
                    return false;
                }
            }
            
            if (flag_know_doc == 1) 
            {
                if (!tbNumChiusura.Text.IsNumeric())
                {
                    _bl.MsgWarning(Trl.T("Num Chiusura Non Numerica"), Int32.MaxValue);
                    return false;
                }

                if (!tbNumDoc.Text.IsNumeric())
                {
                    _bl.MsgWarning(Trl.T("Num Documento Non Numerica"), Int32.MaxValue);
                    return false;
                }
            }

            // The date text is converted with DateTime.MinValue as the fallback. Empty text is
            // rejected in both layouts.
            if (!SafeConvert.ToDate(tbDocDate.Text, DateTime.MinValue).IsDateTime() || string.IsNullOrEmpty(tbDocDate.Text))
            {
                _bl.MsgWarning(Trl.T("Data Documento Non corretta (ddmmyy)"), Int32.MaxValue);
                return false;
            }

            return true;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        private void tbNumChiusura_Click(object sender, EventArgs e)
        {
            KeypadParameters par = new KeypadParameters(Trl.T("Num Chiusura"), 40);
            KeypadResult res;

            // The text box is changed only when the keypad call returns true; otherwise the
            // previous value stays.
            if (_bl.NumericKeypad(par, out res))
            {
                tbNumChiusura.Text = res.StringValue;
            }
        }

        private void tbNumDoc_Click(object sender, EventArgs e)
        {
            KeypadParameters par = new KeypadParameters(Trl.T("Num Doc"), 40);
            KeypadResult res;

            if (_bl.NumericKeypad(par, out res))
            {
                tbNumDoc.Text = res.StringValue;
            }
        }

        private void tbDocDate_Click(object sender, EventArgs e)
        {
            PromptDateParameters par = new PromptDateParameters();
            // The prompt opens on today's date. After RequestDate, the text is always overwritten
            // with par.DateValue in ddMMyyyy form: two-digit day, two-digit month, four-digit
            // year.
            using (DatePromptForm datePromptForm = new DatePromptForm())
            {
                par.DateValue = DateTime.Today;
                par.Title = Trl.T("Data Documento");
                datePromptForm.RequestDate(par);

                tbDocDate.Text = par.DateValue.ToString("ddMMyyyy");
            }
        }

        private void tbSerialNumber_Click(object sender, EventArgs e)
        {
            KeypadParameters par = new KeypadParameters(Trl.T("Serial Number"), 40);
            KeypadResult res;

            // Uses the alphanumeric keypad rather than the numeric one used for the two number
            // fields.
            if (_bl.AlphaKeypad(par, out res))
            {
                tbSerialNumber.Text = res.StringValue;
            }
        }
    }
}
