/*
 * Sends commands to a fiscal printer over HTTP as XML wrapped in a SOAP envelope, and interprets
 * the XML answers it returns. SendFrameNoCheck turns a raw frame (a four-character command code
 * plus data) into a directIO element, and SOAPSendCommand sends whole print documents with
 * retries; both post through SOAPSendCommandNoCheck to the CGI endpoint at the address kept in a
 * static field. CheckErrorsInAnswer reads the answer's success flag, error code and five-digit
 * status (split by ParsePrinterStatus), shows operator messages and decides whether another
 * attempt is allowed. For fiscal receipts, the last receipt number is read before and after a
 * failed send, so a receipt that printed despite a lost answer is not sent again.
 */
using System;
using System.Net;
using FiscalPrinterEpsonFP90III;
using System.IO;
using System.Xml;
using QUAVORIX.Translation;

namespace FiscalPrinterEpsonFP90III
{
    /// <summary>
    /// Network connection to the printer; the address must be set by the constructor before any
    /// send, because every request URL is built from it.
    /// </summary>
    public class NetBaseDeviceConnection : BaseDeviceConnection
    {
        #region Errore FP-Mate

        /// <summary>
        /// Error codes matched against the upper-cased code attribute of a failed answer in
        /// CheckErrorsInAnswer; each one selects its own message and retry decision.
        /// </summary>
        public const string ErrFPMateNoData = "NO_DATA";
        public const string ErrFPMateNoRAM = "NO_RAM";
        public const string ErrFPMateNoAnswer = "FP_NO_ANSWER";
        public const string ErrFPMateConfigurationFile = "CONFIGURATION_FILE_ERROR";
        public const string ErrFPMateParser = "PARSER_ERROR";
        public const string ErrFPMateLAN = "LAN_ERROR";
        public const string ErrFPMateLANTimeout = "LAN_TIMEOUT";
        public const string ErrFPMateEPTRRecEmpty = "EPTR_REC_EMPTY";
        
        /// <summary>
        /// Members count up by one from NotAvailable = 0, so EPTRRecEmpty has the value 8.
        /// </summary>
        public enum FPMateErrors : int
		{
            NotAvailable = 0,
            NoData,
			NoRam,
			NoAnswer,
			ConfigurationFileError,
			ParserError,
			LANError,
			LANTimeout,
			EPTRRecEmpty
		}

        #endregion
        
        #region Stato Stampante FP-90III
        /*Digit 1: Printer Status */
        protected enum StatusPrinter : int
		{
			/// <summary>
			/// Each value is the digit the printer reports in the first character of its status
			/// string. A digit with no member, such as 1 or 4, still parses in ParsePrinterStatus
			/// because Enum.TryParse accepts any numeric string, and it then matches no case in
			/// CheckErrorsInAnswer.
			/// </summary>
			[Trl_T("Stampante OK ")]
            Ok = 0,
			[Trl_T("Carta scontrino o modulo SLIP in esaurimento")]
			PaperLow = 2,
			[Trl_T("Stampante offline (fine carta o coperchio aperto)")]
			PrinterOffline = 3,
			[Trl_T("Coperchio aperto")]
			OpenLid = 5,
			[Trl_T("Manca modulo")]
			MissingModule = 6,
			[Trl_T("Timeout d’inserimento modulo ")]
			TimeoutModuleInsert = 7,
			[Trl_T("Timeout di rimozione modulo")]
			TimeoutModuleRemoval = 8,
			[Trl_T("Rimuovere modulo")]
			ModuleRemove = 9,
		}

        /* Digit 2: DGFE Status */
        protected enum StatusDGFE : int
        {
            /// <summary>
            /// Parsed from the second character of the status string.
            /// </summary>
            [Trl_T("DGFE OK")]
            Ok = 0,
            [Trl_T("Prossimo ad esaurimento")]
            LowSpace = 1,
            [Trl_T("Da formattare")]
            ToFormat = 2,
            [Trl_T("Precedente")]
            Previous = 3,
            [Trl_T("Di altro misuratore")]
            Other = 4,
            [Trl_T("Esaurito")]
            Spent = 5
        }

        /* Digit 3: CASH DRAWER STATUS */
        protected enum StatusDrawer : int
        {
            /// <summary>
            /// Parsed from the third character of the status string; 0 means open and 1 means
            /// closed.
            /// </summary>
            [Trl_T("Aperto")]
            Open = 0,
            [Trl_T("Chiuso")]
            Closed = 1
        }

        /* Digit 4: Document Status */
        protected enum StatusDocument : int
        {
            /// <summary>
            /// Parsed from the fourth character of the status string; CheckErrorsInAnswer uses the
            /// open-document values to decide whether a NO_RAM or FP_NO_ANSWER failure may be
            /// retried.
            /// </summary>
            [Trl_T("Scontrino fiscale, nota di credito o fattura diretta aperto ")]
            OpenFiscalDocument = 0,
            [Trl_T("Fiscale / non-fiscale chiuso ")]
            ClosedDocument = 1,
            [Trl_T("Scontrino non-fiscale aperto")]
            OpenNonFiscalDocument = 2,
            [Trl_T("Pagamento in corso")]
            PayingOpenFiscalDocument = 3,
            [Trl_T("Errore ultimo comando ESC/POS")]
            ErrorLastCommand = 4,
            [Trl_T("Scontrino fiscale, nota di credito o fattura diretta in negativo")]
            NegativeFiscalDocument = 5,
            [Trl_T("Errore ultimo comando ESC/POS")]
            OpenNonFiscalDocumentErrorLastCommand = 6,
            [Trl_T("Attesa chiusura scontrino fiscale, nota di credito o fattura diretta modalità JavaPOS-UPOS")]
            WaitingForCloseFiscalDocument = 7,
            [Trl_T("Documento fiscale(fattura libera o diretta) aperto")]
            OpenFiscalInvoice = 8,
            [Trl_T("Nota di Credito aperta da PC")]
            OpenCreditNote = 9,
            [Trl_T("Titolo aperto")]
            OpenTitle = 10,
            [Trl_T("Titolo chiuso")]
            ClosedTitle = 11
        }
        
        /* Digit 5: Operative Mode */
        protected enum StatusOperative: int
        {
            /// <summary>
            /// Parsed from the fifth character of the status string.
            /// </summary>
            [Trl_T("Stato Registrazione")]
            Registration = 0,
            [Trl_T("Stato X")]
            X = 1,
            [Trl_T("Stato Z")]
            Z = 2,
            [Trl_T("Stato S")]
            S = 3,
            [Trl_T("Biglietteria")]
            Tickets = 4,
            [Trl_T("Nota di Credito aperta da tastiera")]
            OpenCreditNote = 5
        }

        #endregion Stato Stampante FP-90III

        /// <summary>
        /// Created empty by the constructor, so it is not null once an instance exists.
        /// </summary>
        internal XmlDocument ePOSPrintDocument;

        /// <summary>
        /// Static, so each new instance overwrites the address that every instance and the static
        /// IPAddress property then use.
        /// </summary>
        private static string IPAddr;

        #region Costruttore

		public NetBaseDeviceConnection(QUAVORIX.FrontEnd.Devices.DevManager owner, string name, string IPAddress)
            : base(owner, name)
		{
            // Sets the shared address; IsOpen becomes true as soon as a non-empty address is
            // given.
            IPAddr = IPAddress;
            ePOSPrintDocument = new XmlDocument();
		}
        #endregion Costruttore

        #region Metodi

        /// <summary>
        /// Reports only whether an address is known; it does not contact the printer.
        /// </summary>
        public override bool IsOpen
        {
            get
            {
                return !string.IsNullOrEmpty(IPAddr);
            }
        }
        
        /// <summary>
        /// Sends one frame and rewrites answ. On success answ is the response command text followed
        /// by the response data, on a printer failure it is "ERROR" plus the status attribute, and
        /// it stays null when nothing comes back. Example: frame "1070" + "01" is sent as command
        /// "1070" with data "01".
        /// </summary>
        public override void SendFrameNoCheck(string frame, out string answ, int timeout, string comment)
        {
            answ = null;
            // Frames shorter than four characters are only logged and answ stays null.
            if (frame.Length >= 4)
            {
                string fmDeviceCommand = frame.Substring(0, 4);//lunghezza comando è di 4 cifre
                string fmDeviceData = frame.Substring(4);

                if (!string.IsNullOrEmpty(fmDeviceData))
                {
                    // The ampersand is replaced first so the entities added by the later
                    // replacements are not escaped twice; "a<b&c" becomes "a&lt;b&amp;c".
                    fmDeviceData = fmDeviceData.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("'", "&apos;").Replace("<", "&lt;").Replace(">", "&gt;");
                }

                // The comment travels in the request too, escaped the same way; a null or empty
                // comment becomes an empty attribute.
                string command = string.Format("<printerCommand><directIO command=\"{0}\" data=\"{1}\" comment=\"{2}\"/></printerCommand>", fmDeviceCommand, fmDeviceData,
                                                               string.IsNullOrEmpty(comment) ? "" : comment.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("'", "&apos;").Replace("<", "&lt;").Replace(">", "&gt;"));

                if (SOAPSendCommandNoCheck(command, out answ, timeout))
                {
                    if (!string.IsNullOrEmpty(answ))
                    {

                        try
                        {
                            XmlDocument XML_Answer = new XmlDocument();
                            XML_Answer.LoadXml(answ);

                            // The response element is found under a Body child matched by its
                            // literal prefixed name, so the lookup depends on the answer using the
                            // soapenv prefix.
                            XmlNode XML_Answer_ResponseNode = XML_Answer.DocumentElement.SelectSingleNode("*[name() = 'soapenv:Body']/response");

                            // Convert.ToBoolean accepts only "true" or "false" in any case; other
                            // text throws and is handled by the catch below.
                            if (Convert.ToBoolean(XML_Answer_ResponseNode.SelectSingleNode("@success").InnerText))
                            {
                                XmlNode commandNode = XML_Answer_ResponseNode.SelectSingleNode("addInfo/responseCommand");
                                XmlNode dataNode = XML_Answer_ResponseNode.SelectSingleNode("addInfo/responseData");
                                // A missing command or data node adds nothing, so a successful
                                // answer can come out as an empty string.
                                answ = string.Format("{0}{1}", commandNode != null ? commandNode.InnerText : "", dataNode != null ? dataNode.InnerText : "");
                            }
                            else
                            {
                                // The error code is only logged; callers see just the ERROR prefix
                                // and the status number.
                                answ = string.Format("ERROR{0}", XML_Answer_ResponseNode.SelectSingleNode("@status").InnerText);
                                FiscalDevice.MyInstance.Utils.Log("{0}->Error: {1}", Name, XML_Answer_ResponseNode.SelectSingleNode("@code").InnerText);
                            }
                        }
                        catch (Exception ex)
                        {
                            // When parsing fails (bad XML, a missing node or attribute), answ
                            // keeps the raw response text received from the printer.
                            FiscalDevice.MyInstance.Utils.LogException(ex, string.Format("{0}->Exception", Name));
                        }
                    }
                }
                else
                {
                    // Reached when the HTTP exchange failed or returned an empty body.
                    FiscalDevice.MyInstance.Utils.Log("{0}->No answer (ACK/NAK)", Name);
                    // The operator is alerted only for frames sent with a comment that is not one
                    // of the listed background status, lock, unlock or date-time comments; those
                    // failures are only logged.
                    if (!string.IsNullOrEmpty(comment) && comment != "RT FirmwareUpdate ask printer status" && comment != "QUAVORIX checking lock status of shared net printer for fiscal reset" && comment != "QUAVORIX unlocking of shared net printer")
                    {
                        if (comment != "FP-90III: SetDateTime")
                        {
                            Owner.MsgError(Trl.T("Il registratore fiscale non risponde"));
                        }
                    }
                }
            }
            else
            {
                FiscalDevice.MyInstance.Utils.Log("Invalid frame: {0}", frame);
            }
        }

        /// <summary>
        /// Splits the first five characters of the status text into one enum per digit and returns
        /// true only if all five parse. Example: "20110" gives PaperLow, DGFE Ok, drawer Closed,
        /// ClosedDocument and Registration.
        /// </summary>
        protected bool ParsePrinterStatus(XmlNode XMLPrinterStatusNode, out StatusPrinter statusPrinter, out StatusDGFE statusDGFE, out StatusDrawer statusDrawer, out StatusDocument statusDocument, out StatusOperative statusOperative)
        {
            bool ret = false;
            // The out values must be set on every path; these are what callers get when the status
            // node is missing or empty.
            statusPrinter = StatusPrinter.Ok;
            statusDGFE = StatusDGFE.Ok;
            statusDrawer = StatusDrawer.Closed;
            statusDocument = StatusDocument.ClosedDocument;
            statusOperative = StatusOperative.Registration;

            // A null node or empty text skips parsing and returns false with the defaults above.
            if (XMLPrinterStatusNode != null && !string.IsNullOrEmpty(XMLPrinterStatusNode.InnerText))
            {
                try
                {
                    // A failed Enum.TryParse sets its out value to 0, so a bad digit turns the
                    // drawer into Open or the document into OpenFiscalDocument rather than keeping
                    // the defaults. Text shorter than five characters makes Substring throw; the
                    // catch then returns false with the values parsed so far.
                    ret = Enum.TryParse<NetBaseDeviceConnection.StatusPrinter>(XMLPrinterStatusNode.InnerText.Substring(0, 1), out statusPrinter);
                    ret &= Enum.TryParse<NetBaseDeviceConnection.StatusDGFE>(XMLPrinterStatusNode.InnerText.Substring(1, 1), out statusDGFE);
                    ret &= Enum.TryParse<NetBaseDeviceConnection.StatusDrawer>(XMLPrinterStatusNode.InnerText.Substring(2, 1), out statusDrawer);
                    ret &= Enum.TryParse<NetBaseDeviceConnection.StatusDocument>(XMLPrinterStatusNode.InnerText.Substring(3, 1), out statusDocument);
                    ret &= Enum.TryParse<NetBaseDeviceConnection.StatusOperative>(XMLPrinterStatusNode.InnerText.Substring(4, 1), out statusOperative);
                }
                catch (Exception ex)
                {
                    ret = false;
                    QUAVORIX.Debug.Trace.LogException(ex);
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the answer's success flag, or the result of ManagePrinterPDUError for an
        /// unlisted error with a numeric status. mayRetryCommand starts false and is set to true
        /// only by the cases below that allow the caller to resend.
        /// </summary>
        protected bool CheckErrorsInAnswer(XmlDocument XMLResponse, out bool mayRetryCommand)
        {
            int errNum = 0;
            bool ret = false;
            mayRetryCommand = false;

            if ((XMLResponse != null) && (XMLResponse.DocumentElement != null))
            {
                // Every lookup below guards against a missing response node, so a malformed answer
                // gives false with no retry.
                XmlNode XML_Answer_ResponseNode = XMLResponse.DocumentElement.SelectSingleNode("*[name() = 'soapenv:Body']/response");
                XmlNode XML_Answer_ResponseNode_Success = XML_Answer_ResponseNode == null ? null : XML_Answer_ResponseNode.SelectSingleNode("@success");


                // A missing success attribute counts as failure.
                ret = XML_Answer_ResponseNode_Success == null ? false : Convert.ToBoolean(XML_Answer_ResponseNode_Success.InnerText);

                StatusPrinter statusPrinter;
                StatusDGFE statusDGFE;
                StatusDrawer statusDrawer;
                StatusDocument statusDocument;
                StatusOperative statusOperative;

                // The status is parsed before the success check because the NO_RAM and
                // FP_NO_ANSWER cases of the error branch also need it.
                bool statusOK = ParsePrinterStatus(XML_Answer_ResponseNode == null ? null : XML_Answer_ResponseNode.SelectSingleNode("addInfo/printerStatus"), out statusPrinter, out statusDGFE, out statusDrawer, out statusDocument, out statusOperative);

                if (ret)
                {
                    if (statusOK)
                    {
                        // Only PaperLow and PrinterOffline act here; every other printer state on
                        // a successful answer changes nothing.
                        switch (statusPrinter)
                        {
                            case StatusPrinter.PaperLow:
                                // FlagRispostaNear is set when the operator chose to continue
                                // without changing paper; while it is set, paper-low answers are
                                // not handled again.
                                if (!FiscalDevice.FlagRispostaNear)
                                {
                                    QUAVORIX.Debug.Trace.Trc("NearEndReceipts {0} - MaxRetrycounter {1}", FiscalDevice.NearEndReceipts, FiscalDevice.MaxRetrycounter);
                                    // The message shows the documents left before the prompt, e.g.
                                    // NearEndReceipts 10 and MaxRetrycounter 3 gives 7.
                                    string msg = string.Format("Paper is going to finish. Please change paper as soon as possible ({0} docs)", FiscalDevice.NearEndReceipts - FiscalDevice.MaxRetrycounter);
                                    QUAVORIX.Translation.Trl.T(msg);
                                    // Each paper-low answer moves the counter up by one until it
                                    // reaches NearEndReceipts; with 10 and a counter starting at
                                    // 1, the tenth such answer reaches the prompt branch.
                                    if (FiscalDevice.MaxRetrycounter < FiscalDevice.NearEndReceipts)
                                    {
                                        FiscalDevice.MaxRetrycounter = FiscalDevice.MaxRetrycounter + 1;
                                    }
                                    else
                                    {
                                        bool paperChecked = false;
                                        // The operator is asked to change paper before the printer
                                        // is polled, so the query below sees the state after the
                                        // change.
                                        FiscalDevice.MyInstance.BL.MsgInfo("Cambiare la carta!!", int.MaxValue);

                                        // The loop ends after a valid 1074 answer. It keeps
                                        // sending the status query until the printer gives one,
                                        // at most 3 times.
                                        int retryCounter = 0;
                                        while (paperChecked == false && retryCounter++ < 3)
                                        {
                                            string statusAnswer;
                                            // The status query goes through the shared device
                                            // connection, with the operator code appended to
                                            // command 1074.
                                            FiscalDevice.MyInstance.MyConnection.SendFrameNoCheck("1074" + FiscalDevice.MyInstance.PrinterOperatorCode, out statusAnswer, FiscalDevice.MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask printer status"), FiscalDevice.MyInstance.PrinterOperatorCode));
                                            // Only an answer that echoes 1074 and has at least 20
                                            // characters is checked, because character 16 is read
                                            // next.
                                            if ((statusAnswer != null) && statusAnswer.StartsWith("1074") && statusAnswer.Length > 19)
                                            {
                                                if (statusAnswer[16] == '0')//verifica stato stampante Bit 4: paper near end (0 ok / 1 near end)
                                                {
                                                    // Paper replaced: the counter restarts at 1 so the
                                                    // countdown to the next prompt begins again.
                                                    FiscalDevice.MaxRetrycounter = 1;
                                                    FiscalDevice.FlagRispostaNear = false;
                                                    paperChecked = true;
                                                }
                                                else
                                                {
                                                    // Whatever the operator answers, the loop ends;
                                                    // continuing only sets the flag that silences
                                                    // further paper-low handling.
                                                    if (FiscalDevice.MyInstance.BL.MsgQuestion("Carta non sostituita vuoi cmq continuare?", int.MaxValue))
                                                    {
                                                        FiscalDevice.FlagRispostaNear = true;
                                                    }
                                                    paperChecked = true;
                                                }
                                            }
                                        }
                                    }


                                }
                                break;


                            case StatusPrinter.PrinterOffline:
                                // The command succeeded, but the operator is warned and a retry is
                                // signalled.
                                Owner.MsgError(Trl.T("Stampante offline.\nControllare che il coperchio sia chiuso e che la carta non sia esaurita"));
                                mayRetryCommand = true;
                                break;
                        }
                    }
                }
                else
                {
                    // Failure branch: the code attribute selects the message and the retry
                    // decision.
                    XmlNode XML_Answer_ResponseNode_Code = XML_Answer_ResponseNode == null ? null : XML_Answer_ResponseNode.SelectSingleNode("@code");

                    if (XML_Answer_ResponseNode_Code != null)
                    {
                        // Codes are upper-cased before matching, so they match in any letter case.
                        switch (XML_Answer_ResponseNode_Code.InnerText.ToUpper())
                        {
                            case ErrFPMateNoData:
                                // Retry is the opposite of the operator's answer: confirming that
                                // the receipt printed correctly means no resend.
                                mayRetryCommand = !Owner.MsgQuestion(Trl.T("ATTENZIONE: problemi di comunicazione con la stampante. Verificare che lo scontrino sia stato stampato correttamente. confermi?"));
                                break;
                            case ErrFPMateConfigurationFile:
                                Owner.MsgError(Trl.T("Errore stampante #{0}", XML_Answer_ResponseNode_Code.InnerText.ToUpper()));
                                break;

                            case ErrFPMateNoRAM:
                            case ErrFPMateNoAnswer:
                                if (statusOK)
                                {
                                    // A resend is allowed only while the printer reports a
                                    // document still open or in payment; if the status could not
                                    // be parsed, no retry is allowed.
                                    mayRetryCommand = statusDocument == StatusDocument.OpenCreditNote ||
                                                        statusDocument == StatusDocument.OpenFiscalDocument ||
                                                        statusDocument == StatusDocument.OpenFiscalInvoice ||
                                                        statusDocument == StatusDocument.OpenNonFiscalDocument ||
                                                        statusDocument == StatusDocument.OpenNonFiscalDocumentErrorLastCommand ||
                                                        statusDocument == StatusDocument.PayingOpenFiscalDocument;
                                }
                                break;

                            case ErrFPMateParser:
                                Owner.MsgError(Trl.T("Errore di sintassi nel comando XML di stampa"));
                                break;

                            case ErrFPMateLAN:
                            case ErrFPMateLANTimeout:
                                Owner.MsgError(Trl.T("Errore di comunicazione sulla rete"));
                                mayRetryCommand = true;
                                break;

                            case ErrFPMateEPTRRecEmpty:
                                Owner.MsgError(Trl.T("Stampante offline.\nControllare che il coperchio sia chiuso e che la carta non sia esaurita"));
                                mayRetryCommand = true;
                                break;
                            default:
                                // The response node is known to exist here because the code
                                // attribute was found under it. A non-zero numeric status is
                                // handed to ManagePrinterPDUError, which sets both the result and
                                // the retry flag.
                                XmlNode XML_Answer_ResponseNode_Status = XML_Answer_ResponseNode.SelectSingleNode("@status");

                                if (XML_Answer_ResponseNode_Status != null && int.TryParse(XML_Answer_ResponseNode_Status.InnerText, out errNum) && errNum != 0)
                                {
                                    ret = ManagePrinterPDUError(errNum, out mayRetryCommand);
                                }

                                break;
                        }
                    }
                }

            }

            return ret;
        }
        
        /// <summary>
        /// Sends a print document and returns whether it succeeded. Answers go through
        /// CheckErrorsInAnswer, and a fiscal receipt that got no answer is checked against the
        /// receipt counter so it is not printed twice.
        /// </summary>
        public bool SOAPSendCommand(string ePOSPrintXMLCommand, out XmlDocument XMLAnswer, int timeout)
        {
            bool ret = string.IsNullOrEmpty(ePOSPrintXMLCommand);
            bool mayRetryCommand = true;
            // XMLAnswer is always a new document, left empty when no answer was loaded.
            XMLAnswer = new XmlDocument();

            int numBill = 0;
            bool isBill = false;

            if (!ret)
            {
                XmlDocument XML_Document = new XmlDocument();
                // A malformed command throws XmlException here, before anything is sent.
                XML_Document.LoadXml(ePOSPrintXMLCommand);

                // A command is treated as a fiscal receipt only when its root element is
                // printerFiscalReceipt.
                XmlNode nodeFiscReceipt = XML_Document.DocumentElement.SelectSingleNode("/printerFiscalReceipt");
                if (nodeFiscReceipt != null)
                {
                    // The receipt number before sending is the baseline; it is 0 if the printer
                    // could not be queried.
                    numBill = GetLastFiscalBillNumber(timeout);
                    FiscalDevice.MyInstance.Utils.Trc("LastFiscalBillNum = {0}", numBill);
                    isBill = true;
                }
            }

            // The loop keeps going while the command has not succeeded and CheckErrorsInAnswer
            // allows another attempt. A non-receipt command that gets no answer is sent at most 3
            // times.
            int noAnswerCounter = 0;
            while (!ret && mayRetryCommand)
            {
                string answ;
                ret = SOAPSendCommandNoCheck(ePOSPrintXMLCommand, out answ, timeout);
                // An answer is loaded and checked; its success flag and retry decision drive the
                // loop.
                if (ret && !string.IsNullOrEmpty(answ))
                {
                    XMLAnswer.LoadXml(answ);
                    ret = CheckErrorsInAnswer(XMLAnswer, out mayRetryCommand);
                } 
                else 
                {
                    // With no answer, a receipt is judged by its counter instead of an attempt
                    // count. Example: baseline 120 and now 121 means it printed, so it is not sent
                    // again.
                    if (isBill)
                    {
                        int numBillAfter = GetLastFiscalBillNumber(timeout);
                        FiscalDevice.MyInstance.Utils.Trc("printing error, check if the receipt has been printed");
                        FiscalDevice.MyInstance.Utils.Trc("LastFiscalBillNum = {0}", numBillAfter);
                        if (numBillAfter > numBill)
                        {
                            FiscalDevice.MyInstance.Utils.Trc("the receipt has been printed");
                            // Returns true without an answer, so XMLAnswer stays empty.
                            return true;
                        }
                        else
                        {
                            FiscalDevice.MyInstance.Utils.Trc("the receipt was not printed, try again.....");
                            string answ2;
                            // The single resend of a receipt uses a fixed 20000 ms timeout.
                            ret = SOAPSendCommandNoCheck(ePOSPrintXMLCommand, out answ2, 20000);
                            if (ret && !string.IsNullOrEmpty(answ2))
                            {
                                XMLAnswer.LoadXml(answ2);
                                ret = CheckErrorsInAnswer(XMLAnswer, out mayRetryCommand);
                            }
                            else
                            {
                                FiscalDevice.MyInstance.Utils.Trc("printing error again");
                                int numBillAfterRetry = GetLastFiscalBillNumber(timeout);
                                FiscalDevice.MyInstance.Utils.Trc("LastFiscalBillNum = {0}", numBillAfterRetry);

                                // Final check after two silent sends, e.g. baseline 120 and still
                                // 120 returns false.
                                return (numBillAfterRetry > numBill);
                            }

                        }
                    }
                    else
                    {
                        // Attempts 1 and 2 allow another try; after the third failure 3 < 3 is
                        // false and the loop ends.
                        mayRetryCommand = ++noAnswerCounter < 3;
                    }
                }


            }

            return ret;
        }

        /// <summary>
        /// Asks the printer for its last fiscal receipt number with command 1070 and reads it from
        /// characters 6 to 9 of the answer; e.g. digits "0123" there give 123.
        /// </summary>
        private int GetLastFiscalBillNumber(int timeout)
        {
            string answer = string.Empty;

            // The query is repeated while the answer is null or empty, at most 3 times. An answer
            // that is present but does not match, or none, returns 0.
            int retryCounter = 0;
            while(String.IsNullOrEmpty(answer) && retryCounter++ < 3)
            {
                SendFrameNoCheck("1070" + FiscalDevice.MyInstance.PrinterOperatorCode, out answer, timeout, string.Format("Printer operator {0} Get last bill number", FiscalDevice.MyInstance.PrinterOperatorCode));
                // An "ERROR" answer from SendFrameNoCheck is non-empty and fails the prefix check,
                // so it ends the loop with 0.
                if (answer != null && answer.Length >= 10 && answer.Substring(0, 4) == "1070")
                    return Int32.Parse(answer.Substring(6, 4));
            }
            return 0;
        }

        /// <summary>
        /// Wraps the command in a SOAP envelope, posts it, and returns true when the response body
        /// is non-empty. Any exception (network, HTTP status, timeout, malformed XML) gives false
        /// with answ null.
        /// </summary>
        private bool SOAPSendCommandNoCheck(string ePOSPrintXMLCommand, out string answ, int timeout)
        {
            bool ret = false;
            answ = null;
            timeout = 20000;
            if (!string.IsNullOrEmpty(ePOSPrintXMLCommand))
            {
                try
                {
                    FiscalDevice.MyInstance.Utils.Trc("SOAPSendCommandNoCheck\n{0}", ePOSPrintXMLCommand);
                    XmlDocument XMLDocument = new XmlDocument();
                    // Parsing the wrapped envelope checks that the command is well-formed XML
                    // before the request is opened; Save then writes it to the request body.
                    XMLDocument.LoadXml(string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>{0}</s:Body></s:Envelope>", ePOSPrintXMLCommand));
                    // The timeout is also passed to the printer endpoint in the query string. An
                    // empty action means no SOAPAction header is added.
                    HttpWebRequest webRequest = NetBaseDeviceConnection.CreateWebRequest(string.Format("http://{0}/cgi-bin/fpmate.cgi?devid=local_printer&timeout={1}", NetBaseDeviceConnection.IPAddr, timeout), "");
                    using (Stream s = webRequest.GetRequestStream())
                    { 
                        XMLDocument.Save(s); 
                    }
                    // HttpWebRequest.Timeout governs the GetResponse call that follows.
                    webRequest.Timeout = timeout;
                    using (WebResponse webResponse = webRequest.GetResponse()) 
                    {
                        using (StreamReader resStream = new StreamReader(webResponse.GetResponseStream())) 
                        {
                            answ = resStream.ReadToEnd();
                            // Any text before the XML declaration is cut off; a declaration at
                            // position 0, or none at all, leaves the text as it is.
                            int xmlPos = answ.IndexOf("<?xml");
                            if (xmlPos > 0) 
                            {
                                answ = answ.Substring(xmlPos);
                            }
                        }
                    }
                    ret = !string.IsNullOrEmpty(answ);
                }
                catch (Exception ex)
                {
                    // Failures of date-time frames, recognised by their comment inside the
                    // directIO element, are not logged.
                    if (!ePOSPrintXMLCommand.Contains("FP-90III: SetDateTime"))
                    {
                        FiscalDevice.MyInstance.Utils.LogException(ex, null);
                    }
                }
            }
            return ret;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Builds a POST request with an XML content type and digest credentials registered only
        /// for this URI.
        /// </summary>
        private static HttpWebRequest CreateWebRequest(string url, string action)
        {
            var uri = new Uri(url);
            var webRequest = (HttpWebRequest)WebRequest.Create(uri);
            if (!string.IsNullOrEmpty(action))
            {
                webRequest.Headers.Add("SOAPAction", action);
            }
            webRequest.ContentType = "text/xml;charset=\"utf-8\"";
            webRequest.Accept = "text/xml";
            webRequest.Method = "POST";

            // Use Digest authentication
            NetworkCredential nc = new NetworkCredential("epson", "epson");
            CredentialCache cc = new CredentialCache();
            cc.Add(uri, "Digest", nc);
            webRequest.PreAuthenticate = true;
            webRequest.Credentials = cc;
            return webRequest;
        }


        #endregion Private Methods

        #region Properties

        /// <summary>
        /// Returns the address shared by all instances, as last set by a constructor.
        /// </summary>
        public static string IPAddress
        {
            get
            {
                return IPAddr;
            }
        }

        #endregion
    }
}
