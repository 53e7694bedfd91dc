namespace FiscalPrinterEpsonFP90III
{
    partial class LotterySingleStatus
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.lblNumChiusura = new System.Windows.Forms.Label();
            this.tbNumChiusura = new System.Windows.Forms.TextBox();
            this.lblNumDoc = new System.Windows.Forms.Label();
            this.tbNumDoc = new System.Windows.Forms.TextBox();
            this.lblDocDate = new System.Windows.Forms.Label();
            this.tbDocDate = new System.Windows.Forms.TextBox();
            this.lblResult = new System.Windows.Forms.Label();
            this.tbResult = new System.Windows.Forms.TextBox();
            this.lblErrCode = new System.Windows.Forms.Label();
            this.tbErrCode = new System.Windows.Forms.TextBox();
            this.lblIDAnsw = new System.Windows.Forms.Label();
            this.tbIDAnsw = new System.Windows.Forms.TextBox();
            this.posButton1 = new QUAVORIX.FrontEnd.UserInterface.Controls.PosButton2();
            this.lblTypeErr = new System.Windows.Forms.Label();
            this.tbTypeErr = new System.Windows.Forms.TextBox();
            this.posButton2 = new QUAVORIX.FrontEnd.UserInterface.Controls.PosButton2();
            this.SuspendLayout();
            // 
            // lblNumChiusura
            // 
            this.lblNumChiusura.AutoSize = true;
            this.lblNumChiusura.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblNumChiusura.ForeColor = System.Drawing.Color.Black;
            this.lblNumChiusura.Location = new System.Drawing.Point(18, 23);
            this.lblNumChiusura.Name = "lblNumChiusura";
            this.lblNumChiusura.Size = new System.Drawing.Size(148, 25);
            this.lblNumChiusura.TabIndex = 1;
            this.lblNumChiusura.Text = "Num Chiusura";
            // 
            // tbNumChiusura
            // 
            this.tbNumChiusura.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tbNumChiusura.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbNumChiusura.Location = new System.Drawing.Point(221, 23);
            this.tbNumChiusura.MaxLength = 20;
            this.tbNumChiusura.Name = "tbNumChiusura";
            this.tbNumChiusura.Size = new System.Drawing.Size(541, 31);
            this.tbNumChiusura.TabIndex = 2;
            this.tbNumChiusura.Click += new System.EventHandler(this.tbNumChiusura_Click);
            // 
            // lblNumDoc
            // 
            this.lblNumDoc.AutoSize = true;
            this.lblNumDoc.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblNumDoc.ForeColor = System.Drawing.Color.Black;
            this.lblNumDoc.Location = new System.Drawing.Point(18, 60);
            this.lblNumDoc.Name = "lblNumDoc";
            this.lblNumDoc.Size = new System.Drawing.Size(100, 25);
            this.lblNumDoc.TabIndex = 3;
            this.lblNumDoc.Text = "Num Doc";
            // 
            // tbNumDoc
            // 
            this.tbNumDoc.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tbNumDoc.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbNumDoc.Location = new System.Drawing.Point(221, 60);
            this.tbNumDoc.MaxLength = 20;
            this.tbNumDoc.Name = "tbNumDoc";
            this.tbNumDoc.Size = new System.Drawing.Size(541, 31);
            this.tbNumDoc.TabIndex = 4;
            this.tbNumDoc.Click += new System.EventHandler(this.tbNumDoc_Click);
            // 
            // lblDocDate
            // 
            this.lblDocDate.AutoSize = true;
            this.lblDocDate.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDocDate.ForeColor = System.Drawing.Color.Black;
            this.lblDocDate.Location = new System.Drawing.Point(18, 97);
            this.lblDocDate.Name = "lblDocDate";
            this.lblDocDate.Size = new System.Drawing.Size(201, 25);
            this.lblDocDate.TabIndex = 5;
            this.lblDocDate.Text = "Date Doc (ddmmyy)";
            // 
            // tbDocDate
            // 
            this.tbDocDate.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tbDocDate.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbDocDate.Location = new System.Drawing.Point(221, 97);
            this.tbDocDate.MaxLength = 20;
            this.tbDocDate.Name = "tbDocDate";
            this.tbDocDate.Size = new System.Drawing.Size(541, 31);
            this.tbDocDate.TabIndex = 6;
            this.tbDocDate.Click += new System.EventHandler(this.tbDocDate_Click);
            // 
            // lblResult
            // 
            this.lblResult.AutoSize = true;
            this.lblResult.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblResult.ForeColor = System.Drawing.Color.Black;
            this.lblResult.Location = new System.Drawing.Point(18, 266);
            this.lblResult.Name = "lblResult";
            this.lblResult.Size = new System.Drawing.Size(73, 25);
            this.lblResult.TabIndex = 7;
            this.lblResult.Text = "Result";
            // 
            // tbResult
            // 
            this.tbResult.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tbResult.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbResult.Location = new System.Drawing.Point(221, 266);
            this.tbResult.MaxLength = 20;
            this.tbResult.Name = "tbResult";
            this.tbResult.ReadOnly = true;
            this.tbResult.Size = new System.Drawing.Size(541, 31);
            this.tbResult.TabIndex = 8;
            // 
            // lblErrCode
            // 
            this.lblErrCode.AutoSize = true;
            this.lblErrCode.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblErrCode.ForeColor = System.Drawing.Color.Black;
            this.lblErrCode.Location = new System.Drawing.Point(18, 303);
            this.lblErrCode.Name = "lblErrCode";
            this.lblErrCode.Size = new System.Drawing.Size(116, 25);
            this.lblErrCode.TabIndex = 9;
            this.lblErrCode.Text = "Error Code";
            // 
            // tbErrCode
            // 
            this.tbErrCode.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tbErrCode.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbErrCode.Location = new System.Drawing.Point(221, 303);
            this.tbErrCode.MaxLength = 20;
            this.tbErrCode.Name = "tbErrCode";
            this.tbErrCode.ReadOnly = true;
            this.tbErrCode.Size = new System.Drawing.Size(541, 31);
            this.tbErrCode.TabIndex = 10;
            // 
            // lblIDAnsw
            // 
            this.lblIDAnsw.AutoSize = true;
            this.lblIDAnsw.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblIDAnsw.ForeColor = System.Drawing.Color.Black;
            this.lblIDAnsw.Location = new System.Drawing.Point(18, 340);
            this.lblIDAnsw.Name = "lblIDAnsw";
            this.lblIDAnsw.Size = new System.Drawing.Size(109, 25);
            this.lblIDAnsw.TabIndex = 11;
            this.lblIDAnsw.Text = "ID Answer";
            // 
            // tbIDAnsw
            // 
            this.tbIDAnsw.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tbIDAnsw.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbIDAnsw.Location = new System.Drawing.Point(221, 340);
            this.tbIDAnsw.MaxLength = 20;
            this.tbIDAnsw.Name = "tbIDAnsw";
            this.tbIDAnsw.ReadOnly = true;
            this.tbIDAnsw.Size = new System.Drawing.Size(541, 31);
            this.tbIDAnsw.TabIndex = 12;
            // 
            // posButton1
            // 
            this.posButton1.DialogResult = System.Windows.Forms.DialogResult.None;
            this.posButton1.DoubleClickToClick = true;
            this.posButton1.DrawInvalid = false;
            this.posButton1.DrawPushed = false;
            this.posButton1.Font = new System.Drawing.Font("Comic Sans MS", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.posButton1.ImagePosition = ((QUAVORIX.FrontEnd.UserInterface.Controls.ImgPosition)(5));
            this.posButton1.Location = new System.Drawing.Point(297, 149);
            this.posButton1.Name = "posButton1";
            this.posButton1.Size = new System.Drawing.Size(232, 69);
            this.posButton1.TabIndex = 13;
            this.posButton1.TabStop = false;
            this.posButton1.Text = "Find";
            this.posButton1.UseVisualStyleBackColor = true;
            this.posButton1.Click += new System.EventHandler(this.posButton1_Click);
            // 
            // lblTypeErr
            // 
            this.lblTypeErr.AutoSize = true;
            this.lblTypeErr.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTypeErr.ForeColor = System.Drawing.Color.Black;
            this.lblTypeErr.Location = new System.Drawing.Point(18, 377);
            this.lblTypeErr.Name = "lblTypeErr";
            this.lblTypeErr.Size = new System.Drawing.Size(113, 25);
            this.lblTypeErr.TabIndex = 14;
            this.lblTypeErr.Text = "Type Error";
            // 
            // tbTypeErr
            // 
            this.tbTypeErr.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tbTypeErr.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbTypeErr.Location = new System.Drawing.Point(221, 377);
            this.tbTypeErr.MaxLength = 20;
            this.tbTypeErr.Name = "tbTypeErr";
            this.tbTypeErr.ReadOnly = true;
            this.tbTypeErr.Size = new System.Drawing.Size(541, 31);
            this.tbTypeErr.TabIndex = 15;
            // 
            // posButton2
            // 
            this.posButton2.BackColor = System.Drawing.Color.Red;
            this.posButton2.DialogResult = System.Windows.Forms.DialogResult.None;
            this.posButton2.DoubleClickToClick = true;
            this.posButton2.DrawInvalid = false;
            this.posButton2.DrawPushed = false;
            this.posButton2.Font = new System.Drawing.Font("Comic Sans MS", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.posButton2.ForeColor = System.Drawing.Color.Black;
            this.posButton2.ImagePosition = ((QUAVORIX.FrontEnd.UserInterface.Controls.ImgPosition)(5));
            this.posButton2.Location = new System.Drawing.Point(307, 420);
            this.posButton2.Name = "posButton2";
            this.posButton2.Size = new System.Drawing.Size(232, 69);
            this.posButton2.TabIndex = 16;
            this.posButton2.TabStop = false;
            this.posButton2.Text = "Exit";
            this.posButton2.UseVisualStyleBackColor = false;
            this.posButton2.Click += new System.EventHandler(this.posButton2_Click);
            // 
            // LotterySingleStatus
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 501);
            this.ControlBox = false;
            this.Controls.Add(this.posButton2);
            this.Controls.Add(this.lblTypeErr);
            this.Controls.Add(this.tbTypeErr);
            this.Controls.Add(this.posButton1);
            this.Controls.Add(this.lblIDAnsw);
            this.Controls.Add(this.tbIDAnsw);
            this.Controls.Add(this.lblErrCode);
            this.Controls.Add(this.tbErrCode);
            this.Controls.Add(this.lblResult);
            this.Controls.Add(this.tbResult);
            this.Controls.Add(this.lblDocDate);
            this.Controls.Add(this.tbDocDate);
            this.Controls.Add(this.lblNumDoc);
            this.Controls.Add(this.tbNumDoc);
            this.Controls.Add(this.lblNumChiusura);
            this.Controls.Add(this.tbNumChiusura);
            this.Name = "LotterySingleStatus";
            this.Text = "LotterySingleStatus";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblNumChiusura;
        private System.Windows.Forms.TextBox tbNumChiusura;
        private System.Windows.Forms.Label lblNumDoc;
        private System.Windows.Forms.TextBox tbNumDoc;
        private System.Windows.Forms.Label lblDocDate;
        private System.Windows.Forms.TextBox tbDocDate;
        private System.Windows.Forms.Label lblResult;
        private System.Windows.Forms.TextBox tbResult;
        private System.Windows.Forms.Label lblErrCode;
        private System.Windows.Forms.TextBox tbErrCode;
        private System.Windows.Forms.Label lblIDAnsw;
        private System.Windows.Forms.TextBox tbIDAnsw;
        private QUAVORIX.FrontEnd.UserInterface.Controls.PosButton2 posButton1;
        private System.Windows.Forms.Label lblTypeErr;
        private System.Windows.Forms.TextBox tbTypeErr;
        private QUAVORIX.FrontEnd.UserInterface.Controls.PosButton2 posButton2;
    }
}
