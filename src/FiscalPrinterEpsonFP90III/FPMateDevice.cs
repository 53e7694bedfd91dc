namespace FiscalPrinterEpsonFP90III
{
    using System.Data.SqlClient;
    using System.Drawing;    
    using System.Windows.Forms;
    using System.Xml;

    using QUAVORIX;
    using QUAVORIX.Debug;
    using QUAVORIX.DbHelper;
    using QUAVORIX.FrontEnd;
    using QUAVORIX.FrontEnd.BusinessLogic;
    using QUAVORIX.FrontEnd.DataClasses;
    using QUAVORIX.FrontEnd.Devices;
    using QUAVORIX.FrontEnd.Devices.SharedInterfaces;
    using QUAVORIX.FrontEnd.Terminal;
    using QUAVORIX.FrontEnd.UserInterface.Controls;
    using QUAVORIX.Translation;
    using QUAVORIX.Utilities;
    

    /// <summary>
    /// Dispositivo FPMate per la gestione della stampante fiscale EPSON FP90III
    /// </summary>
    public class FPMateDevice : FiscalDevice, INetworkCommands
    {
        /// <summary>
        /// Every device command is forwarded to this shared network implementation, so this class
        /// behaves like the telematic recorder class. It is set once in the constructor and every
        /// member dereferences it.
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
        /// This always returns false, so automatic selection from configuration never picks this
        /// class. It has to be created explicitly.
        /// </summary>
        public override bool CanInstantiate(IniValue param)
        {
            return false;
        }

        /// <summary>
        /// Takes the device address from the ADDRESS configuration key and passes it to the
        /// three-argument constructor.
        /// </summary>
        public FPMateDevice(DevManager owner, IniValue param)
            : this(owner, param, param.ValueOf("ADDRESS"))
        {
        }

        /// <summary>
        /// Lets the caller supply the address directly instead of reading it from configuration.
        /// </summary>
        public FPMateDevice(DevManager owner, IniValue param, string valueOfIpAddress)
            : base(owner, param)
        {
            // This must be assigned before any override runs, because every forwarded member uses
            // this field without a null check.
            this.myNetImplementation = new NetworkCommandsImplementation(this, valueOfIpAddress);
            Utils.Log("Instantiated");
        }

        public override void InitPrinter(BLogic bl)
        {
            // The base class is initialised first and the network layer second. The recorder class
            // keeps the same order.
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

        public override bool BeginFiscalReceipt(string comment)
        {
            return this.myNetImplementation.BeginFiscalReceipt(comment);
        }

        /// <summary>
        /// Apertura dello scontrino non fiscale
        /// </summary>
        public override bool BeginNonFiscalReceipt(string comment)
        {
            return this.myNetImplementation.BeginNonFiscalReceipt(comment);
        }

        /// <summary>
        /// Switch in nota di credito
        /// </summary>
        public override void SwitchToCreditNote()
        {
            // Only the mode is switched here. The lines sent afterwards are what turn the document
            // into a credit note.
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

        public override void PrintNotFiscalDocument(SlipPrinterPrinterData docData, string commentOpen, string commentClose)
        {
            this.myNetImplementation.PrintNotFiscalDocument(docData, commentOpen, commentClose);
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

        public override bool maySkipPrinterFiscalReset
        {
            get
            {
                // The answer comes entirely from the network implementation. The base class value
                // is never consulted.
                return this.myNetImplementation.maySkipPrinterFiscalReset;
            }
        }

        /// <summary>
        /// Classe deviceconnection che si occupa di connessione, invio dati, (rec dati)
        /// </summary>
        public NetBaseDeviceConnection MyNetBaseConnection
        {
            get
            {
                // This exposes the connection owned by the network implementation. Callers share
                // that connection and do not get their own.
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
                // The document lives in the network implementation. The getter and setter read and
                // replace that single instance, which later commands add to.
                return this.myNetImplementation.EPOSPrintDocument;
            }

            set
            {
               this.myNetImplementation.EPOSPrintDocument = value;
            }
        }

        #endregion
    }
}
