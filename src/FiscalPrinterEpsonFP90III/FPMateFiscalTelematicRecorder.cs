namespace FiscalPrinterEpsonFP90III
{
    using System;
    using System.Data.SqlClient;
    using System.Drawing;    
    using System.Linq;
    using System.Windows.Forms;
    using System.Xml;

    using QUAVORIX;
    using QUAVORIX.Debug;
    using QUAVORIX.DbHelper;
    using QUAVORIX.FrontEnd;
    using QUAVORIX.FrontEnd.BusinessLogic;
    using QUAVORIX.FrontEnd.DataClasses;
    using QUAVORIX.FrontEnd.Devices;
    using QUAVORIX.FrontEnd.Terminal;
    using QUAVORIX.FrontEnd.UserInterface.Controls;
    using QUAVORIX.Translation;
    using QUAVORIX.Utilities;

    /// <summary>
    /// Registratore telematico FPMate per la gestione della stampante fiscale EPSON FP90III
    /// </summary>
    public class FPMateFiscalTelematicRecorder : FiscalTelematicRecorder, INetworkCommands
    {
        /// <summary>
        /// All commands are forwarded to this shared implementation, the same one used by
        /// FPMateDevice. It is set once in the constructor.
        /// </summary>
        protected NetworkCommandsImplementation myNetImplementation;

        #region INetworkCommands

        /// <summary>
        /// Indirizzo IP del dispositivo
        /// </summary>
        public override string IPAddress
        {
            get
            {
                return this.myNetImplementation.IPAddress;
            }
        }

        /// <summary>
        /// Instantiation is allowed only if the configuration contains the address parameter and
        /// the connected device is detected as a telematic recorder. PerformInstantiationCheck
        /// makes the final decision on that combined value.
        /// </summary>
        public override bool CanInstantiate(IniValue param)
        {
            return PerformInstantiationCheck(param.Parameters.Contains(paramNameAddress) && this.IsConnectedDeviceTelematicRecorder(param));
        }

        /// <summary>
        /// Reads the address from the ADDRESS key and delegates to the three-argument constructor.
        /// </summary>
        public FPMateFiscalTelematicRecorder(DevManager owner, IniValue param)
            : this(owner, param, param.ValueOf("ADDRESS"))
        {
        }

        public FPMateFiscalTelematicRecorder(DevManager owner, IniValue param, string valueOfIpAddress)
            : base(owner, param)
        {
            // This must be assigned before any forwarded member is called.
            this.myNetImplementation = new NetworkCommandsImplementation(this, valueOfIpAddress);
            Utils.Log("Instantiated");
        }

        public override void InitPrinter(BLogic bl)
        {
            // The base class is initialised before the network layer, in the same order as
            // FPMateDevice.
            base.InitPrinter(bl);
            this.myNetImplementation.InitPrinter(bl);
        }

        public override void PrintNonFiscalText(string line)
        {
            this.myNetImplementation.PrintNonFiscalText(line);
        }

        public override bool OpenFiscalReceipt(string comment)
        {
            return this.myNetImplementation.OpenFiscalReceipt(comment);
        }

        /// <summary>
        /// Open fiscal invoice ("fattura immediata" in Italian)
        /// </summary>
        public override bool OpenDirectInvoice(string invoiceNum, string[] customer, string[] header, string comment)
        {
            // The invoice document is built by the XML helper, not by the network implementation.
            // It replaces any document already held, so anything added before this call is
            // discarded. A null result is reported as failure.
            this.EPOSPrintDocument = EPOSPrintXMLHelper.OpenDirectInvoice(this.PrinterOperatorCode, invoiceNum, customer, header, comment);
            return this.EPOSPrintDocument != null;
        }

        public override bool BeginFiscalReceipt(string comment)
        {
            return this.myNetImplementation.BeginFiscalReceipt(comment);
        }

        /// <summary>
        /// Switch in nota di credito
        /// </summary>
        public override void SwitchToCreditNote()
        {
            this.myNetImplementation.SwitchToCreditNote();
        }

        /// <summary>
        /// Chiusura transazione (conto/comanda/corrispettivo - chiusura transazione di fine conto)
        /// </summary>
        public override void PerformClosingBillFinalOperations(string commentClose, out int transNum)
        {
            this.myNetImplementation.PerformClosingBillFinalOperations(commentClose, out transNum);
        }

        public override bool LockPrinterForFiscalReset()
        {
            return this.myNetImplementation.LockPrinterForFiscalReset();
        }

        /// <summary>
        /// Caricamento bitmaps fiscali
        /// </summary>
        public override bool StoreBitmapsFiscal(Bitmap[] bitmaps)
        {
            return this.myNetImplementation.StoreBitmapsFiscal(bitmaps);
        }

        /// <summary>
        /// Carica i loghi fiscali in FPMate prima di chiuderli per compilarli nella stampante
        /// </summary>
        public bool SendPrinterLogosToFPMate(Bitmap[] bitmaps)
        {
            return this.myNetImplementation.SendPrinterLogosToFPMate(bitmaps);
        }

        /// <summary>
        /// Apertura dello scontrino non fiscale (VOID BILLS)
        /// </summary>
        public override bool OpenNonFiscalReceipt(string comment)
        {
            return this.myNetImplementation.OpenNonFiscalReceipt(comment);
        }
         
        /// <summary>
        /// Apertura dello scontrino non fiscale
        /// </summary>
        public override bool BeginNonFiscalReceipt(string comment)
        {
            return this.myNetImplementation.BeginNonFiscalReceipt(comment);
        }

        /// <summary>
        /// Chiusura dello scontrino
        /// </summary>
        public override void SendCloseNonFiscalBillCommand(string comment)
        {
            this.myNetImplementation.SendCloseNonFiscalBillCommand(comment);
        }

        /// <summary>
        /// Stampa di una riga di testo
        /// </summary>
        public override bool SendTextCommand(string message, string comment, FiscalDevice.RowTypes rowType, FiscalDevice.EpsonFontAttributes fontAttributes, int index)
        {
            return this.myNetImplementation.SendTextCommand(message, comment, rowType, fontAttributes, index);
        }

        /// <summary>
        /// Stampa un articolo nello scontrino
        /// </summary>
        public override void SendArticleCommand(string description, decimal quantity, decimal totalPrice, int department, FiscalDevice.DisplayTextAlignement justification, string comment)
        {
            this.myNetImplementation.SendArticleCommand(description, quantity, totalPrice, department, justification, comment);
        }

        /// <summary>
        /// Gestione della dicitura "Returned" se l'articolo è reso (nota di credito)
        /// </summary>
        public override void SendReturnedArticleCommand(string fmtQtyDesc, decimal returnQuantity, decimal totalPrice, int department, FiscalDevice.DisplayTextAlignement justification, string comment)
        {
            this.myNetImplementation.SendReturnedArticleCommand(fmtQtyDesc, returnQuantity, totalPrice, department, justification, comment);
        }

        /// <summary>
        /// Stampa di uno sconto/maggiorazione/riduzione
        /// </summary>
        public override void SendPrintDiscountSupplementCommand(string description, decimal totalPrice, FiscalDevice.DiscountSupplementType supplementType, int department, int justification, string comment)
        {
            this.myNetImplementation.SendPrintDiscountSupplementCommand(description, totalPrice, supplementType, department, justification, comment);
        }

        /// <summary>
        /// Stampa del pie di pagina IVA
        /// </summary>
        public override void SendPrintVATCodeCommand(string vatCode, string VATCodeMsg, string comment)
        {
            this.myNetImplementation.SendPrintVATCodeCommand(vatCode, VATCodeMsg, comment);
        }

        /// <summary>
        /// Stampa di un barcode
        /// </summary>
        public override void SendPrintBarCodeCommand(byte QRModel, FiscalDevice.BarcodeType barcodeType, string barcode, int positionInPoint, int Wmax, int barHeight, int barcodeHRI, int HRIFont, string barcodeCharset, string comment)
        {
             this.myNetImplementation.SendPrintBarCodeCommand(QRModel, barcodeType, barcode, positionInPoint, Wmax, barHeight, barcodeHRI, HRIFont, barcodeCharset, comment);
        }

        /// <summary>
        /// Stampa del QRCode
        /// </summary>
        public override void SendPrintQRCodeCommand(byte QRModel, FiscalDevice.BarcodeType barcodeType, string barcode, int Alignment, int Dim, int ECor, string comment)
        {
            this.myNetImplementation.SendPrintQRCodeCommand(QRModel, barcodeType, barcode, Alignment, Dim, ECor, comment);
        }

        /// <summary>
        /// Stampa del Totale del Documento
        /// </summary>
        public override void SendPrintRecTotalCommand(FiscalDevice.TmpPayment pay, int paymentType, int index, int justification, string commentPay)
        {
            this.myNetImplementation.SendPrintRecTotalCommand(pay, paymentType, index, justification, commentPay);
        }

        /// <summary>
        /// Stampa del totale dei pagamenti
        /// </summary>
        public override void SendPrintRecItemAdjustment(FiscalDevice.TmpPayment pay, int paymentType, int department, int justification, string commentPay)
        {
            this.myNetImplementation.SendPrintRecItemAdjustment(pay, paymentType, department, justification, commentPay);
        }

        /// <summary>
        /// Stampa del codice lotteria
        /// </summary>
        public override void SendLotteryCodeCommand(string LotteryCode, string comment)
        {
            this.myNetImplementation.SendLotteryCodeCommand(LotteryCode, comment);
        }

        /// <summary>
        /// Send native Direct IO Command
        /// </summary>
        public override void SendDirectIOCommand(string cmd, string data, string comment)
        {
            this.myNetImplementation.SendDirectIOCommand(cmd, data, comment);
        }

        public override bool maySkipPrinterFiscalReset
        {
            get
            {
                return myNetImplementation.maySkipPrinterFiscalReset;
            }
        }

        /// <summary>
        /// Classe deviceconnection che si occupa di connessione, invio dati, (rec dati)
        /// </summary>
        public NetBaseDeviceConnection MyNetBaseConnection
        {
            get
            {
                return this.myNetImplementation.MyNetBaseConnection;
            }
        }

        /// <summary>
        /// Xml document in cui si inseriscono i comandi che andranno a comporre la stampa
        /// </summary>
        public XmlDocument EPOSPrintDocument
        {
            get
            {
                return this.myNetImplementation.EPOSPrintDocument;
            }

            set
            {
               this.myNetImplementation.EPOSPrintDocument = value;
            }
        }
         
        #endregion

        /// <summary>
        /// Chiusura documento fiscale
        /// </summary>
        /// <returns></returns>
        protected override int CloseFiscalBill()
        {
            // If the close is skipped, the result stays 0, so a deleted transaction never sets
            // flagDocFiscalOK.
            int result = 0;

            // A deleted transaction is not closed on the device, but the delete-type bookkeeping
            // below still runs.
            if (!this.ShouldSkipFiscalDeviceCommands)
            {
                result = base.CloseFiscalBill();
            }
            else
            {
                Utils.Trc("Close fiscal receipt from deleted transaction skipped (no need to notify it to fiscal device)");
            }

            // The delete type is cleared only for these two kinds of delete, and only when
            // FlagNoNull is false. Any other kind stays set for the next close.
            if ((FiscalTelematicRecorder.CurrentDeleteType == TransactionResumeData.DeleteTypes.DeleteAndDontEmptyResume) ||
                (FiscalTelematicRecorder.CurrentDeleteType == TransactionResumeData.DeleteTypes.NormalDelete))
            {
                if (!FiscalDevice.FlagNoNull)
                {
                    FiscalTelematicRecorder.CurrentDeleteType = null;
                }
            }

            // Only a positive result marks the document as fiscally valid. A zero or negative
            // result leaves the flag unchanged, because it is never reset here.
            if (result > 0)
            {
                FiscalDevice.flagDocFiscalOK = true;  
            }

            return result;
        }

        /// <summary>
        /// Provo il cast a decimal per vedere se il testo è convertibile o no 
        /// </summary>
        private bool String2Decimal(string text, out decimal value)
        {
            // aggiungo il supporto per il segno e il simbolo del decimale
            bool success = decimal.TryParse(text.Replace(",", "."), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out value);
            // Commas are replaced with dots before parsing, so "1,50" and "1.50" both give 1.50.
            // Thousands separators are not allowed, so "1.000,5" becomes "1.000.5" and fails.
            // Leading "-" or "+" is accepted. A null text throws before the parse.
            return success;
        }

        /// <summary>
        /// Stampa articolo
        /// </summary>
        protected override void PrintArticle(XmlNode node, string description,  string quantityDescription, decimal quantity, decimal weight, decimal unitAmount, decimal totalPrice, decimal discountAmount, decimal? taxableAmount, decimal vatPercent)
        {
            // Unlike payments, articles are not checked against ShouldSkipFiscalDeviceCommands
            // here. Any skipping is left to the base class.
            base.PrintArticle(node, description, quantityDescription, quantity, weight, unitAmount, totalPrice, discountAmount, taxableAmount, vatPercent);
        }

        /// <summary>
        /// Stampa Pagamento
        /// </summary>
        protected override void PrintPayment(XmlNode node, string type, string description, decimal amount)
        {
            // Payments from a deleted transaction are not sent to the device. Only a trace line
            // that includes the description is written.
            if (!this.ShouldSkipFiscalDeviceCommands)
            {
                DoPrintPayment(node, type, description, amount);
            }
            else
            {
                Utils.Trc("Payment '{0}' from deleted transaction skipped (no need to notify it to fiscal device)", description);
            }
        }
    }
}
