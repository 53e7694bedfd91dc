/*
 * Sends commands to the printer and interprets the printer's error answers for the FP90III driver.
 * Subclasses supply the raw exchange through SendFrameNoCheck. SendFrame wraps that exchange and
 * passes each answer to CheckErrorsInAnswer. CheckErrorsInAnswer parses the number in an "ERR"
 * answer and hands it to ManagePrinterPDUError, which shows messages and decides whether the
 * answer still counts and whether the command may be repeated. The low-paper handling reads and
 * writes static counters and flags on FiscalDevice and queries status through
 * FiscalDevice.MyInstance's connection, so it shares that state with the device class.
 */
using System;
using Debug = QUAVORIX.Debug;
using Translation = QUAVORIX.Translation.Trl;
using QUAVORIX.Translation;
using QUAVORIX.FrontEnd.Devices;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using System.Windows.Forms;
using FiscalPrinterEpsonFP90III;

namespace FiscalPrinterEpsonFP90III
{
    /// <summary>
    /// Derived classes decide the transport and the open state; the error and retry policy in
    /// SendFrame is common to all of them.
    /// </summary>
    public abstract class BaseDeviceConnection :IDisposable
    {
        #region Member Variables

        /// <summary>
        /// Device manager through which ManagePrinterPDUError shows its error and warning messages
        /// to the user.
        /// </summary>
        protected DevManager Owner;
        protected string Name;
        #endregion

        #region Abstract Methods
        public abstract bool IsOpen { get; }

        /// <summary>
        /// Exchanges one command and its answer without interpreting errors. SendFrame calls it on
        /// each attempt, and the status and reset queries here call it directly so that their
        /// answers never go back into error handling.
        /// </summary>
        public abstract void SendFrameNoCheck(string command, out string answ, int timeout, string comment);

        #endregion

        #region Constructors
        public BaseDeviceConnection(QUAVORIX.FrontEnd.Devices.DevManager owner, string name)
        {
            this.Owner = owner;
            this.Name = name;
        }
        #endregion

        #region Virtual Methods
        public virtual void Open()
        {
        }

        /// <summary>
        /// Open and Close do nothing at this level; Dispose relies on Close to release whatever a
        /// derived connection holds.
        /// </summary>
        public virtual void Close()
        {
        }


        #endregion

        #region Protected Methods

        /// <summary>
        /// Returns true, meaning the answer counts as OK, only for the two low-paper codes.
        /// mayRetryCommand becomes true only for Offline. A wrong sequence throws
        /// UnrecoverableFiscalException to the caller; any other exception raised here is shown
        /// with the error number alone and gives false.
        /// </summary>
        protected bool ManagePrinterPDUError(int error, out bool mayRetryCommand)
        {
            // Starts as true so that the low-paper codes, which never clear it, report the answer
            // as acceptable; every other branch clears it.
            bool manageSignalled = true;
            mayRetryCommand = false;
            try
            {
                switch ((PDUErrors)error)
                {
                    case PDUErrors.LowPaperJournal:
                    case PDUErrors.LowPaperTickets:
                        // Once the user has chosen to continue without new paper, this flag skips
                        // all low-paper handling until a status check here or in
                        // BeginFiscalReceipt clears it.
                        if (FiscalDevice.FlagRispostaNear == false)
                        {
                            QUAVORIX.Debug.Trace.Trc("NearEndReceipts {0} - MaxRetrycounter {1}", FiscalDevice.NearEndReceipts, FiscalDevice.MaxRetrycounter);
                            // Shows how many documents remain before the blocking prompt: with
                            // NearEndReceipts 5 and the counter at 1, the text says 4 docs.
                            string msg = String.Format("Paper is going to finish. Please change paper as soon as possible ({0} docs)", FiscalDevice.NearEndReceipts - FiscalDevice.MaxRetrycounter);
                            Translation.T(msg);
                            // The counter rises by one for each low-paper answer until it reaches
                            // NearEndReceipts. Example: with NearEndReceipts 5 and the counter
                            // starting at 1, the first four answers raise it to 5, and the fifth
                            // enters this branch.
                            if (FiscalDevice.MaxRetrycounter >= FiscalDevice.NearEndReceipts)
                            {
                                bool paperChecked = false;
                                FiscalDevice.MyInstance.BL.MsgInfo("Cambiare la carta!!", Int32.MaxValue);
                                // Keeps querying status until an answer of the expected 1074 form
                                // arrives. Malformed or null answers repeat the query, at most 3
                                // times.
                                int retryCounter = 0;
                                while (!paperChecked && retryCounter++ < 3)
                                {
                                    string GetDayDataAnsw = string.Empty;
                                    FiscalDevice.MyInstance.MyConnection.SendFrameNoCheck("1074" + FiscalDevice.MyInstance.PrinterOperatorCode, out GetDayDataAnsw, FiscalDevice.MyTimeOut, string.Format(Translation.T("Printer operator") + " {0} " + Translation.T("ask printer status"), FiscalDevice.MyInstance.PrinterOperatorCode));
                                    if (GetDayDataAnsw != null && GetDayDataAnsw.StartsWith("1074") && GetDayDataAnsw.Length > 19)
                                    {

                                        // A '0' at index 16 of the status answer is taken as paper
                                        // replaced, so the counter restarts at 1 and the warnings
                                        // begin again from the start.
                                        if (GetDayDataAnsw[(13 + 3)] == '0' )
                                        {
                                            FiscalDevice.MaxRetrycounter = 1;
                                            FiscalDevice.FlagRispostaNear = false;
                                            paperChecked = true;
                                        }
                                        else
                                        {
                                            // The user's answer sets only the flag; the loop ends
                                            // either way, and the original command answer still
                                            // counts as OK.
                                            if (FiscalDevice.MyInstance.BL.MsgQuestion("Carta non sostituita vuoi cmq continuare?", Int32.MaxValue))
                                            {
                                                FiscalDevice.FlagRispostaNear = true;
                                            }
                                            paperChecked = true;
                                        }
                                    }
                                }
                            }
                            else
                                FiscalDevice.MaxRetrycounter++;
                        }
                        break;
                    // Offline is the only code that lets SendFrame resend the same command, and
                    // this message is shown before each resend.
                    case PDUErrors.Offline:

                        Owner.MsgError(Translation.T("Stampante offline.\nControllare che il coperchio sia chiuso e che la carta non sia esaurita"));
                        mayRetryCommand = true;
                        manageSignalled = false;
                        break;
                    case PDUErrors.ActivationError:
                        Owner.MsgWarning(Translation.T("La stampante non è abilitata alla stampa delle Fatture"), 300);
                        manageSignalled = false;
                        break;
                    // The message is shown before the throw. The catch filter below lets the
                    // exception through to SendFrame, which catches it only for open and close
                    // commands.
                    case PDUErrors.WrongSequence:
                        manageSignalled = false;
                        Owner.MsgError(Translation.T("Errore stampante #{0}\n{1}.", error, Translation.TrlEnum((PDUErrors)error)));
                        throw new UnrecoverableFiscalException();
                    // Codes not listed above, including numbers that have no enum member, end
                    // here: the answer fails and is not retried.
                    default:
                        manageSignalled = false;
                        Owner.MsgError(Translation.T("Errore stampante #{0}\n{1}", error, Translation.TrlEnum((PDUErrors)error)));
                        break;
                }
            }
            catch (Exception exc) when (!(exc is UnrecoverableFiscalException))
            {
                // Any other exception raised while handling, for example from a message or status
                // call, is logged and turns the answer into a failure.
                manageSignalled = false;
                Owner.MsgError(Translation.T("Errore stampante #{0}", error));
                QUAVORIX.Debug.Trace.LogException(exc);
            }

            return manageSignalled;
        }

        /// <summary>
        /// A null answer is a failure, and a non-null answer not starting with ERR is OK with no
        /// further checks. Otherwise the text from index 5 on must be a number, or int.Parse throws
        /// to the caller.
        /// </summary>
        public bool CheckErrorsInAnswer(string answ, out bool mayRetryCommand)
        {
            bool answerIsOk = answ != null;
            mayRetryCommand = false;

            if (answerIsOk && answ.StartsWith("ERR"))
            {
                answerIsOk = ManagePrinterPDUError(int.Parse(answ.Substring(5)), out mayRetryCommand);

            }
            return answerIsOk;
        }

        /// <summary>
        /// Returns whether the command was accepted. Commands starting 1138, 9011, 4020 or 4038 get
        /// one attempt and their own acceptance test. Open and close commands stop after their
        /// first failure, and all others repeat only after Offline answers.
        /// </summary>
        public bool SendFrame(string command, out string answ, int timeout, string comment)
        {
            bool ok = false;
            // True only so that the loop is entered; each pass overwrites it, so a further pass
            // happens only when the last answer asked for a retry.
            bool mayRetryCommand = true;
            answ = "";
            while (!ok & mayRetryCommand)
            {
                SendFrameNoCheck(command, out answ, timeout, comment);
                if (command.StartsWith("1138") || command.StartsWith("9011") || command.StartsWith("4020") || command.StartsWith("4038"))
                {
                    mayRetryCommand = false;
                    // For these commands an answer is refused when it is null, starts with ERR or
                    // ends with "16". Their error codes never reach ManagePrinterPDUError, so no
                    // message is shown.
                    if ((answ != null && !answ.StartsWith("ERR") && !(answ.EndsWith("16"))))
                    {
                        ok = answ != null;
                    }
                }
                else
                {
                    bool openOrClose = command.StartsWith("1063") || command.StartsWith("1085") || command.StartsWith("1065") || command.StartsWith("1087");
                    try
                    {
                        ok = CheckErrorsInAnswer(answ, out mayRetryCommand);
                    }
                    catch (UnrecoverableFiscalException) when (openOrClose)
                    {
                        // A wrong sequence on an open or close is left to the caller's status
                        // check below, as any other failure of these commands.
                        ok = false;
                    }
                    // A failed open or close leaves the loop at once, even after an Offline
                    // answer, so the caller has to check the printer status.
                    if (!ok && openOrClose)
                    {
                        if (command.StartsWith("1063"))
                        {
                            Debug.Trace.Trc("-- Failed OpenNonFiscal, check status before continue--");
                        }
                        else if (command.StartsWith("1085"))
                        {
                            Debug.Trace.Trc("-- Failed OpenFiscal, check status before continue --");
                        }
                        else if (command.StartsWith("1065"))
                        {
                            Debug.Trace.Trc("-- Failed CloseNonFiscal, check status before continue --");
                            //se sono in chiusura on EJ va a buon fine il CloseNonFiscal ma non
                            //trova il comando successivo ( CloseOnEJ 'PrintTrailerData') per questo motivo ritorna e fallisce.
                            //Nel caso il flagDocFiscalOK sia a true, vuol dire che il giro cicopello è concluso ed è molto probabile che sia
                            //stata emessa la fiscalizzazione 
                            if (FiscalDevice.flagDocFiscalOK)
                            {
                                // With flagDocFiscalOK set, the failed close is treated as a
                                // finished receipt: a reset command is sent, its answer is
                                // ignored, and the close is reported as successful.
                                Debug.Trace.Trc("FiscalBill Closed, try reset printer and exit!!!");
                                string strAnswer = string.Empty;
                                FiscalDevice.MyInstance.MyConnection.SendFrameNoCheck("1088" + FiscalDevice.MyInstance.PrinterOperatorCode, out strAnswer, FiscalDevice.MyTimeOut, string.Format("Printer operator {0} reset printer", FiscalDevice.MyInstance.PrinterOperatorCode));
                                ok = true;
                            }
                        }
                        else if (command.StartsWith("1087"))
                        {
                            Debug.Trace.Trc("-- Failed CloseFiscal, check status before continue --");
                        }
                        break;
                    }
                }
            }
            return ok;
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposal consists only of Close, so a derived class that holds other resources must
        /// release them in its Close or Dispose override.
        /// </summary>
        public virtual void Dispose()
        {
            Close();
        }

        #endregion

        #region ErrorSignalling Types
        #region PDUErrors
        /// <summary>
        /// Printer error numbers as parsed from ERR answers; the Trl_T texts are what TrlEnum puts
        /// into the error messages. The numbers 4 to 6, 32, 33 and anything above 34 have no member
        /// and fall to the default branch.
        /// </summary>
        public enum PDUErrors
        {
            [Trl_T("Errore sconosciuto")]
            NotAvailable = 0,
            [Trl_T("Carta giornale esaurita")]
            LowPaperJournal = 1,
            [Trl_T("Carta scontrino esaurita")]
            LowPaperTickets = 2,
            [Trl_T("Stampante off-line")]
            Offline = 3,
            [Trl_T("Slip guasta")]
            SlipKo = 7,    // Epson
            [Trl_T("Tasto errato")]
            WrongKey = 8,
            [Trl_T("La data inviata è antecedente rispetto al valore atteso.\nNon può essere settata una data inferiore all’ultima chiusura.")]
            TooEarlyDate = 9,   // Hasar doc. C022
            [Trl_T("Data errata")]
            WrongDate = 10,
            [Trl_T("Sequenza errata")]
            WrongSequence = 11,
            [Trl_T("Dati inesistenti")]
            NoData = 12,
            [Trl_T("Valore errato")]
            WrongValue = 13,
            [Trl_T("Progr. matricola")]
            ProgramRegistrationNumber = 14,
            [Trl_T("Già esistente")]
            AlreadyExisting = 15,
            [Trl_T("Non previsto")]
            Unexpected = 16,
            [Trl_T("Impossibile ora")]
            NotAllowedNow = 17,
            [Trl_T("Non possibile")]
            NotAllowed = 18,
            [Trl_T("Scritta invalida")]
            InvalidDescription = 19,
            [Trl_T("Supera valore")]
            TooManyDigits = 20,
            [Trl_T("Supera limite")]
            OutOfRange = 21,
            [Trl_T("Non programmato")]
            NotProgrammed = 22,
            [Trl_T("Chiudi scontrino")]
            CloseTicket = 23,
            [Trl_T("Chiudi pagamento")]
            ClosePayment = 24,
            [Trl_T("Manca operatore")]
            MissingOperator = 25,
            [Trl_T("Cassa inferiore")]
            LowerBalance = 26,
            [Trl_T("Oltre programmaz.")]
            OverProgrammedLimit = 27,
            [Trl_T("PC non connesso")]
            PCNotConnected = 28,
            [Trl_T("Manca modulo")]
            MissingModule = 29,
            [Trl_T("Checksum errato")]
            WrongChecksum = 30,
            [Trl_T("Dati inesistenti PC")]
            NotExistingDataPC = 31,
            [Trl_T("Stampante non abilitata alla stampa delle fatture")]
            ActivationError = 34,
        } // Tipi di errori riportati dalla stampante e valori associati
        #endregion

        #endregion
    }
}
