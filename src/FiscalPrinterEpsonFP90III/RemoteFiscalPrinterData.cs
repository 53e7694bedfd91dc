/*
 * Two modal full-screen forms each collect one code, either from a scanned barcode or from an
 * on-screen alphanumeric keypad, and return it to the caller through a ref string. A third type is
 * a plain set of decimal totals. In each form, OpenForm pre-fills the display with the current
 * code, stores the BLogic used for warnings and the keypad, and blocks in ShowDialog. Scanned
 * barcodes arrive through the IObjectResult setter, and manual entries go through that same
 * setter, so both paths end in HandleBarcode writing the display label. Only the OK button copies
 * the label into Cod, after CheckValues passes; OpenForm then writes Cod into the ref argument and
 * returns the dialog result as an integer.
 */
using System;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.DataClasses;
using QUAVORIX.FrontEnd.Terminal;
using QUAVORIX.FrontEnd.UserInterface.Interfaces;
using QUAVORIX.FrontEnd.Devices.SharedInterfaces;
using QUAVORIX.Debug;
using QUAVORIX.Translation;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing;
using QUAVORIX.FrontEnd.DeviceManager;
using QUAVORIX.FrontEnd.UserInterface.Controls;
using QUAVORIX.Utilities;
using Trace = QUAVORIX.Debug.Trace;

namespace FiscalPrinterEpsonFP90III
{
    /// <summary>
    /// Pagina di Input codice lotteria
    /// </summary>
    class RemoteFrmLotteryCodeForm : RemoteForm, IObjectResult
    {
        private RemoteLabel lblTitle;
        /// <summary>
        /// tbCode is a label, not a text box: its text changes only through OpenForm's pre-fill or
        /// HandleBarcode, never by typing on it directly.
        /// </summary>
        private RemoteLabel tbCode;
        public RemoteButton btnOK;
        public RemoteButton btnCancelCode;
        public RemoteButton btnCancel;
        public RemoteButton btnManual;
        private RemotePanel panel1;
        /// <summary>
        /// Null until OpenForm assigns it; CheckValues and btnManual_Click both call through it, so
        /// those handlers rely on the form being shown via OpenForm rather than a bare ShowDialog.
        /// </summary>
        BLogic BL = null;
        private PluginEpsonFP90III plugin;
        /// <summary>
        /// Costruttore
        /// </summary>
        public RemoteFrmLotteryCodeForm()
        {
            // The form covers the whole terminal screen, and every control below takes its width
            // from these bounds.
            Bounds = new System.Drawing.Rectangle(0, 0, TerminalManager.Width, TerminalManager.Height);
           
            base.Name = "RemoteFrmLotteryCodeForm";
            lblTitle = new RemoteLabel();
            tbCode = new RemoteLabel();
            btnCancel = new RemoteButton();
            btnCancelCode = new RemoteButton();
            btnOK = new RemoteButton();
            btnManual = new RemoteButton();
            panel1 = new RemotePanel();


            lblTitle.BackColor = Color.LightSkyBlue;
            lblTitle.Font = new Font("Microsoft Sans Serif", 14.25F + FontFactor, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            // The title height scales with FontFactor converted to an integer, and Convert.ToInt32
            // rounds, so a factor of 1 gives 20 pixels and a factor of 2 gives 40.
            lblTitle.Bounds = new System.Drawing.Rectangle(0, 0, Bounds.Width, 20 * Convert.ToInt32(FontFactor));
            lblTitle.Name = "lblTitle";
            lblTitle.Text = "Inserimento Codice Lotteria";
            // Unlike the title and buttons, whose point size adds FontFactor, the code text
            // multiplies by it: a factor of 2 gives 24 points here against 14 on the buttons.
            tbCode.Font = new Font("Tahoma", 12F * FontFactor);
            tbCode.BackColor = Color.LightGray;
            tbCode.Name = "tbCode";
            btnCancel.DrawPushed = false;
            btnCancel.Font = new Font("Microsoft Sans Serif", 12f + FontFactor, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            btnCancel.ForeColor = Color.Red;
            btnCancel.Image = null;
            btnCancel.InvertedColors = false;
            btnCancel.Name = "btnCancel";
            btnCancel.Text = "Annulla";
            btnCancel.Visible = true;
            btnCancel.Click += new System.EventHandler(btnCancel_Click);
            btnCancelCode.Font = new Font("Microsoft Sans Serif", 12f + FontFactor, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            btnCancelCode.ForeColor = Color.Black;
            btnCancelCode.BackColor = Color.LightGray;
            btnCancelCode.InvertedColors = false;
            btnCancelCode.Name = "btnCancelCode";
            // Starts disabled; OpenForm enables it only when a non-empty code is passed in.
            btnCancelCode.Enabled = false;
            btnCancelCode.Text = "Cancella codice";
            btnCancelCode.Click += new System.EventHandler(btnCancelCode_Click);
            btnOK.Font = new Font("Microsoft Sans Serif", 12f + FontFactor, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            btnOK.ForeColor = Color.ForestGreen;
            btnOK.BackColor = Color.LightGray;
            btnOK.InvertedColors = false;
            btnOK.Name = "btnOK";
            btnOK.Text = "Conferma e chiudi";
            btnOK.Click += new System.EventHandler(btnOK_Click);
            btnManual.Font = new Font("Microsoft Sans Serif", 12f + FontFactor, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            btnManual.ForeColor = Color.DarkBlue;
            btnManual.BackColor = Color.LightGray;
            btnManual.Visible = true;
            btnManual.Name = "btnManual";
            btnManual.Text = "Immissione manuale";
            btnManual.Click += new System.EventHandler(btnManual_Click);
            // Posizionamento e dimensionamento componenti fianco cassiere
            lblTitle.Width = Bounds.Width;
            panel1.Width = Bounds.Width;
            panel1.Height = 100 * Convert.ToInt32(FontFactor);
            panel1.Bounds = new Rectangle(0, lblTitle.Height + lblTitle.Height, Bounds.Width, 100 * Convert.ToInt32(FontFactor));
            Trace.Log("Bounds.Width={0}; Bounds.Height={1}; panel1.Location={2}-{3} ", Bounds.Width, Bounds.Height, panel1.Bounds.X, panel1.Bounds.Y);
            // Controls stack vertically at fixed heights: the code label sits 5 pixels below the
            // title and is 60 pixels tall.
            tbCode.Bounds = new Rectangle(0, lblTitle.Height + 5, Bounds.Width, 60);
            // Each button is 50 pixels tall and starts 50 pixels below the title-plus-code block
            // plus every earlier button; with a 20-pixel title this gives Y values of 130, 180,
            // 230 and 280 for the manual, cancel, clear-code and OK buttons.
            btnManual.Bounds = new Rectangle(0, lblTitle.Height + tbCode.Height + 50, Bounds.Width, 50);
            btnCancel.Bounds = new Rectangle(0, lblTitle.Height + tbCode.Height + btnManual.Height + 50, Bounds.Width, 50);
            btnCancelCode.Bounds = new Rectangle(0, lblTitle.Height + tbCode.Height + btnManual.Height + btnCancel.Height + 50, Bounds.Width, 50);
            btnOK.Bounds = new Rectangle(0, lblTitle.Height + tbCode.Height + btnManual.Height + btnCancel.Height + btnCancelCode.Height + 50, Bounds.Width, 50);
            panel1.Name = "panel1";
            panel1.BackColor = SystemColors.Control;
            BackColor = Color.DarkGray;
            AddControl(btnManual);
            AddControl(btnOK);
            AddControl(btnCancelCode);
            AddControl(tbCode);
            AddControl(btnCancel);

            AddControl(lblTitle);
        }

        public int OpenForm(BLogic BL, PluginEpsonFP90III plugin, ref string LCode)
        {
            // A non-empty incoming code is shown and makes the clear-code button available; null
            // or empty leaves the display unchanged and the button disabled.
            if (!string.IsNullOrEmpty(LCode))
            {
                tbCode.Text = LCode;
                btnCancelCode.Enabled = true;
            }
            else
                btnCancelCode.Enabled = false;

            this.BL = BL;
            this.plugin = plugin;

            // Blocks until a button handler sets DialogResult and closes the form.
            DialogResult lResult = base.ShowDialog();

            // Runs for every result, not just OK: after Cancel or Abort the caller gets Cod's
            // current value, which stays the initial empty string unless an earlier OK on this
            // same instance set it.
            LCode = Cod;

            // The caller receives the integer value of the DialogResult, which distinguishes OK
            // from the confirm button, Cancel from the clear-code button and Abort from the cancel
            // button.
            return Convert.ToInt32(lResult);
        }
        #region IObjectResult Members

        bool IObjectResult.AcceptObject(object o)
        {
            // Tells the object-result mechanism that this form takes only BarcodeInfo objects;
            // anything else is refused.
            return (o is BarcodeInfo);
        }
        object objRes;
        object IObjectResult.ObjectResult
        {
            get { return objRes; }
            set
            {
                // Every assigned value is stored, but only a BarcodeInfo changes the display;
                // other values are kept and ignored by HandleBarcode.
                objRes = value;
                HandleBarcode();
            }
        }

        private void HandleBarcode()
        {
            Trace.Log("HandleBarcode");
            if (objRes is BarcodeInfo)
            {
                BarcodeInfo barcodeInfo = objRes as BarcodeInfo;
                // Overwrites whatever code is shown, so the latest scan or manual entry wins;
                // validation waits until OK.
                tbCode.Text = barcodeInfo.Barcode;
            }
        }
        #endregion


        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Abort is kept distinct from the Cancel returned by the clear-code button; neither
            // one touches Cod.
            DialogResult = DialogResult.Abort;
            Close();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // When validation fails the form stays open with a warning shown, so the user can scan
            // or type again.
            if (CheckValues())
            {
                // Cod is the only value OpenForm hands back, and this is the only place it is set.
                Cod = tbCode.Text;
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private bool CheckValues()
        {
            string lErrMsg = String.Empty;

            if (String.IsNullOrEmpty(tbCode.Text)) 
            {
                BL.MsgWarning(Trl.T("Codice Lotteria vuoto"), Int32.MaxValue);
                return false;
            }
            else
            {
                // Both bounds are inclusive: a 1-character code is rejected, 2 and 15 characters
                // are accepted, and 16 is rejected.
                if (tbCode.Text.Length < 2 || tbCode.Text.Length > 15)
                {
                    BL.MsgWarning(Trl.T("Il Codice Lotteria deve avere lunghezza compresa tra 2 e 15"), Int32.MaxValue);
                    return false;
                }
                else
                {
                    return true;
                }
            }
                
        }
        /// <summary>
        /// Starts empty and is overwritten only by a successful OK.
        /// </summary>
        string Cod = String.Empty;
        private void btnCancelCode_Click(object sender, EventArgs e)
        {
            // Returns Cancel rather than Abort, so the caller can tell the two buttons apart; like
            // Abort, it leaves Cod unchanged.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void btnManual_Click(object sender, EventArgs e)
        {
            KeypadParameters pars = new KeypadParameters(Trl.T("Inserire il codice lotteria"));
            // The keypad allows up to 200 characters, more than the 15 that CheckValues accepts,
            // so a long entry is displayed but then rejected on OK.
            pars.MaxLength = 200;
            pars.CloseEventObjectTypes.AddType(typeof(InfoTypesHandler));

            KeypadResult res;

            // Nothing happens when AlphaKeypad returns false; the code already shown stays in
            // place.
            if (BL.AlphaKeypad(pars, out res))
            {
                string code = String.Empty;
                // When the keypad returns a BarcodeInfo object, its Barcode is used in preference
                // to the typed string.
                if (res.ObjectValue != null && res.ObjectValue is BarcodeInfo)
                    code = (res.ObjectValue as BarcodeInfo).Barcode;
                else
                    code = res.StringValue;

                // An empty result leaves the current code displayed; a non-empty one is wrapped in
                // a BarcodeInfo and sent through the IObjectResult setter, so it follows the same
                // path as a scan.
                if (code != String.Empty)
                {
                    ((IObjectResult)this).ObjectResult = new BarcodeInfo(code);
                }
            }
        }
    }


     /// <summary>
    /// Pagina di Input codice EReceipt
    /// </summary>
    class RemoteFrmEReceiptForm : RemoteForm, IObjectResult
    {
        private RemoteLabel lblTitle;
        /// <summary>
        /// As in the lottery form, this label changes only through OpenForm or HandleBarcode.
        /// </summary>
        private RemoteLabel tbCode;
        public RemoteButton btnOK;
        public RemoteButton btnCancelCode;
        public RemoteButton btnCancel;
        public RemoteButton btnManual;
        private RemotePanel panel1;
        /// <summary>
        /// Null until OpenForm assigns it; CheckValues and btnManual_Click depend on it.
        /// </summary>
        BLogic BL = null;
        private PluginEpsonFP90III plugin;
        /// <summary>
        /// Costruttore
        /// </summary>
        public RemoteFrmEReceiptForm()
        {
            // Sizing, layout and button wiring match the lottery form; only the title and
            // clear-button texts differ.
            Bounds = new System.Drawing.Rectangle(0, 0, TerminalManager.Width, TerminalManager.Height);
           
            base.Name = "RemoteFrmEReceiptForm";
            lblTitle = new RemoteLabel();
            tbCode = new RemoteLabel();
            btnCancel = new RemoteButton();
            btnCancelCode = new RemoteButton();
            btnOK = new RemoteButton();
            btnManual = new RemoteButton();
            panel1 = new RemotePanel();


            lblTitle.BackColor = Color.LightSkyBlue;
            lblTitle.Font = new Font("Microsoft Sans Serif", 14.25F + FontFactor, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            lblTitle.Bounds = new System.Drawing.Rectangle(0, 0, Bounds.Width, 20 * Convert.ToInt32(FontFactor));
            lblTitle.Name = "lblTitle";
            lblTitle.Text = "Inserimento Codice EReceipt";
            tbCode.Font = new Font("Tahoma", 12F * FontFactor);
            tbCode.BackColor = Color.LightGray;
            tbCode.Name = "tbCode";
            btnCancel.DrawPushed = false;
            btnCancel.Font = new Font("Microsoft Sans Serif", 12f + FontFactor, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            btnCancel.ForeColor = Color.Red;
            btnCancel.Image = null;
            btnCancel.InvertedColors = false;
            btnCancel.Name = "btnCancel";
            btnCancel.Text = "Annulla";
            btnCancel.Visible = true;
            btnCancel.Click += new System.EventHandler(btnCancel_Click);
            btnCancelCode.Font = new Font("Microsoft Sans Serif", 12f + FontFactor, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            btnCancelCode.ForeColor = Color.Black;
            btnCancelCode.BackColor = Color.LightGray;
            btnCancelCode.InvertedColors = false;
            btnCancelCode.Name = "btnCancelCode";
            // Enabled only by OpenForm when a non-empty code is passed in.
            btnCancelCode.Enabled = false;
            btnCancelCode.Text = "Cancella EReceipt";
            btnCancelCode.Click += new System.EventHandler(btnCancelCode_Click);
            btnOK.Font = new Font("Microsoft Sans Serif", 12f + FontFactor, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            btnOK.ForeColor = Color.ForestGreen;
            btnOK.BackColor = Color.LightGray;
            btnOK.InvertedColors = false;
            btnOK.Name = "btnOK";
            btnOK.Text = "Conferma e chiudi";
            btnOK.Click += new System.EventHandler(btnOK_Click);
            btnManual.Font = new Font("Microsoft Sans Serif", 12f + FontFactor, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            btnManual.ForeColor = Color.DarkBlue;
            btnManual.BackColor = Color.LightGray;
            btnManual.Visible = true;
            btnManual.Name = "btnManual";
            btnManual.Text = "Immissione manuale";
            btnManual.Click += new System.EventHandler(btnManual_Click);
            // Posizionamento e dimensionamento componenti fianco cassiere
            lblTitle.Width= Bounds.Width;
            panel1.Width = Bounds.Width;
            panel1.Height = 100 * Convert.ToInt32(FontFactor);
            panel1.Bounds = new Rectangle(0, lblTitle.Height + lblTitle.Height, Bounds.Width, 100 * Convert.ToInt32(FontFactor));
            Trace.Log("Bounds.Width={0}; Bounds.Height={1}; panel1.Location={2}-{3} ", Bounds.Width, Bounds.Height, panel1.Bounds.X, panel1.Bounds.Y);
            tbCode.Bounds = new Rectangle(0, lblTitle.Height + 5, Bounds.Width, 60);
            // Same stacking as the lottery form: with a 20-pixel title, the buttons land at Y
            // values of 130, 180, 230 and 280.
            btnManual.Bounds = new Rectangle(0, lblTitle.Height + tbCode.Height+50, Bounds.Width, 50);
            btnCancel.Bounds = new Rectangle(0, lblTitle.Height + tbCode.Height+ btnManual.Height+50, Bounds.Width, 50);
            btnCancelCode.Bounds = new Rectangle(0, lblTitle.Height + tbCode.Height+ btnManual.Height+btnCancel.Height+50, Bounds.Width, 50);
            btnOK.Bounds = new Rectangle(0, lblTitle.Height + tbCode.Height+ btnManual.Height+btnCancel.Height + btnCancelCode.Height+50, Bounds.Width, 50);
            panel1.Name = "panel1";
            panel1.BackColor = SystemColors.Control;
            BackColor = Color.DarkGray;
            AddControl(btnManual);
            AddControl(btnOK);
            AddControl(btnCancelCode);
            AddControl(tbCode);
            AddControl(btnCancel);
            
            AddControl(lblTitle);
        }

        public int OpenForm(BLogic BL, PluginEpsonFP90III plugin, ref string LCode)
        {
            // A non-empty code is shown and enables the clear button; otherwise the button stays
            // disabled.
            if (!string.IsNullOrEmpty(LCode))
            {
                tbCode.Text = LCode;
                btnCancelCode.Enabled = true;
            }
            else
                btnCancelCode.Enabled = false;

            this.BL = BL;
            this.plugin = plugin;

            DialogResult lResult = base.ShowDialog();

            // As in the lottery form, LCode is overwritten with Cod after any result, not only
            // after OK.
            LCode = Cod;

            // OK, Cancel and Abort come from the confirm, clear and cancel buttons respectively.
            return Convert.ToInt32(lResult);
        }
        #region IObjectResult Members

        bool IObjectResult.AcceptObject(object o)
        {
            // Only BarcodeInfo objects are accepted.
            return (o is BarcodeInfo);
        }
        object objRes;
        object IObjectResult.ObjectResult
        {
            get { return objRes; }
            set
            {
                // Stores any value, but only a BarcodeInfo reaches the display through
                // HandleBarcode.
                objRes = value;
                HandleBarcode();
            }
        }

        private void HandleBarcode()
        {
            Trace.Log("HandleBarcode");
            if (objRes is BarcodeInfo)
            {
                BarcodeInfo barcodeInfo = objRes as BarcodeInfo;
                tbCode.Text = barcodeInfo.Barcode;
            }
        }
        #endregion


        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Abort leaves Cod unchanged.
            DialogResult = DialogResult.Abort;
            Close();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // On failure the warning is shown and the form stays open.
            if (CheckValues())
            {
                Cod = tbCode.Text;
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private bool CheckValues()
        {
            string lErrMsg = String.Empty;

            // The only check here is that the code is non-empty; there is no length limit, so any
            // entry up to the keypad's 200 characters can be confirmed.
            if (String.IsNullOrEmpty(tbCode.Text))
            {
                BL.MsgWarning(Trl.T("E-Receipt vuoto"), Int32.MaxValue);
                return false;
            }
            else
            {
              
                    return true;
                }
            
        }
        /// <summary>
        /// Written only by a successful OK and read back by OpenForm.
        /// </summary>
        string Cod = String.Empty;
        private void btnCancelCode_Click(object sender, EventArgs e)
        {
            // Cancel distinguishes this button from the Abort of btnCancel; Cod is not touched.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void btnManual_Click(object sender, EventArgs e)
        {
            KeypadParameters pars = new KeypadParameters(Trl.T("Inserire il codice lotteria"));
            pars.MaxLength = 200;
            pars.CloseEventObjectTypes.AddType(typeof(InfoTypesHandler));

            KeypadResult res;

            // A false return from the keypad leaves the displayed code as it is.
            if (BL.AlphaKeypad(pars, out res))
            {
                string code = String.Empty;
                // A returned BarcodeInfo takes precedence over the typed string.
                if (res.ObjectValue != null && res.ObjectValue is BarcodeInfo)
                    code = (res.ObjectValue as BarcodeInfo).Barcode;
                else
                    code = res.StringValue;

                // Non-empty input goes through the IObjectResult setter, so it is displayed
                // exactly like a scanned barcode.
                if (code != String.Empty)
                {
                    ((IObjectResult)this).ObjectResult = new BarcodeInfo(code);
                }
            }
        }
    }

    /// <summary>
    /// A plain container of public decimal fields with no behaviour; each amount is zero until
    /// assigned.
    /// </summary>
    public class RTFIscalPrinterClosingDataXML7
    {
        public decimal Acconti;
        public decimal Omaggi;
        public decimal BuoniMonouso;
        public decimal NonRiscossoBeniServizi;
        public decimal NonRiscossoBeni;
        public decimal NonRiscossoServizi;
        public decimal NonRiscossoSegueFattura;
        public decimal NonRiscossoFattureDirette;
        public decimal NonRiscossoSSN;
        public decimal ScontoPagareGenerici;
        public decimal ScontoPagareMultiuso;
        public decimal ArrotondamentoDown;
        public decimal ArrotondamentoUp;
    }
}
