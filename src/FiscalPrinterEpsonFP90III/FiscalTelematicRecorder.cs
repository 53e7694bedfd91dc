/*
 * Drives a fiscal telematic recorder: at start-up it reads the device status and closes the day
 * when the device asks for a Z report. Static helpers send raw status, lottery, authorisation and
 * e-receipt queries and hand back the reply text. During a receipt it overrides the article,
 * discount, supplement, text, tax, payment and close hooks of FiscalDevice, and sends per-article
 * discounts to a DiscountsDepartimentizer that is reset when the bill opens and flushed before it
 * closes. The static CurrentDeleteType, set by ProcessVoidCode and cleared by CloseFiscalBill,
 * decides whether articles print as returns and, through ShouldSkipFiscalDeviceCommands, whether
 * commands reach the device at all.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Windows.Forms;
using QUAVORIX.DbHelper;
using QUAVORIX.Debug;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.DataClasses;
using QUAVORIX.FrontEnd.Devices;
using QUAVORIX.FrontEnd.Devices.SharedInterfaces;
using QUAVORIX.FrontEnd.Terminal;
using QUAVORIX.FrontEnd.UserInterface.Controls;
using QUAVORIX.Translation;
using QUAVORIX.Utilities;
using FiscalPrinterEpsonFP90III.DataClasses;
using FiscalPrinterEpsonFP90III.Enums;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using DeleteTypes = QUAVORIX.FrontEnd.BusinessLogic.TransactionResumeData.DeleteTypes;

namespace FiscalPrinterEpsonFP90III
{
    /// <summary>
    /// Most device state (type, statuses, firmware release, operator code) is read from and written
    /// to the shared FiscalDevice.MyInstance rather than to fields of this object, so the static
    /// helpers and the instance methods see the same values.
    /// </summary>
    public class FiscalTelematicRecorder : FiscalDevice
    {
        #region Constants

        /// <summary>
        /// The status query is this prefix followed by the operator code, and a reply counts as an
        /// answer to it only when its first four characters equal this prefix.
        /// </summary>
        protected const string cmdTRStatus = "1138";

        /// <summary>
        /// Built into a longer frame by GetLotteryInfo; the same four characters are expected at
        /// the start of the reply.
        /// </summary>
        protected const string cmdLotteryStatus = "1134";
        /// <summary>
        /// Sent on its own with no operator code; only the first four characters of the reply are
        /// compared, against the literal "9224".
        /// </summary>
        protected const string cmdRTAuthInfo = "92240000";
        /// <summary>
        /// Used by GetRTEReceiptInfo with the same frame layout as the lottery query.
        /// </summary>
        protected const string cmdRTEReceiptInfo = "1131";

        /// <summary>
        /// These single-character codes are compared with character 6 of the status reply, both for
        /// the trace text and for the firmware gates in the printing methods.
        /// </summary>
        public const string TRTypeInternal = "I";
        public const string TRTypeExternal = "E";
        public const string TRTypePalmtop = "P";
        public const string TRTypeMFConverted = "M";
        public const string TRTypeTRServer = "S";
        /// <summary>
        /// OpenDirectInvoice appends the operator code and "00000" to this prefix and accepts only
        /// a reply that starts with prefix plus operator code.
        /// </summary>
        protected const string cmdOpenDirectInvoice = "1089";
        /// <summary>
        /// Four placeholders: closing number and document number, each passed through
        /// Utils.FormatInteger with width 4, then the document date as ddMMyyyy, then a serial.
        /// </summary>
        protected const string cmdSpecialTextReturnGoods = "REFUND {0} {1} {2} {3}";
        protected const string cmdSpecialTextVoid = "VOID {0} {1} {2} {3}";

        #endregion

        #region Variables
        /// <summary>
        /// Static, so it is shared by every instance; FormatReturnVoidText puts it in the fourth
        /// field of the VOID or REFUND line.
        /// </summary>
        public static String deleteSerialNumber = String.Empty;
        /// <summary>
        /// After a void or return line, ProcessVoidCode sends this as a lottery code only when
        /// VoidAbleotherEJ is true and this string is non-empty.
        /// </summary>
        public static String deleteLotteryCodeOtherDGFE = String.Empty;
        #endregion

        #region Properties
        /// <summary>
        /// Null means an ordinary sale. ProcessVoidCode sets it from the parsed void code;
        /// DoPrintArticle, DoPrintDiscountSupplement, DoPrintPayment and
        /// ShouldSkipFiscalDeviceCommands read it; CloseFiscalBill sets it back to null after every
        /// bill.
        /// </summary>
        public static DeleteTypes? CurrentDeleteType;
        #endregion


        #region Methods
        /// <summary>
        /// The &amp;&amp; short-circuits, so IsConnectedDeviceTelematicRecorder probes the device
        /// only when the port parameter is present.
        /// </summary>
        public override bool CanInstantiate(IniValue param)
        {
            return PerformInstantiationCheck(param.Parameters.Contains(paramNamePort) && IsConnectedDeviceTelematicRecorder(param));
        }

        /// <summary>
        /// One instance per device: OpenFiscalBill resets it for each bill,
        /// AccountDiscountByArticle and DoPrintDiscountSupplement add amounts to it, and
        /// CloseFiscalBill calls BeforeCloseFiscalBill on it before the base close.
        /// </summary>
        private DiscountsDepartimentizer _myDiscountsDepartimentizer;

        public FiscalTelematicRecorder(DevManager owner, IniValue param)
            : base(owner, param)
        {
            // Created after the base constructor has run, since it is handed this object.
            _myDiscountsDepartimentizer = new DiscountsDepartimentizer(this);

            Utils.Log("Instantiated");
        }


        public override void InitPrinter(BLogic bl)
        {
            // The base initialisation runs first so the connection and operator code exist before
            // CheckTRStatus sends its query.
            base.InitPrinter(bl);

            CheckTRStatus();
        }

        /// <summary>
        /// Queries the status in a loop. When the device reports PerformZReport it runs
        /// EndOfDayClosing, unless a closing is already in progress, and queries again; any other
        /// non-working period ends the loop. A failed query, or a NotInService answer, makes
        /// GetTRStatus return false and ends the loop at once.
        /// </summary>
        protected void CheckTRStatus()
        {
            bool dailyOpen;
            int numberOfSentFiles, numberOfOldFiles, numberOfRejectedFiles;

            //Verifica dichiarazioni Ministeriali
            while (GetTRStatus(out dailyOpen, out numberOfSentFiles, out numberOfOldFiles, out numberOfRejectedFiles))
            {
                if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.NotInService)
                {
                    Owner.MsgError(Trl.T("Lo stato del dispositivo ('{0}; {1}') non è corretto: \nRIAVVIARE LA CASSA e contattare il supporto tecnico", FiscalDevice.MyInstance.MainStatus.TrlEnum(), FiscalDevice.MyInstance.SubStatus.TrlEnum()));

                    Trace.Trc("Not in service (MF)");
                }

                // Uses the counters filled by the status query that just succeeded.
                Utils.Log(
                    "Number of sent files: " + numberOfSentFiles + "\r\n" +
                    "Number of rejected files: " + numberOfRejectedFiles + "\r\n" +
                    "Number of old files: " + numberOfOldFiles);

                // As long as the device keeps reporting PerformZReport the loop keeps querying, so
                // the closing must clear that state for the loop to end.
                if (FiscalDevice.MyInstance.NonWorkingPeriod == Enums.NonWorkingPeriod.PerformZReport)
                {
                    //Chiudo la cassa in modo da risolvere la segnalazione presente nel dispositivo

                    if (!FiscalDevice.endOfDayClosing)
                        EndOfDayClosing();
                    else
                        Trace.Trc("NWP ma chsura in corso");
                }
                else
                    break; // Se lo stato è corretto esco dal ciclo....controllo già eseguito!
            }
        }

        /// <summary>
        /// Instance shortcut that passes this device's connection and operator code to the static
        /// overload.
        /// </summary>
        public bool GetTRStatus(out bool dailyOpen, out int numberOfSentFiles, out int numberOfOldFiles, out int numberOfRejectedFiles)
        {
            return GetTRStatus(MyConnection, PrinterOperatorCode, out dailyOpen, out numberOfSentFiles, out numberOfOldFiles, out numberOfRejectedFiles);
        }
        /// <summary>
        /// Writes defaults into the shared MyInstance (type M, InService, RTProgrammed,
        /// NonWorkingPeriod NotAvailable) before sending anything, so a failed query leaves those
        /// defaults in place. With a null connection nothing is sent and it returns true with the
        /// defaults. It returns false when the query fails or when a parsed reply says
        /// NotInService.
        /// </summary>
        public static bool GetTRStatus(BaseDeviceConnection MyConnection, string printerOperatorCode, out bool dailyOpen, out int numberOfSentFiles, out int numberOfOldFiles, out int numberOfRejectedFiles)
        {
            bool succeeded = true;
            FiscalDevice.MyInstance.TRType = TRTypeMFConverted; //pezza barbara per compatibilità con quella alternativa
            FiscalDevice.MyInstance.MainStatus = Enums.MainStatus.InService;
            FiscalDevice.MyInstance.SubStatus = Enums.SubStatus.RTProgrammed;
            dailyOpen = false;
            FiscalDevice.MyInstance.NonWorkingPeriod = Enums.NonWorkingPeriod.NotAvailable;
            numberOfSentFiles = 0;
            numberOfOldFiles = 0;
            numberOfRejectedFiles = 0;
            string certDeviceExpirationDate, certCAAEExpirationDate;
            // Stays 0 unless a reply is parsed, and is used only for the trace line.
            int fTrainingMode = 0;
            if (MyConnection != null)
            {
                // Frame is the four-character prefix followed by the operator code.
                string cmd = cmdTRStatus + printerOperatorCode;
                string answer;

                // Success needs both a true result from SendFrame and a non-empty reply.
                succeeded = MyConnection.SendFrame(cmd, out answer, MyTimeOut, Trl.T("Querying special status")) && !String.IsNullOrEmpty(answer);

                // [G2] ++ timeout forzato altrimenti il plugin restituisce UNKNOWN (fiscal closing false)
                if (string.IsNullOrEmpty(answer) || answer.Substring(0, 4) != cmdTRStatus)
                {
                    // Reached when the reply is empty or starts with a different prefix. The frame
                    // is sent once more, and only that second send and a non-empty reply decide
                    // success; the prefix of the second reply is not checked.
                    succeeded = false;
                    succeeded = MyConnection.SendFrame(cmd, out answer, MyTimeOut, Trl.T("Querying special status")) && !String.IsNullOrEmpty(answer);
                }
                // [G2] -- timeout forzato altrimenti il plugin restituisce UNKNOWN (fiscal closing false)

                if (succeeded)
                {
                    // The reply is read at fixed offsets: 6 type, 7-8 main status, 9-10 sub
                    // status, 11 day-open flag, 12 non-working period, 13-16, 17-20 and 21-24 the
                    // three file counters, 25-30 and 31-36 the certificate expiries, 42 training
                    // flag. The reply needs at least 43 characters and digits in the numeric
                    // fields, or Substring or int.Parse throws.
                    FiscalDevice.MyInstance.TRType = answer.Substring(6, 1);
                    FiscalDevice.MyInstance.MainStatus = (Enums.MainStatus)int.Parse(answer.Substring(7, 2));
                    Trace.Trc("Status: {0} ", FiscalDevice.MyInstance.MainStatus);
                    FiscalDevice.MyInstance.SubStatus = (Enums.SubStatus)int.Parse(answer.Substring(9, 2));
                    Trace.Trc("subStatus: {0} ", FiscalDevice.MyInstance.SubStatus);
                    // Any digit above zero counts as an open day, so "0" gives false and "1"
                    // through "9" give true.
                    dailyOpen = (int.Parse(answer.Substring(11, 1)) > 0); //[G7]
                    FiscalDevice.MyInstance.NonWorkingPeriod = (Enums.NonWorkingPeriod)int.Parse(answer.Substring(12, 1));
                    numberOfSentFiles = int.Parse(answer.Substring(13, 4));
                    numberOfOldFiles = int.Parse(answer.Substring(17, 4));
                    numberOfRejectedFiles = int.Parse(answer.Substring(21, 4));
                    certDeviceExpirationDate = answer.Substring(25, 6);
                    certCAAEExpirationDate = answer.Substring(31, 6);
                    // A non-zero digit here becomes true through Convert.ToBoolean in the trace
                    // line below.
                    fTrainingMode = Convert.ToInt32(answer.Substring(42, 1));


                    Trace.Trc("*****************************************************");

                    // Readable text for the trace only; a type code outside the five constants
                    // leaves it empty.
                    string deviceTypeDescrition = String.Empty;
                    switch (FiscalDevice.MyInstance.TRType)
                    {
                        case TRTypeInternal:
                            deviceTypeDescrition = "Internal (fixed premises)";
                            break;
                        case TRTypeExternal:
                            deviceTypeDescrition = "External (market, street, door-to-door and seasonal traders)";
                            break;
                        case TRTypePalmtop:
                            deviceTypeDescrition = "Palmtop";
                            break;
                        case TRTypeMFConverted:
                            deviceTypeDescrition = "MF type non telematics fiscal printer converted to RT";
                            break;
                        case TRTypeTRServer:
                            deviceTypeDescrition = "RT server";
                            break;
                    }

                    // Trace text only. For RTProgrammed the text also depends on the main status
                    // just parsed.
                    string deviceStatus = String.Empty;
                    switch (FiscalDevice.MyInstance.SubStatus)
                    {
                        case Enums.SubStatus.NotAvailable:
                            deviceStatus = ""; //[G7] se non presente il distanziamento fallisce
                            break;
                        case Enums.SubStatus.NoCertificates:
                            deviceStatus = "Certificates missing";
                            break;
                        case Enums.SubStatus.IncompleteCertificates1:
                            deviceStatus = "Incomplete certificates";
                            break;
                        case Enums.SubStatus.IncompleteCertificates2:
                            deviceStatus = "Incomplete certificates";
                            break;
                        case Enums.SubStatus.CensusToTake:
                            deviceStatus = "To Register (Da Censire). Awaiting Tax Authority registration";
                            break;
                        case Enums.SubStatus.CensusTaken:
                            deviceStatus = "Registered (Censito)";
                            break;
                        case Enums.SubStatus.Activated:
                            deviceStatus = "Activated (Attivato)";
                            break;
                        case Enums.SubStatus.RTProgrammed:
                            if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.NotInService)
                                deviceStatus = "Switch date set (Programmato RT). Pre Servizio";
                            else if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.InService)
                                deviceStatus = "Switch date set (Programmato RT). In Servizio";
                            else
                                deviceStatus = "Switch date set (Programmato RT). NA";
                            break;
                    }

                    // Trace text only; the numeric NonWorkingPeriod has already been stored in
                    // MyInstance for CheckTRStatus.
                    string nonWorkingPeriod = String.Empty;
                    switch (FiscalDevice.MyInstance.NonWorkingPeriod)
                    {
                        case Enums.NonWorkingPeriod.NotAvailable:
                            nonWorkingPeriod = "";//[G7] se non presente il distanziamento fallisce
                            break;
                        case Enums.NonWorkingPeriod.Disabled:
                            nonWorkingPeriod = "False";
                            break;
                        case Enums.NonWorkingPeriod.PerformZReport:
                            nonWorkingPeriod = "Z report must be performed";
                            break;
                    }

                    // Logs every parsed field, including the serial number already held by
                    // MyInstance.
                    Trace.Trc("Tipo Dispositivo RT: {0}", deviceTypeDescrition);
                    Trace.Trc("Serial: {0}", FiscalDevice.MyInstance.SerialNumber);
                    Trace.Trc("Stato RT:{0} ", FiscalDevice.MyInstance.MainStatus);
                    Trace.Trc("Stato Sub: {0}", deviceStatus);
                    Trace.Trc("Day Opened: {0}", dailyOpen ? "true" : "false");
                    Trace.Trc("Periodo inattivo: {0}", nonWorkingPeriod);
                    Trace.Trc("Numero Files da inviare: {0}", numberOfSentFiles);
                    Trace.Trc("Numero File > XX Giorni: {0}", numberOfOldFiles);
                    Trace.Trc("Numero File Rifiutati: {0}", numberOfRejectedFiles);
                    Trace.Trc("Scadenza Cert. Dispositivo: {0}", certDeviceExpirationDate);
                    Trace.Trc("Scadenza Cert. CA AE: {0}", certCAAEExpirationDate);
                    Trace.Trc("Modalita' Training: {0}", Convert.ToBoolean(fTrainingMode) ? "Training mode enabled" : "false");//[G3]
                    Trace.Trc("*****************************************************");

                    // A parsed NotInService status shows an error through InternalOwner and
                    // returns false, so CheckTRStatus leaves its loop without closing the day.
                    if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.NotInService)
                    {
                        FiscalDevice.MyInstance.InternalOwner.MsgError(Trl.T("Lo stato del dispositivo ('{0}; {1}') non è corretto: \nRIAVVIARE LA CASSA e contattare il supporto tecnico",
                            FiscalDevice.MyInstance.MainStatus.TrlEnum(), FiscalDevice.MyInstance.SubStatus.TrlEnum()));

                        Trace.Trc("Not in service (MF)");

                        return false;
                    }
                }

            }

            // True also when the connection was null, since succeeded starts true.
            return succeeded;
        }


        /// <summary>
        /// Sends the same status frame, with the same single resend, as GetTRStatus but returns the
        /// raw reply without parsing it and without touching MyInstance. With a null connection the
        /// answer is an empty string.
        /// </summary>
        public static void GetTRInfo(BaseDeviceConnection MyConnection, out string answer)
        {
            bool succeeded = false;
            string strAnsware = String.Empty;
            // The operator code comes from the shared instance, not from a parameter.
            string PrinterOperatorCode = FiscalDevice.MyInstance.PrinterOperatorCode;
            if (MyConnection != null)
            {
                string cmd = cmdTRStatus + PrinterOperatorCode;

                succeeded = MyConnection.SendFrame(cmd, out strAnsware, MyTimeOut, Trl.T("Querying special status")) && !String.IsNullOrEmpty(strAnsware);

                // [G2] ++ timeout forzato altrimenti il plugin restituisce UNKNOWN (fiscal closing false)
                if (string.IsNullOrEmpty(strAnsware) || strAnsware.Substring(0, 4) != cmdTRStatus)
                {
                    succeeded = false;
                    succeeded = MyConnection.SendFrame(cmd, out strAnsware, MyTimeOut, Trl.T("Querying special status")) && !String.IsNullOrEmpty(strAnsware);
                }
                // [G2] -- timeout forzato altrimenti il plugin restituisce UNKNOWN (fiscal closing false)
            }
            answer = strAnsware;
        }

        /// <summary>
        /// Frame layout: prefix, operator code, eight zeros, closing number padded to four digits,
        /// today's date as ddMMyy, then "00". For NClosing 7 the closing field is "0007". The raw
        /// reply is returned and is empty when the connection is null.
        /// </summary>
        public static void GetLotteryInfo(BaseDeviceConnection MyConnection, int NClosing, out String answer)
        {
            bool succeeded = false;
            string strAnsware = String.Empty;
            string PrinterOperatorCode = FiscalDevice.MyInstance.PrinterOperatorCode;
            if (MyConnection != null)
            {
                // DateTime.Now is read at send time, so the date field is always the current date
                // and never the date of the closing.
                string cmd = cmdLotteryStatus + PrinterOperatorCode + "00000000" + String.Format("{0:0000}", NClosing) + String.Format("{0:ddMMyy}", DateTime.Now) + "00";

                succeeded = MyConnection.SendFrame(cmd, out strAnsware, MyTimeOut, "Querying lottery status") && !String.IsNullOrEmpty(strAnsware);

                // [G2] ++ timeout forzato altrimenti il plugin restituisce UNKNOWN (fiscal closing false)
                if (string.IsNullOrEmpty(strAnsware) || strAnsware.Substring(0, 4) != cmdLotteryStatus)
                {
                    succeeded = false;
                    succeeded = MyConnection.SendFrame(cmd, out strAnsware, MyTimeOut, "Querying lottery status") && !String.IsNullOrEmpty(strAnsware);
                }
                // [G2] -- timeout forzato altrimenti il plugin restituisce UNKNOWN (fiscal closing false)
            }
            answer = strAnsware;
        }

        /// <summary>
        /// Uses a fixed 10000 ms timeout instead of MyTimeOut and sends the constant alone. The raw
        /// reply is returned, or an empty string with no connection.
        /// </summary>
        public static void GetRTAuthInfo(BaseDeviceConnection MyConnection, out string answer)
        {
            bool succeeded = false;
            string strAnsware = String.Empty;
            if (MyConnection != null)
            {
                string cmd = cmdRTAuthInfo;
                succeeded = MyConnection.SendFrame(cmd, out strAnsware, 10000, Trl.T("Query Firmware Status")) && !String.IsNullOrEmpty(strAnsware);

                // The resend happens when the reply is empty or does not start with "9224"; the
                // second reply is returned whatever it contains.
                if (string.IsNullOrEmpty(strAnsware) || strAnsware.Substring(0, 4) != "9224")
                {
                    succeeded = false;
                    succeeded = MyConnection.SendFrame(cmd, out strAnsware, 10000, Trl.T("Query Firmware Status")) && !String.IsNullOrEmpty(strAnsware);
                }
            }
            answer = strAnsware;
        }

        /// <summary>
        /// Same frame layout as GetLotteryInfo but with the e-receipt prefix and a fixed 10000 ms
        /// timeout; the raw reply is returned.
        /// </summary>
        public static void GetRTEReceiptInfo(BaseDeviceConnection MyConnection, int NClosing, out String answer)
        {
            bool succeeded = false;
            string strAnsware = String.Empty;

            if (MyConnection != null)
            {
                string PrinterOperatorCode = FiscalDevice.MyInstance.PrinterOperatorCode;
                string cmd = cmdRTEReceiptInfo + PrinterOperatorCode + "00000000" + String.Format("{0:0000}", NClosing) + String.Format("{0:ddMMyy}", DateTime.Now) + "00";

                succeeded = MyConnection.SendFrame(cmd, out strAnsware, 10000, Trl.T("Query E-Receipt Status")) && !String.IsNullOrEmpty(strAnsware);

                // [G2] ++ timeout forzato altrimenti il plugin restituisce UNKNOWN (fiscal closing false)
                if (string.IsNullOrEmpty(strAnsware) || strAnsware.Substring(0, 4) != cmdRTEReceiptInfo)
                {
                    succeeded = false;
                    succeeded = MyConnection.SendFrame(cmd, out strAnsware, 10000, Trl.T("Query E-Receipt Status")) && !String.IsNullOrEmpty(strAnsware);
                }
            }
            answer = strAnsware;
        }

        /// <summary>
        /// True only when the send succeeds and the reply starts exactly with the prefix plus
        /// operator code, because IndexOf must return 0.
        /// </summary>
        public bool OpenDirectInvoice()
        {
            string cmd = cmdOpenDirectInvoice + PrinterOperatorCode;
            // Five zeros follow the command; the reply check uses cmd without them.
            string data = cmd + "00000";
            string answer;

            return MyConnection.SendFrame(data, out answer, MyTimeOut, Trl.T("Open direct invoice")) && !String.IsNullOrEmpty(answer) && answer.IndexOf(cmd) == 0;
        }

        /// <summary>
        /// Prints the REFUND line as an additional-description row in normal font, which tells the
        /// device the following lines return goods from the given document.
        /// </summary>
        public bool SendReturnCommand(int numFiscalClosing, int numFiscalDocument, DateTime documentDateTime)
        {
            return SendTextCommand(
                FormatReturnVoidText(true, numFiscalClosing, numFiscalDocument, documentDateTime),
                "Switching to 'Return' mode",
                RowTypes.AdditionalDescription,
                EpsonFontAttributes.Normal,
                1);
        }

        /// <summary>
        /// Same as SendReturnCommand but with the VOID template; the label text passed with it is
        /// the same.
        /// </summary>
        public bool SendVoidCommand(int numFiscalClosing, int numFiscalDocument, DateTime documentDateTime)
        {
            return SendTextCommand(
                FormatReturnVoidText(false, numFiscalClosing, numFiscalDocument, documentDateTime),
                "Switching to 'Return' mode",
                RowTypes.AdditionalDescription,
                EpsonFontAttributes.Normal,
                1);
        }

        // [G2] ++ se il fiscal è OFF utilizzo 9999/9999;99999999999 al posto dei valori recuperati
        protected string FormatReturnVoidText(bool isReturn, int numFiscalClosing, int numFiscalDocument, DateTime documentDateTime)
        {
            // isReturn picks the REFUND or VOID template; the serial always comes from the static
            // deleteSerialNumber, so that field must be set before this is called.
            return string.Format((isReturn ? cmdSpecialTextReturnGoods : cmdSpecialTextVoid), Utils.FormatInteger(numFiscalClosing, 4), Utils.FormatInteger(numFiscalDocument, 4), documentDateTime.ToString("ddMMyyyy"), FiscalTelematicRecorder.deleteSerialNumber);
        }

        /// <summary>
        /// isReturn is not read: the REFUND template is always used, with the serial fixed at
        /// "99999999999". ProcessVoidCode calls it with 9999 and 9999 and the current time when no
        /// RT_VOID_CODE is available.
        /// </summary>
        protected string FormatRefundText(bool isReturn, int numFiscalClosing, int numFiscalDocument, DateTime documentDateTime)
        {
            return string.Format(cmdSpecialTextReturnGoods, Utils.FormatInteger(numFiscalClosing, 4), Utils.FormatInteger(numFiscalDocument, 4), documentDateTime.ToString("ddMMyyyy"), "99999999999");
        }
        /// <summary>
        /// Unlike the two formatters above, both the serial and the date are taken as given text
        /// and are not reformatted.
        /// </summary>
        protected string FormatRefundTextNew(bool isReturn, int numFiscalClosing, int numFiscalDocument, string Serial, string documentDateTime)
        {
            return string.Format(cmdSpecialTextReturnGoods, Utils.FormatInteger(numFiscalClosing, 4), Utils.FormatInteger(numFiscalDocument, 4), documentDateTime, Serial);
        }
        // [G2] --

        protected override bool ProcessVoidCode(string voidCode)
        {
            // Three paths. A negative total with FlagArticleNegative prints a REFUND line built
            // from RT_VOID_CODE or from placeholder values. Otherwise a void code that
            // Transaction.ParseFiscalReturnComponents accepts sets CurrentDeleteType and may print
            // a VOID or REFUND line. Otherwise nothing is sent.
            int fiscalClosingNumber = 0, fiscalDocNumber = 0;
            DeleteTypes deleteMode = default(DeleteTypes);
            DateTime fiscalDocumentDateTime = default(DateTime);
            // With no void code the result starts true, so an ordinary sale succeeds unless the
            // negative-article branch sends a line that fails; with a void code it starts false.
            bool succeeded = voidCode == null;


            // This test comes before the void code is looked at, so for a negative-total
            // transaction the void code is never parsed and CurrentDeleteType is left unchanged.
            if (BL.CurrentTransaction.Total < Decimal.Zero ? FlagArticleNegative : false)
            {
                // The custom field is read and converted twice, once here for the empty check and
                // once below for the split.
                if (!String.IsNullOrEmpty(Convert.ToString(((TransItem)BL.CurrentTransaction).GetCustomField("RT_VOID_CODE"))))
                {
                    // RT_VOID_CODE is split on '#' into closing, document, serial and date, and
                    // all four parts must be present. The date part is passed through as text.
                    string[] rt_void = Convert.ToString(((TransItem)BL.CurrentTransaction).GetCustomField("RT_VOID_CODE")).Split('#');
                    // Closing and document numbers go through SafeConvert.ToInt32; a text that
                    // splits into fewer than four parts throws on the array index.
                    succeeded = SendTextCommand(FormatRefundTextNew(true, SafeConvert.ToInt32(rt_void[0]), SafeConvert.ToInt32(rt_void[1]), rt_void[2], rt_void[3]), Trl.T("Switching to 'Return' mode"), RowTypes.AdditionalDescription, EpsonFontAttributes.Normal, 1);
                }
                else
                    succeeded = SendTextCommand(FormatRefundText(true, 9999, 9999, DateTime.Now), Trl.T("Switching to 'Return' mode"), RowTypes.AdditionalDescription, EpsonFontAttributes.Normal, 1);
            }
            else if (!succeeded && Transaction.ParseFiscalReturnComponents(voidCode, ref fiscalClosingNumber, ref fiscalDocNumber, ref deleteMode, ref fiscalDocumentDateTime) != null)
            {

                // Reads CurrentDeleteType before it is overwritten below: when the previous value
                // was already DeleteTransaction and the code carries zero numbers, the numbers
                // come from the current transaction's AdditionalTransaction.
                if (CurrentDeleteType == DeleteTypes.DeleteTransaction && fiscalClosingNumber == 0 && fiscalDocNumber == 0)
                {
                    deleteMode = DeleteTypes.DeleteTransaction;
                    fiscalClosingNumber = BL.CurrentTransaction.AdditionalTransaction.FiscalClosingNum;
                    fiscalDocNumber = BL.CurrentTransaction.AdditionalTransaction.FiscalBillNum;
                }
                // From here on the print overrides treat the bill as a delete operation of this
                // type until CloseFiscalBill clears it.
                CurrentDeleteType = deleteMode;

                // When ManagesDeleteMode reports the mode unsupported nothing is printed and the
                // method returns false, while CurrentDeleteType keeps the value just set.
                DeleteOperationsFiscalManagement deleteOperationManagement = new DeleteOperationsFiscalManagement(deleteMode, "");
                if (ManagesDeleteMode(deleteOperationManagement))
                {
                    switch (deleteMode)
                    {
                        case DeleteTypes.DeleteLine:
                        case DeleteTypes.FreezeReturnLine:
                        case DeleteTypes.DeleteTransaction:
                        case DeleteTypes.Shutdown:
                        case DeleteTypes.EmergencyExit:
                            // Both numbers must be positive. A zero or negative number sends
                            // nothing and the method returns false, even though CurrentDeleteType
                            // is already set.
                            if (fiscalClosingNumber > 0 && fiscalDocNumber > 0)
                            {
                                succeeded = SendVoidCommand(fiscalClosingNumber, fiscalDocNumber, fiscalDocumentDateTime);

                                // The lottery code is sent after the VOID line and its result does
                                // not change the value returned.
                                if (VoidAbleotherEJ)
                                {
                                    if (!String.IsNullOrEmpty(deleteLotteryCodeOtherDGFE))
                                        SendLotteryCodeCommand(deleteLotteryCodeOtherDGFE, String.Format("Send Lottery Code {0}", deleteLotteryCodeOtherDGFE));
                                }
                            }
                            break;
                        // These modes print the REFUND template where the modes above print VOID,
                        // with the same positive-number rule.
                        case DeleteTypes.ReplaceByReturn:
                        case DeleteTypes.RestoreTransaction:
                            if (fiscalClosingNumber > 0 && fiscalDocNumber > 0)
                            {
                                succeeded = SendReturnCommand(fiscalClosingNumber, fiscalDocNumber, fiscalDocumentDateTime);

                                if (VoidAbleotherEJ)
                                {
                                    if (!String.IsNullOrEmpty(deleteLotteryCodeOtherDGFE))
                                        SendLotteryCodeCommand(deleteLotteryCodeOtherDGFE, String.Format("Send Lottery Code {0}", deleteLotteryCodeOtherDGFE));
                                }
                            }
                            break;
                        // Nothing is sent, so the method returns false for this mode.
                        case DeleteTypes.SuspendTransaction:
                            // nothing to do
                            break;
                        // Reached by any value not listed above, for example when the delete types
                        // grow.
                        default:
                            Utils.Assert(false, "This mode should be flagged as 'not supported' by ManagesDeleteMode()" + deleteMode.ToString());
                            break;
                    }
                }
            }

            return succeeded;
        }

        /// <summary>
        /// True only for DeleteLine, ReplaceByReturn, EmergencyExit, RestoreTransaction and
        /// FreezeReturnLine when VoidAbleotherEJ is false. It is false for a null type, for
        /// DeleteTransaction, Shutdown and SuspendTransaction, and for any other value. Every print
        /// override checks it before sending anything.
        /// </summary>
        protected bool ShouldSkipFiscalDeviceCommands
        {
            get
            {
                if (CurrentDeleteType != null)
                {
                    switch (CurrentDeleteType.Value)
                    {
                        case DeleteTypes.DeleteLine:
                        case DeleteTypes.ReplaceByReturn:
                        case DeleteTypes.EmergencyExit:
                            return !VoidAbleotherEJ;

                        case DeleteTypes.RestoreTransaction:
                        case DeleteTypes.FreezeReturnLine:
                            return !VoidAbleotherEJ;

                        case DeleteTypes.DeleteTransaction:
                        case DeleteTypes.Shutdown:
                        case DeleteTypes.SuspendTransaction:
                            return false;

                        default:
                            return false;
                    }
                }
                return false;
            }
        }

        protected override void OpenFiscalBill(XmlNode node, string voidCode, int transNum, int logoIndex)
        {
            // The base opens the receipt first; the discount accumulator is reset only after that.
            base.OpenFiscalBill(node, voidCode, transNum, logoIndex);
            _myDiscountsDepartimentizer.OpenFiscalBill();
        }


        //Gestione VAR

        protected override void PrintArticle(XmlNode node, string description, string quantityDescription, decimal quantity, decimal weight, decimal unitAmount,
                    decimal totalPrice, decimal discountAmount, decimal? taxableAmount, decimal vatPercent)
        {
            // Works out the VAT department and any promotion discount for one article node,
            // adjusts the price for subsidies and offered items on recent firmware, then prints
            // the article and sends its discounts. When CheckVatDep is false, every department
            // worked out below falls back to 99.
            bool toConvert = CheckVatDep();
            #region Gestione VAR DGFE parametrico
            int _rt_vat_id_dep; //Prevedo possibilità di utilizzare anche vat_dep da tabella VATS
            // Stays 0 when the node has neither rt-vat-id nor vat-code; AccountDiscountByArticle
            // then takes the department from _vatId.
            _rt_vat_id_dep = 0;

            // Filled from promotion-discount and added to discountAmount when the article is
            // printed.
            decimal discount = 0;
            string entered = GetStringNodeValue(node, "entered");

            // Set to 1 when the article is a payment difference, so it is not printed as an
            // article. Later it is reused to record that discounts or promotions children were
            // found.
            int skipArticle = 0;
            string strDescriptionPagaento = Trl.T("VAT collection");
            XmlNode childNode = null;

            // The VAT and discount fields are read only on a telematic recorder and only when
            // commands are not being skipped.
            if (isTR && !ShouldSkipFiscalDeviceCommands)
            {
                //[G7] emissione di una normale a fronte di un reso su SMART fa saltare lo scarico merce
                if (Trl.T(description) == strDescriptionPagaento)
                {
                    // When the description is the translated VAT-collection text, VAT is forced to
                    // zero if any prepayment belongs to an Italian customer with the BruttoIVA
                    // prepay mode and is not a Currency payment.
                    List<TransPrepayment> prepaymentS = ((TransItem)BL.CurrentTransaction).GetTransactionItems<TransPrepayment>(true);
                    foreach (TransPrepayment prepayment in prepaymentS)
                    {
                        TransCustomer customer = prepayment.OwnerTransaction.Customer;
                        if (prepayment != null && customer != null && BL.DB.SystemParameters.Country == DbSystemParameters.CountryCodes.Italy && customer.Data.CurrentPrepayMode == PrepayMode.BruttoIVA && prepayment.Type != DbPayment.PaymentType.Currency)
                            vatPercent = decimal.Zero;
                    }
                }


                // A payment difference goes out as a transaction discount through
                // DoPrintDiscountSupplement and sets skipArticle, so the article block below does
                // not run.
                if (!String.IsNullOrEmpty(entered) && entered == "paymentdifference")
                {
                    DoPrintDiscountSupplement(node, description, totalPrice, false);
                    skipArticle = 1;
                }
                else
                {
                    // A voucher difference with an empty or "NULL" description is printed with the
                    // text VOUCHER.
                    if (!string.IsNullOrEmpty(entered) && entered == "voucherdifference" && (description == "NULL" || String.IsNullOrEmpty(description)))
                    {
                        description = "VOUCHER";
                    }

                    // rt-vat-id takes precedence over vat-code. Its text is stored in the _vatId
                    // field, which AccountDiscountByArticle later reads to find the discount
                    // department.
                    childNode = node.SelectSingleNode("rt-vat-id");
                    if (childNode != null)
                    {
                        _vatId = childNode.InnerText;
                        // For zero-VAT articles ids 5 to 9 map straight to departments 10 to 14;
                        // for example rt-vat-id 7 gives 12. Other ids go through
                        // VatConverter.vatsRTIDDep and fall back to 99 when the id is missing
                        // there.
                        if (vatPercent == decimal.Zero)
                        {
                            switch (_vatId)
                            {
                                case "5":
                                    _rt_vat_id_dep = 10;
                                    break;
                                case "6":
                                    _rt_vat_id_dep = 11;
                                    break;
                                case "7":
                                    _rt_vat_id_dep = 12;
                                    break;
                                case "8":
                                    _rt_vat_id_dep = 13;
                                    break;
                                case "9":
                                    _rt_vat_id_dep = 14;
                                    break;
                                default:
                                    _rt_vat_id_dep = toConvert ? (VatConverter.vatsRTIDDep.ContainsKey(SafeConvert.ToInt32(_vatId)) ? VatConverter.vatsRTIDDep[SafeConvert.ToInt32(_vatId)] : 99) : 99;
                                    break;
                            }
                        }
                        else
                            _rt_vat_id_dep = toConvert ? (VatConverter.vatsRTIDDep.ContainsKey(SafeConvert.ToInt32(_vatId)) ? VatConverter.vatsRTIDDep[SafeConvert.ToInt32(_vatId)] : 99) : 99;
                    }
                    else if (node.SelectSingleNode("vat-code") != null)
                    {
                        // Scans every VAT row and keeps the last one whose Code matches. If no row
                        // matches or it has no rt_vat_id field, _vatId keeps whatever value it
                        // held before.
                        DbVat vat = null;
                        foreach (DbVat vatTemp in BL.DB.Vats)
                        {
                            if (vatTemp.Code == node.SelectSingleNode("vat-code").InnerText)
                            {
                                vat = vatTemp;
                            }
                        }
                        if (vat != null)
                        {
                            NonStandardField ns = vat.GetOtherFieldByname("rt_vat_id");
                            if (ns != null)
                            {
                                _vatId = ns.Value.ToString();
                            }
                        }
                        _rt_vat_id_dep = toConvert ? (VatConverter.vatsRTIDDep.ContainsKey(SafeConvert.ToInt32(_vatId)) ? VatConverter.vatsRTIDDep[SafeConvert.ToInt32(_vatId)] : 99) : 99;
                    }

                    // A node value replaces both the VAT percent and the taxable amount, which is
                    // set to 0. If the text cannot be parsed, TryParse leaves vatPercent at zero.
                    childNode = node.SelectSingleNode("rt-vat-percent");
                    if (childNode != null)
                    {
                        String2Decimal(childNode.InnerText, out vatPercent);
                        taxableAmount = 0;
                    }

                    // The parsed amount is added to discountAmount when the article prints and is
                    // also sent as a separate discount below.
                    childNode = node.SelectSingleNode("promotion-discount");
                    if (childNode != null)
                    {
                        String2Decimal(childNode.InnerText, out discount);
                        Trace.Trc("Promotion: {0} -> {1}", childNode.InnerText, discount);
                    }
                }
            }
            #endregion
            #region Gestione corrispettivo/reso DGFE
            #region Gestione sconto a pagare buoni multiuso DGFE


            // skipRounding becomes 1 when a subsidised net price is printed, and then the discount
            // accounting below is skipped for this article.
            int skipRounding = 0;
            bool foundScontoAPagareBuoniMultiusoIntoPayments = false;
            int paymentsCounter = 0;

            #endregion
            #endregion

            // Everything below runs only when commands are not skipped and the article was not
            // already handled as a payment difference.
            if (!ShouldSkipFiscalDeviceCommands && skipArticle == 0)
            {
                #region Gestione sconto a pagare buoni multiuso DGFE
                if (!String.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && (FiscalDevice.MyInstance.TRType == TRTypeMFConverted && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= decimal.Parse("10.04", CultureInfo.InvariantCulture) || FiscalDevice.MyInstance.TRType == TRTypeInternal && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= decimal.Parse("6.04", CultureInfo.InvariantCulture)))
                {
                    List<TransPayment> transPayments = ((TransItem)BL.CurrentTransaction).GetTransactionItems<TransPayment>(true);
                    // Counts every payment, including those with no entry in rtPaymentType.
                    paymentsCounter = transPayments.Count();
                    int rtPaymentTypeId = 0;
                    foreach (TransPayment transPayment in transPayments)
                    {
                        if (FiscalDevice.rtPaymentType != null)
                        {
                            // Payments without an entry in rtPaymentType are skipped and cannot
                            // set the flag.
                            if (!FiscalDevice.rtPaymentType.ContainsKey(transPayment.Data.ID))
                                continue;
                            rtPaymentTypeId = FiscalDevice.rtPaymentType[transPayment.Data.ID];
                            // Any mapped payment with RT type 3 sets the flag; the last mapped id
                            // is the one left in rtPaymentTypeId.
                            if (rtPaymentTypeId == 3)
                                foundScontoAPagareBuoniMultiusoIntoPayments = true;
                        }
                    }

                    // The subsidy price adjustment applies only with a subsidy, a type 3 payment
                    // and more than one payment.
                    if (BL.CurrentTransaction.Subsidy != null && foundScontoAPagareBuoniMultiusoIntoPayments && paymentsCounter > 1)
                    {
                        // Only articles that are neither deleted nor excluded are counted and
                        // matched.
                        ArrayList articles = new ArrayList();
                        foreach (TransArticle article in ((TransItem)BL.CurrentTransaction).GetItems(typeof(TransArticle)))
                        {
                            if (!article.Deleted && !article.Excluded)
                                articles.Add(article);
                        }

                        int subsidizedArticlesCount = 0;
                        foreach (TransArticle article in articles)
                        {
                            // An article counts as subsidised either directly or through its owner
                            // menu.
                            if (article.Subsidized || (article.OwnerMenu != null && article.OwnerMenu.Subsidized))
                                subsidizedArticlesCount++;
                        }

                        // The node is tied to its article by comparing the article's GetHashCode,
                        // as a string, with the hash-code value; only the first matching article
                        // is handled, because of the break below.
                        string nodeHashCode = GetStringNodeValue(node, "hash-code");
                        foreach (TransArticle article in articles)
                        {
                            if (SafeConvert.ToString(article.GetHashCode()) != nodeHashCode)
                                continue;

                            bool menuSubsidized = article.OwnerMenu != null && article.OwnerMenu.Subsidized && article.OwnerMenu.SubsidizedAmount != decimal.Zero;
                            if ((article.Subsidized && article.SubsidizedAmount != decimal.Zero) || menuSubsidized)
                            {
                                // A partial subsidy prints the net price: DiscountedAmount 10.00
                                // and SubsidizedAmount 4.00 give a totalPrice of 6.00.
                                if (article.SubsidizedAmount < article.DiscountedAmount)
                                {
                                    skipRounding = 1;
                                    if (menuSubsidized && article.DiscountedAmount - article.SubsidizedAmount < article.SubsidizedAmount && paymentsCounter == 1)
                                        totalPrice = article.SubsidizedAmount;
                                    else
                                        totalPrice = article.DiscountedAmount - article.SubsidizedAmount;
                                }
                                else if (article.SubsidizedAmount == article.DiscountedAmount)
                                {
                                    // A fully subsidised article is left off the receipt when some
                                    // other article is not subsidised or when there is more than
                                    // one payment; the method returns without printing anything
                                    // for it.
                                    if (articles.Count != subsidizedArticlesCount || transPayments.Count > 1)
                                        return;
                                }

                                // For more than one unit the quantity text is rebuilt with the new
                                // unit price, totalPrice divided by quantity and rounded to two
                                // decimals.
                                if (quantity > decimal.One)
                                    quantityDescription = String.Format("{0} {1} X {2} EUR", quantity, description, Math.Round(totalPrice / quantity, 2));
                            }
                            break;
                        }
                    }
                }
                #endregion

                #region Gestione omaggi DGFE
                // Stays empty unless the firmware gate passes and the node has
                // article-causal-type; the OFFER adjustment near the end of the method depends on
                // it.
                string articleCausalType = "";
                if (!String.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && (FiscalDevice.MyInstance.TRType == TRTypeMFConverted && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= decimal.Parse("10.04", CultureInfo.InvariantCulture) || FiscalDevice.MyInstance.TRType == TRTypeInternal && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= decimal.Parse("6.04", CultureInfo.InvariantCulture)))
                {
                    childNode = node.SelectSingleNode("article-causal-type");
                    if (childNode != null)
                    {
                        articleCausalType = childNode.InnerText.ToUpper();
                        // For an OFFER article whose description contains the translated
                        // "(OFFERED)" prefix, the text up to and including the prefix is removed.
                        // The price comes from offered-amount, or from taxable-amount when that is
                        // zero.
                        if (!string.IsNullOrEmpty(articleCausalType) && articleCausalType == "OFFER")
                        {
                            string offeredPrefix = Trl.T("(OFFERED)   ");
                            int offeredPrefixPosition = description.IndexOf(offeredPrefix);
                            if (offeredPrefixPosition >= 0)
                            {
                                description = description.Substring(offeredPrefixPosition + offeredPrefix.Length);
                                totalPrice = GetDecimalNodeValue(node, "offered-amount");
                                if (totalPrice == decimal.Zero)
                                    totalPrice = GetDecimalNodeValue(node, "taxable-amount");
                                // Weighed items get a zero unit price; the others get the offered
                                // price divided by the node's quantity.
                                if (weight > decimal.Zero)
                                    unitAmount = decimal.Zero;
                                else
                                    unitAmount = totalPrice / GetDecimalNodeValue(node, "quantity");
                            }
                        }
                    }
                }
                #endregion

                // A menu header prints only its description, and under the subsidy conditions
                // above not even that; a zero-priced article also prints as text only.
                childNode = node.SelectSingleNode("menu-type");
                if (childNode != null)
                {
                    if (!(BL.CurrentTransaction.Subsidy != null && foundScontoAPagareBuoniMultiusoIntoPayments && paymentsCounter > 1))
                        PrintText(description);
                }
                else if (totalPrice == 0)
                    PrintText(description);
                else
                {

                    // The promotion discount is added to the article's own discount;
                    // DoPrintArticle picks the sale or return print from CurrentDeleteType.
                    DoPrintArticle(node, description, quantityDescription, quantity, weight, unitAmount, totalPrice, discountAmount + discount, taxableAmount, vatPercent);

                    string DiscountDescription = string.Empty;

                    // When the subsidy branch printed a net price, neither the per-article
                    // discounts nor the promotions are sent.
                    if (skipRounding == 0)
                    {
                        // Each discount child is sent to the accumulator, labelled with its
                        // promotion description when one exists and with its discount description
                        // otherwise.
                        childNode = node.SelectSingleNode("discounts");
                        if (childNode != null)
                        {

                            foreach (System.Xml.XmlNode node_discounts in childNode.SelectNodes("*"))
                            {
                                skipArticle = 1;

                                DiscountDescription = GetStringNodeValue(node_discounts, "discount-description");
                                decimal amount = GetDecimalNodeValue(node_discounts, "amount");
                                string promotion_description = GetStringNodeValue(node_discounts, "promotion-description");
                                if (!string.IsNullOrEmpty(promotion_description))
                                {
                                    AccountDiscountByArticle(amount, totalPrice, taxableAmount, vatPercent, _rt_vat_id_dep, promotion_description);
                                }
                                else
                                    AccountDiscountByArticle(amount, totalPrice, taxableAmount, vatPercent, _rt_vat_id_dep, DiscountDescription);
                            }
                        }

                        // Zero-amount promotions are skipped; the label of the last one read stays
                        // in DiscountDescription.
                        XmlNode promotionsNode = node.SelectSingleNode("promotions");
                        if (promotionsNode != null)
                        {
                            foreach (System.Xml.XmlNode node_promotions in promotionsNode.SelectNodes("*"))
                            {
                                skipArticle = 1;
                                DiscountDescription = GetStringNodeValue(node_promotions, "promotion-description");
                                decimal amount = GetDecimalNodeValue(node_promotions, "amount");
                                if (amount != 0)
                                {
                                    AccountDiscountByArticle(amount, totalPrice, taxableAmount, vatPercent, _rt_vat_id_dep, DiscountDescription);
                                }
                            }
                        }

                        // With no discount or promotion children, the scalar discounts are sent as
                        // one combined amount under the last label read (empty if none).
                        if (skipArticle == 0 && (discount != 0 || discountAmount != 0))
                        {
                            AccountDiscountByArticle((discountAmount + discount), totalPrice, taxableAmount, vatPercent, _rt_vat_id_dep, DiscountDescription);
                        }


                        // When only one kind of child list exists, the scalar amount for the
                        // missing kind is still sent. For example, a discounts list with no
                        // promotions list still sends the promotion-discount value on its own.
                        if (skipArticle == 1)
                        {
                            if (discountAmount != 0 && (node.SelectSingleNode("discounts") == null))
                            {
                                AccountDiscountByArticle(discountAmount, totalPrice, taxableAmount, vatPercent, _rt_vat_id_dep, "");
                            }
                            if (discount != 0 && (node.SelectSingleNode("promotions") == null))
                            {
                                AccountDiscountByArticle(discount, totalPrice, taxableAmount, vatPercent, _rt_vat_id_dep, "");
                            }
                        }
                    }

                    // Same firmware gate as above. For an OFFER article the offered price is sent
                    // back as a cash item adjustment with payment type 1 and justification 1, on a
                    // department worked out again from _vatId.
                    if (!String.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && (FiscalDevice.MyInstance.TRType == TRTypeMFConverted && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= decimal.Parse("10.04", CultureInfo.InvariantCulture) || FiscalDevice.MyInstance.TRType == TRTypeInternal && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= decimal.Parse("6.04", CultureInfo.InvariantCulture)))
                    {
                        #region Gestione omaggi DGFE
                        if (!string.IsNullOrEmpty(articleCausalType) && articleCausalType == "OFFER")
                        {
                            // An offered article with zero price needs no adjustment.
                            if (totalPrice == 0)
                                return;
                            FiscalDevice.TmpPayment Payment = new FiscalDevice.TmpPayment("cash", "Contanti", totalPrice);
                            String strSinglePayment = String.Format("Payment {0}: {1}", Payment.Type, Payment.Amount);
                            int paymentType = 1;
                            int justification = 1;
                            _rt_vat_id_dep = toConvert ? (VatConverter.vatsRTIDDep.ContainsKey(SafeConvert.ToInt32(_vatId)) ? VatConverter.vatsRTIDDep[SafeConvert.ToInt32(_vatId)] : 99) : 99;
                            SendPrintRecItemAdjustment(Payment, paymentType, _rt_vat_id_dep, justification, strSinglePayment);
                        }
                        #endregion
                    }
                }

            }
            else
            {
                // Reached when commands are skipped or the article was a payment difference; only
                // a trace line is written.
                Utils.Trc("Article '{0}' from deleted transaction skipped (no need to notify it to fiscal device)", description);
            }
        }

        /// <summary>
        /// Commas become dots and only a sign and a decimal point are allowed, so "12,5" reads as
        /// 12.5, while "1,234.5" becomes "1.234.5", fails, and yields 0.
        /// </summary>
        private bool String2Decimal(string text, out decimal value)
        {
            return decimal.TryParse(text.Replace(",", "."),
                            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                            CultureInfo.InvariantCulture, out value);
        }
        /// <summary>
        /// Unpacks an ArticleInfo, using its SubVatDepartment as the department hint.
        /// </summary>
        protected void AccountDiscountByArticle(ArticleInfo articleInfo)
        {
            AccountDiscountByArticle(articleInfo.Discount, articleInfo.TotalPrice, articleInfo.TaxableAmount, articleInfo.VatPercent, articleInfo.SubVatDepartment, articleInfo.DiscountDescription);
        }

        /// <summary>
        /// Sends one article-level discount or supplement to the accumulator, split into a part
        /// that carries VAT and a VAT-exempt part, both on the same department. A zero amount sends
        /// nothing.
        /// </summary>
        protected void AccountDiscountByArticle(decimal supplementDiscountAmount, decimal totalPrice, decimal? totalTaxablePrice, decimal vatPercent, int vat_dep, string description_discount)
        {
            bool toConvert = CheckVatDep();
            if (supplementDiscountAmount != 0)
            {
                #region Gestione sconto con percentuale IVA pari a 0 DGFE
                int rt_vat_id_dep;
                // The caller's department is used only for zero-VAT items with a non-zero
                // department; otherwise it is worked out from the _vatId field left by the last
                // article processed.
                if (vatPercent == decimal.Zero && vat_dep != 0)
                    rt_vat_id_dep = vat_dep;
                else
                    rt_vat_id_dep = toConvert ? (VatConverter.vatsRTIDDep.ContainsKey(SafeConvert.ToInt32(_vatId)) ? VatConverter.vatsRTIDDep[SafeConvert.ToInt32(_vatId)] : 99) : 99;
                #endregion
                decimal exemptedVat, supplementExemptedVat, supplementNonExemptedVat;
                // DoPartialVatExemption gives the exempt share of the article in exemptedVat.
                DoPartialVatExemption(totalPrice, supplementDiscountAmount, totalTaxablePrice, out supplementNonExemptedVat, out exemptedVat);
                // The exempt part is split in proportion: totalPrice 20.00, discount 2.00 and
                // exemptedVat 5.00 give 0.50, so 1.50 and then 0.50 are sent. A zero totalPrice
                // gives 0.
                supplementExemptedVat = totalPrice == decimal.Zero ? decimal.Zero : supplementDiscountAmount / totalPrice * exemptedVat;

                _myDiscountsDepartimentizer.AccountArticleSupplementOrDiscountAmount(supplementDiscountAmount - supplementExemptedVat, rt_vat_id_dep, description_discount);

                if (supplementExemptedVat != decimal.Zero)
                {
                    _myDiscountsDepartimentizer.AccountArticleSupplementOrDiscountAmount(supplementExemptedVat, rt_vat_id_dep, description_discount);
                }
            }
        }

        /// <summary>
        /// Unpacks an ArticleInfo, with the weight passed in separately.
        /// </summary>
        protected void DoPrintArticle(XmlNode node, ArticleInfo articleInfo, decimal weight)
        {
            DoPrintArticle(node, articleInfo.Description, articleInfo.QuantityDescription, articleInfo.Quantity,
                                weight, articleInfo.UnitPrice, articleInfo.TotalPrice, articleInfo.Discount,
                                articleInfo.TaxableAmount, articleInfo.VatPercent);
        }

        protected void DoPrintArticle(XmlNode node, string description, string quantityDescription, decimal quantity, decimal weight, decimal unitAmount,
                    decimal totalPrice, decimal discountAmount, decimal? taxableAmount, decimal vatPercent)
        {
            // Calls the base methods directly, so this class's PrintReturnedArticle override, and
            // its discount accounting, does not run on this path.
            if (CurrentDeleteType == null)
                base.PrintArticle(node, description, quantityDescription, quantity, weight, unitAmount, totalPrice, discountAmount, taxableAmount, vatPercent);
            else
                base.PrintReturnedArticle(node, description, quantityDescription, quantity, weight, unitAmount, totalPrice, discountAmount, taxableAmount, vatPercent);
        }

        /// <summary>
        /// Prints a returned article and then sends its discounts and promotions to the
        /// accumulator, unless commands are skipped.
        /// </summary>
        protected override void PrintReturnedArticle(XmlNode node, string description, string quantityDescription, decimal quantity, decimal weight, decimal unitAmount,
                    decimal absoluteTotalPrice, decimal discountAmount, decimal? absoluteTaxableAmount, decimal vatPercent)
        {
            if (!ShouldSkipFiscalDeviceCommands)
            {
				
				#region Gestione omaggi DGFE  
				// On zero-VAT returns, when either shared flag is set, the VAT percent is read
				// from rt-vat-percent if the node has it.
				if(vatPercent==decimal.Zero && (FiscalDevice.foundScontoAPagareBuoniMultiuso || FiscalDevice.foundNonRiscosso))
				{
					XmlNode vatPercentNode = node.SelectSingleNode("rt-vat-percent");
					if (vatPercentNode != null)
					{
						String2Decimal(vatPercentNode.InnerText, out vatPercent);
					}    
				} 
				#endregion
                // Cleared before printing, so the discount departments below are worked out from
                // an empty id rather than from one left by an earlier article.
                _vatId = string.Empty;
                base.PrintReturnedArticle(node, description, quantityDescription, quantity, weight, unitAmount, absoluteTotalPrice, discountAmount, absoluteTaxableAmount, vatPercent);

                int skipArticle = 0;
                string discountDescription = string.Empty;

                    // Fixed at 0, so AccountDiscountByArticle always takes the department from
                    // _vatId here.
                    int rt_vat_id_dep=0;


                // add a reduction
                XmlNode discountsNode = node.SelectSingleNode("discounts");
                if (discountsNode != null)
                {
                    // With a promotion description the amount is passed unchanged. Otherwise it is
                    // negated and the taxable amount multiplied by zero, which gives 0, or null
                    // when the taxable amount was null.
                    foreach (System.Xml.XmlNode node_discounts in discountsNode.SelectNodes("*"))
                    {
                        skipArticle = 1;
                        discountDescription = GetStringNodeValue(node_discounts, "discount-description");
                        decimal amount = GetDecimalNodeValue(node_discounts, "amount");
                        string promotion_description = GetStringNodeValue(node_discounts, "promotion-description");
                        if (!string.IsNullOrEmpty(promotion_description))
                        {
                            AccountDiscountByArticle(amount, absoluteTotalPrice, absoluteTaxableAmount, vatPercent, rt_vat_id_dep, promotion_description);
                        }
                        else
                            AccountDiscountByArticle((decimal.MinusOne) * (amount), absoluteTotalPrice, (decimal.Zero) * (absoluteTaxableAmount), vatPercent, rt_vat_id_dep, discountDescription);
                    }
                }

                // Promotions are passed with their own sign; zero amounts are skipped.
                XmlNode promotionsNode = node.SelectSingleNode("promotions");
                if (promotionsNode != null)
                {
                    foreach (System.Xml.XmlNode node_promotions in promotionsNode.SelectNodes("*"))
                    {
                        skipArticle = 1;
                        discountDescription = GetStringNodeValue(node_promotions, "promotion-description");
                        decimal amount = GetDecimalNodeValue(node_promotions, "amount");
                        if (amount != 0)
                        {
                            AccountDiscountByArticle((amount), absoluteTotalPrice, absoluteTaxableAmount, vatPercent, rt_vat_id_dep, discountDescription);
                        }
                    }
                }
                // The scalar discount is sent only when no discount or promotion children were
                // found.
                if (skipArticle == 0 && (discountAmount != 0))
                {
                    AccountDiscountByArticle((discountAmount), absoluteTotalPrice, absoluteTaxableAmount, vatPercent, rt_vat_id_dep, discountDescription);
                }

                // Unlike the sale path, no promotion-discount value is read here, so only
                // discountAmount can be added when there is no discounts list.
                if (skipArticle == 1)
                {
                    if (discountAmount != 0 && (node.SelectSingleNode("discounts") == null))
                    {
                        AccountDiscountByArticle((discountAmount), absoluteTotalPrice, absoluteTaxableAmount, vatPercent, rt_vat_id_dep, "");
                    }
                }


            }
            else
            {
                Utils.Trc("Deleted article '{0}' from deleted transaction skipped (no need to notify it to fiscal device)", quantityDescription);
            }
        }

        #region Gestione reso del pagamento Cash
        /// <summary>
        /// Both hooks go through DoPrintDiscountSupplement, which can swap the direction for delete
        /// operations.
        /// </summary>
        protected override void PrintDiscount(XmlNode node, string description, decimal totalPrice)
        {
            DoPrintDiscountSupplement(node, description, totalPrice, false);
        }

        protected override void PrintSupplement(XmlNode node, string description, decimal totalPrice)
        {
            DoPrintDiscountSupplement(node, description, totalPrice, true);
        }

        #endregion
        /// <summary>
        /// Inside a delete operation a discount is handled as a supplement and a supplement as a
        /// discount, because the receipt reverses the original.
        /// </summary>
        protected void DoPrintDiscountSupplement(XmlNode node, string description, decimal totalPrice, bool isSupplement)
        {
            if (CurrentDeleteType != null)
                isSupplement = !isSupplement;

            if (!ShouldSkipFiscalDeviceCommands)
            {
                XmlNode totalPriceNode;
                // service-amount is read under total-price and is used only by the default
                // rounding branch below.
                totalPriceNode = node.SelectSingleNode("total-price");
                string strEntered = GetStringNodeValue(node, "entered");
                string strServiceAmount = string.Empty;
                if (totalPriceNode != null)
                {
                    strServiceAmount = GetStringNodeValue(totalPriceNode, "service-amount");
                }


                // Discount types not applied to the whole transaction go straight to the base
                // printing; transaction-level ones are handled below.
                var quavorixDiscountType = MapQUAVORIXDiscountType(GetQUAVORIXDiscountType(node), isSupplement);
                if (!quavorixDiscountType.IsTransactionApplied())
                {
                    if (isSupplement)
                        base.PrintSupplement(node, description, totalPrice);
                    else
                        base.PrintDiscount(node, description, totalPrice);
                }
                else
                {
                    // Payment differences and subsidies follow the configured pay-rounding method;
                    // other transaction-level amounts go to the accumulator.
                    if (!string.IsNullOrEmpty(strEntered) && (strEntered == "paymentdifference" || strEntered == "subsidy"))
                    {
                        #region Gestione Subsidy e Sconto a pagaere DGFE
                        if (BL.DB.SystemParameters.PayRoundingMethod == DbSystemParameters.RoundingMethod.CashierDiscount)
                        {
                            base.PrintSupplement(node, description, totalPrice);
                        }
                        else if (BL.DB.SystemParameters.PayRoundingMethod == DbSystemParameters.RoundingMethod.AccountantReduction)
                        {
                            base.PrintDiscount(node, description, totalPrice);
                        }
                        else if (BL.DB.SystemParameters.PayRoundingMethod == DbSystemParameters.RoundingMethod.AccountantSubsidy)
                        {
                            // A positive total-price prints as a supplement unless the bill is a
                            // DeleteTransaction or a negative-article one. Otherwise it prints as
                            // a discount: with the node amount when MyInstance has no IPAddress,
                            // with the totalPrice parameter when it has one.
                            decimal supplementAmount = GetDecimalNodeValue(node, "total-price");
                            if (supplementAmount > 0 && !(CurrentDeleteType == DeleteTypes.DeleteTransaction || FlagArticleNegative))
                                base.PrintSupplement(node, description, supplementAmount);
                            else if (String.IsNullOrEmpty(FiscalDevice.MyInstance.IPAddress))
                                base.PrintDiscount(node, description, supplementAmount);
                            else
                                base.PrintDiscount(node, description, totalPrice);
                        }
                        else
                        {
                            // For any other rounding method a supplement is printed only when
                            // service-amount is present; otherwise nothing is sent.
                            if (!string.IsNullOrEmpty(strServiceAmount))
                            {
                                base.PrintSupplement(node, description, totalPrice);
                            }
                        }
                        #endregion
                    }
                    else
                    {
                        // The signed amount goes on the department of the last article: a discount
                        // of 3.00 becomes -3.00, a supplement stays +3.00.
                        _myDiscountsDepartimentizer.AccountSupplementOrDiscount((decimal)(isSupplement ? 1 : -1) * totalPrice, _lastArticleDepartment, quavorixDiscountType);
                    }
                }
            }
            else
            {
                Utils.Trc((isSupplement ? "Supplement" : "Discount") + " '" + description + "' from deleted transaction skipped (no need to notify it to fiscal device)");
            }
        }

        /// <summary>
        /// This and the following print overrides share one pattern: forward to the base only when
        /// ShouldSkipFiscalDeviceCommands is false, otherwise write a trace line.
        /// </summary>
        protected override void PrintText(string text)
        {
            if (!ShouldSkipFiscalDeviceCommands)
            {
                base.PrintText(text);
            }
            else
            {
                Utils.Trc("Text '{0}' from deleted transaction skipped (no need to notify it to fiscal device)", text);
            }
        }

        protected override void PrintText(string text, FontAttributes attributes)
        {
            if (!ShouldSkipFiscalDeviceCommands)
            {
                base.PrintText(text, attributes);
            }
            else
            {
                Utils.Trc("Text '{0}' from deleted transaction skipped (no need to notify it to fiscal device)", text);
            }
        }

        /// <summary>
        /// Barcodes follow the same skip rule as text.
        /// </summary>
        protected override void PrintFiscalBarcode(NameValueCollection attributes, string barcode)
        {
            if (!ShouldSkipFiscalDeviceCommands)
            {
                base.PrintFiscalBarcode(attributes, barcode);
            }
            else
            {
                Utils.Trc("Fiscal barcode '{0}' from deleted transaction skipped (no need to notify it to fiscal device)", barcode);
            }
        }

        /// <summary>
        /// VAT codes follow the same skip rule.
        /// </summary>
        protected override void PrintVATCode(string vatCode)
        {
            if (!ShouldSkipFiscalDeviceCommands)
            {
                base.PrintVATCode(vatCode);

            }
            else
            {
                Utils.Trc("VAT code '{0}' from deleted transaction skipped (no need to notify it to fiscal device)", vatCode);
            }
        }

        /// <summary>
        /// Taxes follow the same skip rule; the trace line prints the tax description.
        /// </summary>
        protected override void PrintTax(XmlNode node, string description, bool isArticleTax, decimal taxPercent, decimal taxableAmt, decimal taxAmt, decimal manualTaxAmt, decimal manualTaxQty, decimal taxAmtDiff)
        {
            if (!ShouldSkipFiscalDeviceCommands)
            {
                base.PrintTax(node, description, isArticleTax, taxPercent, taxableAmt, taxAmt, manualTaxAmt, manualTaxQty, taxAmtDiff);
            }
            else
            {
                Utils.Trc("VAT code '{0}' from deleted transaction skipped (no need to notify it to fiscal device)", description);
            }
        }

        /// <summary>
        /// The accumulated discounts are flushed before the base closes the receipt.
        /// CurrentDeleteType is cleared even when the close was skipped, so the next bill starts as
        /// an ordinary sale.
        /// </summary>
        protected override int CloseFiscalBill()
        {
            int closingReceiptNumber = 0;
            if (!ShouldSkipFiscalDeviceCommands)
            {
                _myDiscountsDepartimentizer.BeforeCloseFiscalBill();
                closingReceiptNumber = base.CloseFiscalBill();
            }
            else
            {
                Utils.Trc("Close fiscal receipt from deleted transaction skipped (no need to notify it to fiscal device)");
            }

            CurrentDeleteType = null;
            // The flag is only ever set here, never cleared; a skipped or failed close leaves the
            // number at 0 and the flag untouched.
            if (closingReceiptNumber > 0)
                FiscalDevice.flagDocFiscalOK = true;
            return closingReceiptNumber;
        }

        /// <summary>
        /// Function codes 23 and 45 are rejected with a message. Code 2001 with parameter 1 is
        /// rejected too, but ErrorMessageNotManaged is then left untouched. Every other code is
        /// supported.
        /// </summary>
        public override bool ManagesFunction(QUAVORIXFunctionsFiscalManagement functionManagement)
        {
            Utils.Assert(functionManagement != null, "Mandatory parameter missing");
            functionManagement.IsSupported =
                functionManagement.FunctionCode != 23 && //QUAVORIX non permette di fare uno void di una transazione se è tale azione non è permessa
                functionManagement.FunctionCode != 45; //QUAVORIX non permette di fare uno scontrino CAS se è tale azione non è permessa
            if (!functionManagement.IsSupported)
            {
                functionManagement.ErrorMessageNotManaged = Trl.T("Fiscal device cannot handle negative articles,\r\nplease use functions from the reversal family to return articles");
            }
            else
            {
                functionManagement.IsSupported = functionManagement.FunctionCode != 2001 || functionManagement.FunctionParameter != 1; //non gestisce quando devo applicare sconto a pagare
            }

            return functionManagement.IsSupported;
        }

        /// <summary>
        /// Only Suspend and EmergencyExit are rejected; PrintFiscally and
        /// AutoGenerateFiscalReturnId simply mirror the support result.
        /// </summary>
        public override bool ManagesDeleteMode(DeleteOperationsFiscalManagement deleteOperationManagement)
        {
            Utils.Assert(deleteOperationManagement != null, "Mandatory parameter missing");
            deleteOperationManagement.IsSupported =
                deleteOperationManagement.DeleteType != DeleteOperationsFiscalManagement.DeleteTypes.Suspend && //QUAVORIX non permette di fare uno void di una transazione se è tale azione non è permessa
                deleteOperationManagement.DeleteType != DeleteOperationsFiscalManagement.DeleteTypes.EmergencyExit; //QUAVORIX non permette di fare uno scontrino CAS se è tale azione non è permessa
            deleteOperationManagement.PrintFiscally = deleteOperationManagement.IsSupported;
            deleteOperationManagement.AutoGenerateFiscalReturnId = deleteOperationManagement.IsSupported;
            if (!deleteOperationManagement.IsSupported)
            {
                deleteOperationManagement.ErrorMessageNotManaged = Trl.T("This operation is not supported by fiscal device");
            }

            return deleteOperationManagement.IsSupported;
        }

        /// <summary>
        /// These four types are standard; every other type sorts ahead of them in
        /// PaymentSortLegacy.
        /// </summary>
        private bool IsStandardPayment(string paymentType)
        {
            switch (paymentType)
            {
                case "cash":
                case "creditcard":
                case "cheque":
                case "currency":
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Non-standard payments come before standard ones. Within a group, non-negative amounts
        /// come first in ascending order and negative ones after them in descending order: 5, -2,
        /// 3, -7 sort to 3, 5, -2, -7.
        /// </summary>
        private int PaymentSortLegacy(System.Xml.XmlNode n1, System.Xml.XmlNode n2)
        {
            if (!IsStandardPayment(n1.Attributes[attrNameType].Value) && IsStandardPayment(n2.Attributes[attrNameType].Value))
            {
                return -1;
            }
            else if (IsStandardPayment(n1.Attributes[attrNameType].Value) && !IsStandardPayment(n2.Attributes[attrNameType].Value))
            {
                return 1;
            }

            decimal amount1 = GetDecimalNodeValue(n1, "amount");
            decimal amount2 = GetDecimalNodeValue(n2, "amount");

            if (amount1 < decimal.Zero)
            {
                if (amount2 >= decimal.Zero)
                {
                    return 1;
                }
                else
                {
                    return -1 * amount1.CompareTo(amount2);
                }
            }
            else
            {
                if (amount2 >= decimal.Zero)
                {
                    return amount1.CompareTo(amount2);
                }
                else
                    return -1;
            }
        }

        /// <summary>
        /// With more than one payment node it rebuilds the fiscal-bill payments: pairs that cancel
        /// are dropped, customer-card payments may be dropped, the rest are sorted, and cash may be
        /// pruned against currency. Then it prints through the base and sets the closing number
        /// from the grand total.
        /// </summary>
        public override FiscalDocumentId PrintFiscal(string data, string voidCode)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(data);
            XmlNode fiscalBillNode = xmlDoc.SelectSingleNode(@"/transaction/fiscal-bill");
            if (fiscalBillNode != null)
            {
                List<XmlNode> reorderedPayments = new List<XmlNode>();
                XmlNodeList paymentNodes = fiscalBillNode.SelectNodes("payment");
                if (paymentNodes.Count > 1)
                {
                    // generateCashAsDiscount follows the sign of the last currency payment;
                    // isCustomerCardEdgePresent is true when the last customercard payment has a
                    // zero amount.
                    int currencyPaymentCount = 0, cashPaymentCount = 0;
                    bool generateCashAsDiscount = false;
                    bool isCustomerCardEdgePresent = false;
                    foreach (XmlNode paymentNode in paymentNodes)
                    {
                        string paymentType = paymentNode.Attributes[attrNameType].Value;
                        if (paymentType == "currency")
                        {
                            ++currencyPaymentCount;
                            generateCashAsDiscount = GetDecimalNodeValue(paymentNode, "amount") >= decimal.Zero;
                        }
                        else if (paymentType == "cash")
                        {
                            ++cashPaymentCount;
                        }
                        else if (paymentType == "customercard")
                        {
                            isCustomerCardEdgePresent = GetDecimalNodeValue(paymentNode, "amount") == decimal.Zero;
                        }
                    }

                    // New nodes go in after the node before the first payment. If that payment was
                    // the first child the anchor is null, and InsertAfter with a null reference
                    // inserts at the start.
                    XmlNode lastNode = paymentNodes[0].PreviousSibling;

                    foreach (XmlNode paymentNode in paymentNodes)
                    {
                        // Each payment is detached first and is put back only if it ends up in
                        // reorderedPayments.
                        fiscalBillNode.RemoveChild(paymentNode);

                        // Gestione riordino pagamenti transazioni miste con pagamenti e resi in diversi dipartimenti
                        //  -in caso di reso il pagamento in contanti NON deve essere eliminato nè spostato tra i pagamenti positivi

                        bool foundPayment = false;
                        XmlNode cmpNode = null;
                        foreach (XmlNode node in reorderedPayments)
                        {
                            string earlierType = node.Attributes[attrNameType].Value;         //Tipo Pagamento reorderedPayments
                            string currentType = paymentNode.Attributes[attrNameType].Value; //Tipo Pagamento paymentNode
                            // Two payments of the same type whose amounts sum to zero cancel each
                            // other. The earlier one is dropped from reorderedPayments and the current one is
                            // never added, so neither reaches the device. For example, cash 10.00
                            // followed by cash -10.00 leaves no cash line.
                            decimal amountSum = GetDecimalNodeValue(node, "amount") + GetDecimalNodeValue(paymentNode, "amount");
                            // When several earlier payments match, cmpNode ends up as the last
                            // matching one in reorderedPayments, so only that one is removed.
                            if (earlierType == currentType && amountSum == 0) //se i DUE pagamenti di tipo hanno importo eguale e contrario
                            {
                                foundPayment = true;
                                cmpNode = node;
                            }
                        }
                        // When a zero-amount customercard payment was seen, every customercard
                        // payment is left out, not only the zero one.
                        if (!foundPayment) //se non ho trovato un riscontro provvedo ad aggiungere il pagamento
                        {
                            if (!isCustomerCardEdgePresent || !(paymentNode.Attributes[attrNameType].Value == "customercard"))
                                reorderedPayments.Add(paymentNode);
                        }
                        else
                        {
                            if (cmpNode != null)
                            {
                                reorderedPayments.Remove(cmpNode);
                                cmpNode = null;
                            }
                        }
                    }

                    // Sorted by PaymentSortLegacy before being put back, so the device gets
                    // non-standard payments first and negative amounts last.
                    reorderedPayments.Sort(PaymentSortLegacy);

                    foreach (XmlNode node in reorderedPayments)
                    {
                        // Each insert moves the anchor, so the list keeps its sorted order.
                        lastNode = fiscalBillNode.InsertAfter(node, lastNode);
                    }

                    // With both currency and cash present, a non-negative last currency payment
                    // removes the negative cash lines, and otherwise the non-negative ones are
                    // removed.
                    if (currencyPaymentCount > 0 && paymentNodes.Count > 1 && cashPaymentCount > 0)
                    {
                        paymentNodes = fiscalBillNode.SelectNodes("payment");
                        lastNode = paymentNodes[0].PreviousSibling;

                        foreach (XmlNode paymentNode in paymentNodes)
                        {
                            string paymentType = paymentNode.Attributes[attrNameType].Value;
                            decimal amount = decimal.Zero;

                            if (paymentType == "cash")
                            {
                                amount = GetDecimalNodeValue(paymentNode, "amount");

                                if (generateCashAsDiscount && amount < decimal.Zero)
                                    fiscalBillNode.RemoveChild(paymentNode);
                                else if (!generateCashAsDiscount && amount >= decimal.Zero)
                                    fiscalBillNode.RemoveChild(paymentNode);
                            }
                        }
                    }
                    // The XML text is replaced only when there was more than one payment;
                    // otherwise the base gets the data unchanged.
                    data = xmlDoc.InnerXml;
                }
            }
            FiscalDocumentId fiscalDocumentId = base.PrintFiscal(data, voidCode);
            int closingReceiptNumber;
            decimal grandTotal;
            // When the grand total can be read, the closing number is the device's last closing
            // plus one.
            if (GetGrandTotal(out closingReceiptNumber, out grandTotal))
            {
                fiscalDocumentId.FiscalClosingNumber = closingReceiptNumber + 1;
            }

            return fiscalDocumentId;
        }
        /// <summary>
        /// Payments follow the same skip rule as the other print hooks.
        /// </summary>
        protected override void PrintPayment(XmlNode node, string type, string description, decimal amount)
        {
            if (!ShouldSkipFiscalDeviceCommands)
            {
                DoPrintPayment(node, type, description, amount);
            }
            else
            {
                Utils.Trc("Payment '{0}' from deleted transaction skipped (no need to notify it to fiscal device)", description);
            }
        }

        /// <summary>
        /// Turns negative payments into positive ones for reversals and negative-article bills,
        /// reads the RT payment type on recent firmware, and adds the payment to the payments list.
        /// </summary>
        protected void DoPrintPayment(XmlNode node, string type, string description, decimal amount)
        {
            Utils.Trc("{0}: PrintPayment", InternalName);
            #region Gestione resi con pagamenti negativi e pagamenti negatici di tipo cash
            // Because of precedence this reads (negative and DeleteTransaction, EmergencyExit or
            // Shutdown) or (negative and FlagArticleNegative): -20.00 becomes 20.00.
            if (amount < decimal.Zero && CurrentDeleteType != null && ((CurrentDeleteType == DeleteTypes.DeleteTransaction) || (CurrentDeleteType == DeleteTypes.EmergencyExit) || (CurrentDeleteType == DeleteTypes.Shutdown)) || (amount < decimal.Zero && FlagArticleNegative))
                amount *= -1; // a negative value with type == receipt used to have a "refund" in QUAVORIX -> in case of reverse use the absolute value
            #endregion
            // A zero or negative amount is dropped only when commands are being skipped; otherwise
            // it is added as is.
            if (!(amount <= decimal.Zero && ShouldSkipFiscalDeviceCommands))
            {
                int _rt_payment_type = 0;
                // Same firmware gate as in PrintArticle; on older firmware the RT payment type
                // stays 0.
                if (!String.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && (FiscalDevice.MyInstance.TRType == TRTypeMFConverted && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= decimal.Parse("10.04", CultureInfo.InvariantCulture) || FiscalDevice.MyInstance.TRType == TRTypeInternal && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= decimal.Parse("6.04", CultureInfo.InvariantCulture)))
                {
                    #region Gestione pagamenti con credenziali.DGFE

                    
                    string paymentCode = string.Empty;
                    if(node.SelectSingleNode("code") !=null)
                        paymentCode = node.SelectSingleNode("code").InnerText;
                    // rt-payment-type is read only when the node has a non-empty code child.
                    if (!string.IsNullOrEmpty(paymentCode))
                    {
                      
                            XmlNode paymentTypeNode=node.SelectSingleNode("rt-payment-type"); //[G7] Payment Type
                            if (paymentTypeNode != null)
                            {
                                _rt_payment_type = SafeConvert.ToInt32(paymentTypeNode.InnerText);
                            }
                        
                    }
                    #endregion

                
                }
                // Nothing is sent here: the payment is added to the payments list for later
                // processing, carrying its RT type or 0.
                payments.Add(new FiscalDevice.TmpPayment(type, description, amount,_rt_payment_type));
                
            }
        }
		
		public static string[] array_split = null;
		public static int cont_dim_array_split = 0;

		#endregion
    }
}
