/*
 * Declares the device class's shared static state, its protocol enums, a payment holder, typed
 * views of the connection and the opening of a fiscal receipt. The static counters and flags are
 * process-wide and are also read and written by BaseDeviceConnection: MaxRetrycounter and
 * FlagRispostaNear drive the low-paper prompt, and flagDocFiscalOK changes how a failed close is
 * treated. BeginFiscalReceipt sends the open command through SendFrame. When that fails or answers
 * unexpectedly, it reads the printer status with SendFrameNoCheck to decide whether the receipt is
 * already open.
 */
using System;
using QUAVORIX.Translation;
using QUAVORIX.FrontEnd.Devices;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using System.Windows.Forms;
using Debug = QUAVORIX.Debug;
using QUAVORIX.FrontEnd.Devices.SharedInterfaces;

namespace FiscalPrinterEpsonFP90III
{
	public partial class FiscalDevice : FiscalPrinterBase, QUAVORIX.FrontEnd.Devices.Interfaces.IDrawer,  IDisplay, QUAVORIX.FrontEnd.Devices.Interfaces.ISlipPrinter, IDisposable
	{
		#region Member Variables
		
        /// <summary>
        /// Counts low-paper answers since the last reset. It starts at 1, and both
        /// BaseDeviceConnection and BeginFiscalReceipt put it back to 1 when the status shows paper
        /// replaced.
        /// </summary>
        public static int MaxRetrycounter = 1;
        /// <summary>
        /// Set when the user chooses to continue without replacing paper; while it is true,
        /// low-paper answers are accepted with no further prompt.
        /// </summary>
        public static bool FlagRispostaNear = false;


        /* Variabili di appoggio per gestire i resi */
        public static decimal FiscalTotalVoids = 0;
        public static bool FlagArticleNegative = false;
        public static bool VoidAbleotherEJ = false;
        public static bool voidTrans = false;
        public static decimal FlagPaymentDifference = 0;
        public static bool foundNonRiscosso = false;
        public static bool foundScontoAPagareBuoniMultiuso = false;

        /// <summary>
        /// BaseDeviceConnection.SendFrame reads this when a 1065 close fails; if it is true, the
        /// printer is reset and the close is reported as successful.
        /// </summary>
        public static bool flagDocFiscalOK = false; //reset to false at begin of VendArticle, set to true only if first printing method succeeded, no more retry
        public static bool FlagNoPrint = false; //se true non stampa il campo commento (mi serve in direct print per avere allinemanto finale in chiave).
        public static bool FlagNoNull = false; //se true elimina comandi nulli.
        public static int FlagVentilazione = 0; //se non è 0 TFC.DirectPrintOut.MgrTransaction.Current è null

        public static bool endOfDayClosing = false;   //flag global, to inform all child if we are in End of day (true) or intermediate closing (false)

        /// <summary>
        /// Created once when the type is initialized, and shared by every instance, as are all the
        /// fields in this region.
        /// </summary>
        public static RTFIscalPrinterClosingDataXML7 dataXML = new RTFIscalPrinterClosingDataXML7();
        public static System.Collections.Generic.Dictionary<int, int> rtPaymentType = new System.Collections.Generic.Dictionary<int, int>();




        #endregion
		
		
		#region FP90 commands

        /// <summary>
        /// Members fall into two ranges, 0 to 6 and 65 to 78, plus QR at 91; NotAvailable uses 999,
        /// which lies outside all of them.
        /// </summary>
        public enum BarcodeType
        {
            UPCA = 0,
            UPCE = 1,
            EAN13 = 2,
            EAN8 = 3,
            CODE39 = 4,
            ITF = 5,
            CODABAR = 6,
            UPCAEV = 65,
            UPCEEV = 66,
            EAN13EV = 67,
            EAN8EV = 68,
            CODE39EV = 69,
            ITFEV = 70,
            CODABAREV = 71,
            CODE93 = 72,
            CODE128 = 73,
            EAN128 = 74,
            RSS14 = 75, //GS1 DataBar Omnidirectional
            RSS14TRUNCATED = 76, //GS1 DataBar Truncated
            RSSLIMITED = 77, //GS1 DataBar Limited
            RSSEXPANDED = 78, //GS1 DataBar Expanded
            QR = 91, //QR
            NotAvailable = 999
        }

        protected enum BarcodeDigitsPosition
        {
            DontPrint = 0,
            Above = 1,
            Below = 2,
            Both = 3
        }

        protected enum BarcodeFont
        {
            A = 0,
            B = 1,
            C = 2
        }

        protected enum BarcodeWidth
        {
            XS = 2,
            S = 3,
            M = 4,
            L = 5,
            XL = 6
        }

        protected enum BarcodeAlignment
        {
            Left = 0,
            Center = 1,
            Right = 2
        }



		public enum DisplayTextAlignement
		{
			DisplayFirstCharacters = 1,
			DisplayLastCharacters = 2
		}

        public enum EpsonFontAttributes
        {
            [Trl_T("Normal")]
            Normal = 1,             //0001
            [Trl_T("Bold")]
            Bold = 2,			    //0010
            [Trl_T("Double height")]
            DoubleHeight = 3,       //0011                     
            [Trl_T("Double height plus bold")]
            DoubleHeightBold = 4    //0100                      
        }

        public enum DiscountSupplementType
        {
            [Trl_T("Discount on last sale or refund")]
            DiscountLastSale = 0,
            [Trl_T("Discount on subtotal with subtotal line printed")]
            DiscountSubTotalPrinted = 1,
            [Trl_T("Discount on subtotal without subtotal line printed.")]
            DiscountSubTotalNotPrinted = 2,
            [Trl_T("Discount on a specific department")]
            DiscountDepartment = 3,
            [Trl_T("Surcharge on last sale or refund")]
            SurchargeLastSale = 5,
            [Trl_T("Surcharge on subtotal with subtotal line printed")]
            SurchargeSubTotalPrinted = 6,
            [Trl_T("Surcharge on subtotal without subtotal printed")]
            SurchargeSubTotalNotPrinted = 7,
            [Trl_T("Surcharge on a specific department")]
            SurchargeDepartment = 8,
        }

        /// <summary>
        /// Elenco dei tipi di riga supportati da RT Epson (serve solo per Epson).
        /// </summary>
        public enum RowTypes
        {
            [Trl_T("Additional header")]
            AdditionalHeader = 1,
            [Trl_T("Trailer")]
            Trailer = 2,
            [Trl_T("Additional trailer / promo")]
            AdditionalTrailer = 3,
            [Trl_T("Additional description in document body")]
            AdditionalDescription = 4,
            [Trl_T("Additional invoice header")]
            AdditionalInvoiceHeader = 5,
            [Trl_T("Invoice client lines")]
            InvoiceClientLines = 6,
            [Trl_T("Store / shop account reference number")]
            ShopAccountReferenceNumber = 7,
            [Trl_T("Print EFT-POS buffered lines")]
            PrintBufferedLines = 8
        }



        /// <summary>
        /// Holds one payment for sorting. Its fields are readonly and set only in the constructor,
        /// and the three-argument constructor sets PaymentType to 0.
        /// </summary>
        public class TmpPayment : IComparable
        {
            public readonly string Type, Description;
            public readonly decimal Amount;
            public readonly int PaymentType;

            public TmpPayment(string type, string description, decimal amount) : this(type, description, amount, 0) { }
            public TmpPayment(string type, string description, decimal amount, int paymentType)
            {
                this.Type = type;
                this.Description = description;
                this.Amount = amount;
                this.PaymentType = paymentType;
            }

            #region IComparable Members
            /// <summary>
            /// Orders by amount in cents: 12.34 against 10.00 gives 1234 - 1000 = 234, so the
            /// larger amount sorts after. A difference of half a cent or less rounds to 0 and
            /// counts as equal. Another type of obj throws InvalidCastException, and null throws
            /// NullReferenceException when its Amount is read.
            /// </summary>
            public int CompareTo(object obj)
            {
                FiscalDevice.TmpPayment other = (FiscalDevice.TmpPayment)obj;
                return Convert.ToInt32(this.Amount * 100 - other.Amount * 100);
            }
            #endregion
        }

        public enum PrinterType
		{
            FP90 = 0,
            FP90II = 1,
            FP81 = 2,
            FPH6000 = 3,
            FP81II = 4,
            FP90III = 5,
        }

		public enum PeriodicDataItems
		{
			[Trl_T("Invoices")]
			Invoices				= 22,

			[Trl_T("Fiscal receipts and credit notes")]
			FiscalReceiptCreditNotes	= 24
		}

        protected delegate void DelegateSendArticleCommand(string quantityDescription, decimal returnQuantity, decimal totalPrice, int department, DisplayTextAlignement justification, string comment);

        #endregion
		
		#region Properties

        /// <summary>
        /// Null when the connection is not serial, so callers must check the result before using
        /// it.
        /// </summary>
        protected SerialBaseDeviceConnection MySerialBaseConnection
        {
            get
            {
                return MyConnection as SerialBaseDeviceConnection;
            }
        }

        /// <summary>
        /// As with the serial view, this gives null when the connection is of another type.
        /// </summary>
        protected NetBaseDeviceConnection MyNetBaseConnection
        {
            get
            {
                return MyConnection as NetBaseDeviceConnection;
            }
        }

        public string DeviceName // "DriverAccount.Root\\PrinterFP90_35C"
        {
            get
            {
                return this.Name;
            }
        }


		#endregion

        /// <summary>
        /// Resends the open command until the printer confirms, at most 3 times; false when the
        /// receipt could not be opened.
        /// </summary>
        public virtual bool BeginFiscalReceipt(string comment)
        {

            // The open command is the fixed command code followed by the operator code; an
            // accepted answer is expected to begin with that same code.
            string sCmd = cmdBeginFiscalReceipt + this.PrinterOperatorCode;
            string sAnsw = string.Empty;
            bool fOpened = false;
            int retryCounter = 0;
            // At most three attempts. A status answer that is null, too short or not starting with
            // 1074 simply lets the next attempt go ahead.
            while (!fOpened && retryCounter++ < 3)
            {
                // SendFrame may itself resend while the printer reports Offline, so one attempt
                // here can mean several sends.
                fOpened = this.MyConnection.SendFrame(sCmd, out sAnsw, MyTimeOut, Trl.T(comment));

                // Because && binds tighter than ||, the status is read either when the send failed
                // with an ERR answer or when it succeeded but the answer does not begin with the
                // open command. A failure with a null answer skips the status check and retries
                // directly.
                if (!fOpened && sAnsw != null && sAnsw.StartsWith("ERR") || (fOpened && sAnsw != null && sAnsw.Substring(0, 4) != cmdBeginFiscalReceipt))
                {
                    //Stampante in errore, controllo per sapere se ho iniziato lo scontrino
                    string statusAnsw = string.Empty;
                    // SendFrameNoCheck is used so that an error answer to the status query is not
                    // itself handled as a printer error.
                    this.MyConnection.SendFrameNoCheck("1074" + this.PrinterOperatorCode, out statusAnsw, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask printer status"), this.PrinterOperatorCode));
                    if (statusAnsw != null && statusAnsw.StartsWith("1074") && statusAnsw.Length > 19)
                    {
                        //in caso di errore da parte della stampante devo resettare i blocchi "near"
                        if (statusAnsw[(13 + 3)] == '0')
                        {
                            MaxRetrycounter = 1;
                            FlagRispostaNear = false;
                        }

                        Debug.Trace.Trc("Error on OpenFiscalBill, Check status : {0}", statusAnsw);
                        // '0' at index 19 is taken as the receipt already open, so the open counts
                        // as done instead of being sent again; any other status is a receipt not
                        // opened.
                        fOpened = false;
                        if (statusAnsw[(16 + 3)] == '0')
                        {
                            Debug.Trace.Trc("FiscalBill Already Opened, continue!!!");
                            fOpened = true;
                            break;
                        }
                        else
                        {
                            Debug.Trace.Trc("FiscalBill Not Yet Opened, retry!!!");
                        }
                    }
                }
            }
            // False after three attempts in which neither the send nor the status check confirmed
            // an open receipt.
            return fOpened;
        }

		/// <summary>
		/// Prints the void code after a fixed label when one is given; it returns true in every
		/// case, whether or not a line was printed.
		/// </summary>
		protected virtual bool ProcessVoidCode(string voidCode)
		{
            if (!String.IsNullOrEmpty(voidCode))
				this.PrintText("PRATICA DI RESO " + voidCode, FiscalPrinterBase.FontAttributes.Normal);
			
			return true;
		}


	}
}
