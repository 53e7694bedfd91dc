/*
 * Runs a modal form that asks the fiscal device for the status of one document, identified by
 * closing number, document number and a ddMMyy date. The operator fills these fields with the
 * on-screen keypad or the date prompt, or ProcessBarcode fills them from a scanned transaction
 * barcode. It decodes the barcode into a transaction, till and bookkeeping date, looks up the
 * stored document reference and splits it into the fields. Pressing Find validates the fields and
 * shows the four values the device returns. OpenForm must set the static fields before the
 * handlers that read them run.
 */
using System;
using System.Data;
using System.Windows.Forms;
using QUAVORIX.Debug;
using QUAVORIX.Utilities;
using QUAVORIX.DbHelper;
using QUAVORIX.Translation;
using QUAVORIX.FrontEnd.Devices;
using QUAVORIX.FrontEnd.Devices.SharedInterfaces;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.DataClasses;
using QUAVORIX.FrontEnd.UserInterface;
using QUAVORIX.FrontEnd.UserInterface.Interfaces;
using QUAVORIX.FrontEnd.UserInterface.Controls;

namespace FiscalPrinterEpsonFP90III
{
    public partial class LotterySingleStatus : Form, IObjectResult
    {
        /// <summary>
        /// Static, so every instance shares these and the most recent OpenForm call replaces them.
        /// </summary>
        public static BLogic _bl;
        public static FiscalDevice _myInstance;

        public LotterySingleStatus()
        {
            InitializeComponent();

            UserInterfaceHelper.TranslateForm(this);
        }

        /// <summary>
        /// Both fields are stored before ShowDialog blocks, so the handlers that run during the
        /// modal loop see them.
        /// </summary>
        public void OpenForm(BLogic BL, FiscalDevice MyInstance)
        {
            _bl = BL;
            _myInstance = MyInstance;

            ShowDialog();
        }
        private void posButton1_Click(object sender, EventArgs e)
        {
            CheckValues();
        }
        /// <summary>
        /// Checks run in order and the first failure shows a warning and returns false: any empty
        /// field, a non-numeric closing number, a non-numeric document number, then a date that
        /// does not convert. The result boxes are only overwritten when every check passes.
        /// </summary>
        private Boolean CheckValues()
        {
            if (string.IsNullOrEmpty(tbNumChiusura.Text) || string.IsNullOrEmpty(tbNumDoc.Text) || string.IsNullOrEmpty(tbDocDate.Text))
            {
                _bl.MsgWarning(Trl.T("Dati Mancanti"));
                return false;
            }
            else if (!tbNumChiusura.Text.IsNumeric())
            {
                _bl.MsgWarning(Trl.T("Num Chiusura Non Numerica"));
                return false;
            }
            else if (!tbNumDoc.Text.IsNumeric())
            {
                _bl.MsgWarning(Trl.T("Num Documento Non Numerica"));
                return false;
            }
            else if (!SafeConvert.ToDate(tbDocDate.Text).IsDateTime())
            {
                _bl.MsgWarning(Trl.T("Data Documento Non corretta (ddmmyy)"));
                return false;
            }
            else
            {
                // These empty strings are what the result boxes show for any ref output the device
                // call leaves unchanged.
                var paramResult = string.Empty;
                var paramErr = string.Empty;
                var ParamidAns = string.Empty;
                var paramTypeErr = string.Empty;

                _myInstance.GetLotterySingleStatus(tbNumChiusura.Text, tbNumDoc.Text, tbDocDate.Text
                        , ref paramResult,
                           ref paramErr,
                           ref ParamidAns,            
                           ref paramTypeErr);

                tbResult.Text = paramResult;
                tbErrCode.Text = paramErr;
                tbIDAnsw.Text = ParamidAns;
                tbTypeErr.Text = paramTypeErr;

                return true;
            }
        }

        private void tbNumChiusura_Click(object sender, EventArgs e)
        {
            var p = new KeypadParameters(Trl.T("Num Chiusura"), 40);

            KeypadResult res;

            // The box changes only when the keypad reports confirmation; otherwise the previous
            // text stays.
            if (_bl.NumericKeypad(p, out res))
                tbNumChiusura.Text = res.StringValue;
        }

        private void tbNumDoc_Click(object sender, EventArgs e)
        {
            var p = new KeypadParameters(Trl.T("Num Doc"), 40);

            KeypadResult res;

            if (_bl.NumericKeypad(p, out res))
                tbNumDoc.Text = res.StringValue;
        }

        /// <summary>
        /// The prompt starts at today, and the box is overwritten whatever the prompt returns, as
        /// six digits: day, month, two-digit year.
        /// </summary>
        private void tbDocDate_Click(object sender, EventArgs e)
        {
            PromptDateParameters myPrompt = new PromptDateParameters();

            using (var f = new DatePromptForm())
            {
                myPrompt.DateValue = DateTime.Today;
                myPrompt.Title = Trl.T("Data Documento");

                f.RequestDate(myPrompt);

                tbDocDate.Text = myPrompt.DateValue.ToString("ddMMyy");
            }
        }
        private void posButton2_Click(object sender, EventArgs e)
        {
            // Setting DialogResult on a modal form closes it, so ShowDialog in OpenForm returns
            // Cancel.
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
        }

        /// <summary>
        /// After the prefix the barcode holds 13 digits: 0-4 transaction number, 5-8 the till ID
        /// modulo 10000, 9-12 a day count added to the fixed base date. For example "00042" "0117"
        /// "0100" means transaction 42, a till whose ID ends in 0117, and 100 days after the base
        /// date.
        /// </summary>
        public bool ProcessBarcode(BarcodeInfo barcodeInfo)
        {
            if (IsTransactionBarcode(barcodeInfo))
            {
                string barcode = barcodeInfo.Barcode.Substring(_bl.DB.SystemParameters.TransactionIDBarcodePrefix.Length);

                int transNumber = SafeConvert.ToInt32(barcode.Substring(0, 5));

                int dayOffset = Convert.ToInt32(barcode.Substring(9, 4));
                DateTime bookDate = new DateTime(2009, 1, 1).AddDays(dayOffset);

                int tillID = 0;

                // The local till list is searched first; when online, a match in the central list
                // replaces it, and no central match leaves the local one.
                foreach (DbTill t in _bl.DB.SelectObjectArray<DbTill>("SELECT * FROM tills ORDER BY code"))
                {
                    if (Convert.ToInt32(barcode.Substring(5, 4)) == t.ID % 10000)
                    {
                        tillID = t.ID;
                        break;
                    }
                }

                if (_bl.DB.Online)
                {
                    DataTable dt = new DataTable();

                    try
                    {
                        dt = _bl.DB.CentralDbSelectDataTable("SELECT * FROM tills ORDER BY code");
                    }
                    catch (Exception ex)
                    {
                        // A failed central read returns false even if a local till already
                        // matched.
                        Trace.Trc(Trl.T("Unable to retrieve informations from the database"));
                        Trace.LogException(ex);

                        return false;
                    }

                    foreach (DataRow dr in dt.Rows)
                    {
                        int id = SafeConvert.ToInt32(dr["ID"]);

                        if (Convert.ToInt32(barcode.Substring(5, 4)) == id % 10000)
                        {
                            tillID = id;
                            break;
                        }
                    }
                }

                // Zero means neither list had a till with matching low four digits.
                if (tillID == 0)
                {
                    Trace.Trc(Trl.T("This transaction was made by an unknown till"));

                    return false;
                }

                String sqlString = String.Format("select rt_document_number from transactions where trans_num = {0} and bookkeeping_date = {1} and till_id = {2}", transNumber, SqlHelper.TO_DATE(bookDate), tillID);
                DataTable myDataTable = new DataTable();
                // Online the lookup goes to the central database, offline to the local one; only
                // the first returned row is used.
                if (_bl.DB.Online)
                {
                    myDataTable = _bl.DB.CentralDbSelectDataTable(sqlString);
                }
                else
                {
                    myDataTable = _bl.DB.ExecuteDataTable(sqlString);
                }

                if (myDataTable.Rows.Count > 0)
                {
                    string docRef = SafeConvert.ToString(myDataTable.Rows[0]["rt_document_number"]);

                    // The document reference is split at its first "-". For example, "0012-0345"
                    // gives document "0345" and closing "0012". A reference without one names no
                    // document.
                    if (docRef.IndexOf("-") < 0)
                        return false;
                    string strDocNum = docRef.Substring(docRef.IndexOf("-") + 1);
                    string strClosing = docRef.Substring(0, docRef.Length - strDocNum.Length - 1);

                    this.tbNumChiusura.Text = strClosing;
                    this.tbNumDoc.Text = strDocNum;
                    // Written in the same ddMMyy form the date prompt produces, so CheckValues
                    // treats both sources alike.
                    this.tbDocDate.Text = bookDate.ToString("ddMMyy");

                    // Only the input fields are filled; the device lookup still runs when the
                    // operator presses Find.
                    return true;
                }

            }
            return false;
        }
        #region IObjectResult Members
        object objRes;
        bool IObjectResult.AcceptObject(object o)
        {
            return o is BarcodeInfo || o is CardInfo;
        }

        object IObjectResult.ObjectResult
        {
            get { return objRes; }
            set
            {

            }
        }
        #endregion
        /// <summary>
        /// The length must be exactly the prefix plus 13, which the fixed substrings in
        /// ProcessBarcode rely on. With a two-character prefix, only 15-character barcodes pass.
        /// </summary>
        public bool IsTransactionBarcode(BarcodeInfo barcodeInfo)
        {
            return barcodeInfo.Barcode.StartsWith(_bl.DB.SystemParameters.TransactionIDBarcodePrefix)
                && barcodeInfo.Barcode.Length == 13 + _bl.DB.SystemParameters.TransactionIDBarcodePrefix.Length;
        }
    }
}
