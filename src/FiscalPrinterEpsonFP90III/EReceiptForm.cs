/*
 * Shows a full-screen modal dialog where an e-receipt code is typed on an on-screen keyboard or
 * scanned, and reports the outcome through OpenForm's ref argument and return value. OpenForm
 * seeds the text box and the delete button and then blocks in ShowDialog. Each button handler
 * closes the dialog by setting DialogResult. Only the confirm path, after CheckValues passes,
 * copies the text into Cod, which OpenForm writes back to the caller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QUAVORIX.FrontEnd.Devices.SharedInterfaces;
using QUAVORIX.FrontEnd.UserInterface;
using QUAVORIX.FrontEnd.UserInterface.Interfaces;
using QUAVORIX.FrontEnd.UserInterface.Controls;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.Translation;
using static QUAVORIX.FrontEnd.DataClasses.DbSystemParameters;

namespace FiscalPrinterEpsonFP90III
{
    public class EReceiptForm : Form, IObjectResult
    {
        /// <summary>
        /// Set by OpenForm and used by CheckValues for its warning, so the dialog must be opened
        /// through OpenForm rather than a bare ShowDialog.
        /// </summary>
        public BLogic _bl;

        private object objRes;
        private System.Windows.Forms.TextBox tbEReceipt;
        private System.Windows.Forms.Label label11;
        private QUAVORIX.FrontEnd.UserInterface.Controls.PosKeyboard posKeyboard1;
        private QUAVORIX.FrontEnd.UserInterface.Controls.PosButton2 btnCancel;
        private QUAVORIX.FrontEnd.UserInterface.Controls.PosButton2 btnConfirm;
        private QUAVORIX.FrontEnd.UserInterface.Controls.PosButton2 btnCancCode;
        /// <summary>
        /// Stays empty unless confirm succeeds, so the delete and cancel exits both hand an empty
        /// string back to the caller.
        /// </summary>
        private string Cod = string.Empty;

        public EReceiptForm()
        {
            InitializeComponent();
            UserInterfaceHelper.TranslateForm(this);
        }

        /// <summary>
        /// Returns the DialogResult as an int: 1 (OK) for a confirmed code, 2 (Cancel) to remove
        /// the existing code, 3 (Abort) to leave without change. eReceiptCode comes back empty unless a
        /// code was confirmed.
        /// </summary>
        public int OpenForm(BLogic BL, ref string eReceiptCode)
        {
            this._bl = BL;
            // Italy is the keyboard layout whenever no system parameters are loaded.
            CountryCodes ctryc = CountryCodes.Italy;
            if (BL.DB.SystemParameters != null)
            {
                ctryc = BL.DB.SystemParameters.Country;
            }
            posKeyboard1.SetCountry(ctryc);
            // The delete button is enabled only when there is an existing code to remove.
            if (!string.IsNullOrEmpty(eReceiptCode))
            {
                tbEReceipt.Text = eReceiptCode;
                btnCancCode.Enabled = true;
            }
            else
            {
                btnCancCode.Enabled = false;
            }
            // Focusing the text box fires its Enter handler, which binds the keyboard, and lets
            // ProcessBarcode accept scans before the user taps anything.
            this.ActiveControl = tbEReceipt;
            DialogResult r = this.ShowDialog();
            eReceiptCode = this.Cod;
            return Convert.ToInt32(r);
        }

        private void tbTextEdit_Enter(object sender, EventArgs e)
        {
            // Keystrokes from the on-screen keyboard go to whichever text box last received focus.
            posKeyboard1.TextBox = (TextBox)sender;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Abort;
        }

        private void btnConfirm_Click(object sender, EventArgs e)
        {
            // On failure DialogResult is left unset, so the modal form stays open and the user can
            // correct the entry.
            if (this.CheckValues())
            {
                Cod = this.tbEReceipt.Text;
                this.DialogResult = DialogResult.OK;
            }
        }

        private void btnCancCode_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        private bool CheckValues()
        {
            string ErrMsg = string.Empty;

            if (string.IsNullOrEmpty(tbEReceipt.Text))
            {                
                _bl.MsgWarning(Trl.T("Campo E-Receipt vuoto"), int.MaxValue);
                return false;
            }

            return true;
        }

        public bool ProcessBarcode(BarcodeInfo barcodeInfo)
        {
            // A scan replaces the text only while the text box has focus; it is reported as
            // handled either way.
            if (this.ActiveControl == tbEReceipt)
            {
                tbEReceipt.Text = barcodeInfo.Barcode;
            }

            return true;
        }

        bool IObjectResult.AcceptObject(object o)
        {
            // Barcodes and cards are the only objects routed to this form.
            return o is BarcodeInfo || o is CardInfo;
        }

        object IObjectResult.ObjectResult
        {
            get { return this.objRes; }
            set { ; }
        }

        #region Windows Form Designer generated code
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            } 
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            PosKeyboard.KeyMapping keyMapping1 = new PosKeyboard.KeyMapping();
            this.tbEReceipt = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.posKeyboard1 = new QUAVORIX.FrontEnd.UserInterface.Controls.PosKeyboard();
            this.btnCancel = new QUAVORIX.FrontEnd.UserInterface.Controls.PosButton2();
            this.btnConfirm = new QUAVORIX.FrontEnd.UserInterface.Controls.PosButton2();
            this.btnCancCode = new QUAVORIX.FrontEnd.UserInterface.Controls.PosButton2();
            this.SuspendLayout();
            // 
            // tbEReceipt
            // 
            this.tbEReceipt.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbEReceipt.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbEReceipt.Location = new System.Drawing.Point(250, 33);
            this.tbEReceipt.MaxLength = 256;
            this.tbEReceipt.Name = "tbEReceipt";
            this.tbEReceipt.Size = new System.Drawing.Size(731, 31);
            this.tbEReceipt.TabIndex = 43;
            this.tbEReceipt.Enter += new System.EventHandler(this.tbTextEdit_Enter);
            // 
            // label11
            // 
            this.label11.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label11.AutoSize = true;
            this.label11.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label11.ForeColor = System.Drawing.Color.Black;
            this.label11.Location = new System.Drawing.Point(10, 33);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(181, 25);
            this.label11.TabIndex = 44;
            this.label11.Text = "Scontrino Digitale";
            // 
            // posKeyboard1
            // 
            this.posKeyboard1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.posKeyboard1.BackColor = System.Drawing.Color.Transparent;
            this.posKeyboard1.DiacriticKeyColor = System.Drawing.Color.DarkGray;
            this.posKeyboard1.DiacriticPopupColor = System.Drawing.Color.Yellow;
            this.posKeyboard1.Font = new System.Drawing.Font("Arial", 16F, System.Drawing.FontStyle.Bold);
            this.posKeyboard1.FuncKeyColor = System.Drawing.Color.Silver;
            this.posKeyboard1.IsIndented = true;
            this.posKeyboard1.KeybType = QUAVORIX.FrontEnd.UserInterface.Controls.PosKeyboard.KeyboardType.General;
            this.posKeyboard1.KeyColor = System.Drawing.Color.White;
            this.posKeyboard1.KeyMap = keyMapping1;
            this.posKeyboard1.Location = new System.Drawing.Point(10, 112);
            this.posKeyboard1.Name = "posKeyboard1";
            this.posKeyboard1.ShowUnassignedKeys = false;
            this.posKeyboard1.Size = new System.Drawing.Size(971, 405);
            this.posKeyboard1.TabIndex = 49;
            this.posKeyboard1.TextBox = null;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCancel.BackColor = System.Drawing.Color.Red;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.None;
            this.btnCancel.DisplaySkinCheckbox = false;
            this.btnCancel.DoubleClickToClick = true;
            this.btnCancel.DrawFocusRectangle = false;
            this.btnCancel.DrawInvalid = false;
            this.btnCancel.DrawPushed = false;
            this.btnCancel.DrawShadow = false;
            this.btnCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 17F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancel.ForcedParent = null;
            this.btnCancel.Image = null;
            this.btnCancel.InvertedColors = false;
            this.btnCancel.Location = new System.Drawing.Point(35, 538);
            this.btnCancel.MinimumSize = new System.Drawing.Size(30, 20);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.ShadowBorderDepth = 7;
            this.btnCancel.Size = new System.Drawing.Size(162, 75);
            this.btnCancel.TabIndex = 53;
            this.btnCancel.Text = "Annulla";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnConfirm
            // 
            this.btnConfirm.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnConfirm.BackColor = System.Drawing.Color.Green;
            this.btnConfirm.DialogResult = System.Windows.Forms.DialogResult.None;
            this.btnConfirm.DisplaySkinCheckbox = false;
            this.btnConfirm.DoubleClickToClick = true;
            this.btnConfirm.DrawFocusRectangle = false;
            this.btnConfirm.DrawInvalid = false;
            this.btnConfirm.DrawPushed = false;
            this.btnConfirm.DrawShadow = false;
            this.btnConfirm.Font = new System.Drawing.Font("Microsoft Sans Serif", 17F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnConfirm.ForcedParent = null;
            this.btnConfirm.Image = null;
            this.btnConfirm.InvertedColors = false;
            this.btnConfirm.Location = new System.Drawing.Point(771, 538);
            this.btnConfirm.MinimumSize = new System.Drawing.Size(30, 20);
            this.btnConfirm.Name = "btnConfirm";
            this.btnConfirm.ShadowBorderDepth = 7;
            this.btnConfirm.Size = new System.Drawing.Size(165, 75);
            this.btnConfirm.TabIndex = 54;
            this.btnConfirm.Text = "Inserisci ";
            this.btnConfirm.UseVisualStyleBackColor = false;
            this.btnConfirm.Click += new System.EventHandler(this.btnConfirm_Click);
            // 
            // btnCancCode
            // 
            this.btnCancCode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom)));
            this.btnCancCode.BackColor = System.Drawing.Color.Khaki;
            this.btnCancCode.DialogResult = System.Windows.Forms.DialogResult.None;
            this.btnCancCode.DisplaySkinCheckbox = false;
            this.btnCancCode.DoubleClickToClick = true;
            this.btnCancCode.DrawFocusRectangle = false;
            this.btnCancCode.DrawInvalid = false;
            this.btnCancCode.DrawPushed = false;
            this.btnCancCode.DrawShadow = false;
            this.btnCancCode.Enabled = false;
            this.btnCancCode.Font = new System.Drawing.Font("Microsoft Sans Serif", 17F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancCode.ForcedParent = null;
            this.btnCancCode.Image = null;
            this.btnCancCode.InvertedColors = false;
            this.btnCancCode.Location = new System.Drawing.Point(422, 538);
            this.btnCancCode.MinimumSize = new System.Drawing.Size(30, 20);
            this.btnCancCode.Name = "btnCancCode";
            this.btnCancCode.ShadowBorderDepth = 7;
            this.btnCancCode.Size = new System.Drawing.Size(231, 75);
            this.btnCancCode.TabIndex = 55;
            this.btnCancCode.Text = "Elimina E-Receipt";
            this.btnCancCode.UseVisualStyleBackColor = false;
            this.btnCancCode.Click += new System.EventHandler(this.btnCancCode_Click);
            // 
            // EReceiptForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(1022, 766);
            this.ControlBox = false;
            this.Controls.Add(this.btnCancCode);
            this.Controls.Add(this.btnConfirm);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.posKeyboard1);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.tbEReceipt);
            this.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Bold);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "EReceiptForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "InserimentoEReceipt";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

    }
}
