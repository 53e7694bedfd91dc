/*
 * Runs a printer firmware update, unlocks a shared network printer, reads fiscal totals and
 * counters, prints fiscal and journal reports, formats the fiscal memory and writes the receipt
 * header, all by exchanging command frames over MyConnection. Each method builds a frame from a
 * fixed prefix, PrinterOperatorCode and fixed-width fields, then checks the reply's leading
 * characters before reading values at fixed offsets. UpdateFirmware locks the printer through
 * LockPrinterForFiscalReset before sending anything, and its finally block calls
 * UnlockPrinterForFiscalReset and re-enables the logo form whichever way the try block exits. The
 * update shares the formLogo field, the retry file written through serializator, and the static
 * MaxRetrycounter and FlagRispostaNear fields with the rest of the class.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using QUAVORIX.DbHelper;
using QUAVORIX.Debug;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.DataClasses;
using QUAVORIX.FrontEnd.Devices;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using QUAVORIX.FrontEnd.Devices.Interfaces;
using QUAVORIX.FrontEnd.Devices.SharedInterfaces;
using QUAVORIX.FrontEnd.Terminal;
using QUAVORIX.FrontEnd.UserInterface;
using QUAVORIX.Serialization;
using QUAVORIX.Translation;
using QUAVORIX.Utilities;

namespace FiscalPrinterEpsonFP90III
{
    public partial class FiscalDevice : FiscalPrinterBase, IDrawer, IDisplay, ISlipPrinter, IDisposable
    {
        #region [ Gestione Ritentativi ]

        /// <summary>
        /// Permette l'aggiornamento del firnware di stampante fiscale telematica
        /// </summary>
        private void UpdateFirmware(DbRtTillsUpd rtTillsupd, DbRtSetup rtSetup, int countRetry, ref string mess)
        {
            // A logged-in operator is logged out and the thread waits 2 seconds before the update
            // starts; with no operator logged in, the update starts at once.
            if (BL.CurrentOperator != null)
            {
                BL.OperatorLogout();
                Thread.Sleep(2000);
            }
            // Set to 1 once the printer accepts the enable frame; the catch blocks use it to
            // choose between the retry-later message and the contact-support message.
            var updateRunning = 0;
            try
            {
                if (BL.CurrentOperator == null)
                {
                    Form formLogoSmall = null;
                    foreach (Form item in UserInterfaceHelper.VisibleForms)
                    {
                        if (item.Name == "LogoForm")
                        {
                            formLogoSmall = item;
                            break;
                        }
                    }
                }

                // The form named LogoForm is kept in the formLogo field so the catch blocks and
                // the finally block can re-enable it; when no such form is visible, nothing is
                // disabled.
                formLogo = UserInterfaceHelper.VisibleForms.FirstOrDefault(i => i.Name == "LogoForm");
                if (formLogo != null)
                {
                    // Invoke runs the change on the thread that owns the form, because this method
                    // blocks its own thread for many minutes.
                    formLogo.Invoke((Action)(() => { formLogo.Enabled = false; }));
                }

                MyInstance.InternalOwner.WarningInformation(Trl.T("Fiscal Printer Firmware Update, do not turn off till until the end!"));
                // When the lock fails, nothing but the unlock in finally is sent to the printer and
                // the caller only gets the failure message.
                if (MyInstance.LockPrinterForFiscalReset())
                {
                    // The two network checks run only for TRType "M" with CpuSwRelease of at least
                    // 10.01, or TRType "I" with at least 6.01; "10.02" parses as 10.02 under the
                    // invariant culture and passes. Other types and lower releases skip straight
                    // to the fiscal code check.
                    if (
                        (!string.IsNullOrEmpty(MyInstance.TRType) &&

                            ((MyInstance.TRType == "M" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)10.01)
                            ||
                            (MyInstance.TRType == "I" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)6.01)))
                    )
                    {
                        Trace.Trc(Trl.T("RT FirmwareUpdate - Test Network connectivity"));
                        string myInfoString2 = String.Empty;
                        // The trace labels this 40201 frame as the default-gateway ping. A null
                        // reply, or one not starting with "4020", shows a 60-second warning and
                        // returns; the finally block still unlocks the printer.
                        MyInstance.MyConnection.SendFrame("40201", out myInfoString2, 20000, string.Format("Operator {0} TEST NETWORK CONNECTIVITY", MyInstance.PrinterOperatorCode));
                        if (myInfoString2 == null || !myInfoString2.StartsWith("4020"))//Rx KO: DGFE|0502000037|4020|ERROR0   |
                        {
                            Trace.Trc(Trl.T("RT FirmwareUpdate - ping default gateway KO"));
                            MyInstance.InternalOwner.WarningClose();
                            MyInstance.InternalOwner.MsgWarning(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"), 60);
                            return;
                        }
                        Trace.Trc(Trl.T("RT FirmwareUpdate - ping default gateway OK"));

                        myInfoString2 = String.Empty;
                        // The 40202 frame, traced as the DNS-server ping, is checked the same way
                        // and runs only after the gateway check has passed.
                        MyInstance.MyConnection.SendFrame("40202", out myInfoString2, 20000, string.Format("Operator {0} TEST NETWORK CONNECTIVITY", MyInstance.PrinterOperatorCode));
                        if (myInfoString2 == null || !myInfoString2.StartsWith("4020"))//Rx KO: DGFE|0502000037|4020|ERROR0   |
                        {
                            Trace.Trc(Trl.T("RT FirmwareUpdate - ping DNS server KO"));
                            MyInstance.InternalOwner.WarningClose();
                            MyInstance.InternalOwner.MsgWarning(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"), 60);
                            return;
                        }
                        Trace.Trc(Trl.T("RT FirmwareUpdate - ping DNS server OK"));
                    }

                    // Null setup values become empty strings, so the check below catches both null
                    // and empty.
                    string MyPiva = String.Empty;
                    MyPiva = rtSetup.RTVatLab == null ? String.Empty : rtSetup.RTVatLab;
                    string MyFc = String.Empty;
                    MyFc = rtSetup.RTFIscalCode == null ? String.Empty : rtSetup.RTFIscalCode;
                    Trace.Trc(Trl.T("RT FirmwareUpdate - fiscal code '{0}' piva '{1}'", rtSetup.RTFIscalCode, rtSetup.RTVatLab));

                    // The update goes ahead only when both the VAT value and the fiscal code are
                    // configured; otherwise the caller gets the retry-later message.
                    if (!String.IsNullOrEmpty(MyPiva) && !String.IsNullOrEmpty(MyFc))
                    {
                        string myUrlMotorino = String.Empty;
                        string myUrlFirma = String.Empty;
                        string myInfoString2 = String.Empty;
                        string serialNumber = String.Empty;
                        // The 3217 reply must be at least 16 characters long, or serialNumber
                        // stays empty and the update stops.
                        MyInstance.MyConnection.SendFrame("3217" + MyInstance.PrinterOperatorCode, out myInfoString2, MyTimeOut, string.Format("Operator {0} asking printer serial number", MyInstance.PrinterOperatorCode));
                        if (myInfoString2 != null && myInfoString2.Length >= 16)
                        {
                            // The serial is built from characters 12 to 15 followed by characters
                            // 6 to 11 of the reply: if those hold "123456" and "99EY", the result
                            // is "99EY123456", which the EY branch picks up.
                            serialNumber = myInfoString2.Substring(12, 4) + myInfoString2.Substring(6, 6);
                        }
                        // The order of the checks below decides the URL pair: a serial containing
                        // both "EX" and "EY" is handled by the EX branch.
                        if (!String.IsNullOrEmpty(serialNumber) && (serialNumber.Contains("EX") || serialNumber.Contains("EB") || serialNumber.Contains("EY") || serialNumber.Contains("EC")))
                        {
                            if (serialNumber.Contains("EX"))
                            {
                                Trace.Trc(Trl.T("RT FirmwareUpdate - FP-81 II / FP-81 II S / FP-81 II T / FP-81 II RT MOD (EX)"));
                                myUrlMotorino = rtSetup.RTFP81IIMot == null ? String.Empty : rtSetup.RTFP81IIMot;
                                myUrlFirma = rtSetup.RTFP81IISig == null ? String.Empty : rtSetup.RTFP81IISig;
                            }
                            else if (serialNumber.Contains("EB"))
                            {
                                Trace.Trc(Trl.T("RT FirmwareUpdate - FP-81 II RT NATIVO (EB)"));
                                myUrlMotorino = rtSetup.RTFP81IIMotNat == null ? String.Empty : rtSetup.RTFP81IIMotNat;
                                myUrlFirma = rtSetup.RTFP81IISigNat == null ? String.Empty : rtSetup.RTFP81IISigNat;
                            }
                            else if (serialNumber.Contains("EY"))
                            {
                                Trace.Trc(Trl.T("RT FirmwareUpdate - FP-90 III / FP-90 III RT MOD (EY)"));
                                myUrlMotorino = rtSetup.RTFP90IIIMot == null ? String.Empty : rtSetup.RTFP90IIIMot;
                                myUrlFirma = rtSetup.RTFP90IIISig == null ? String.Empty : rtSetup.RTFP90IIISig;
                            }
                            else if (serialNumber.Contains("EC"))
                            {
                                Trace.Trc(Trl.T("RT FirmwareUpdate - FP-90 III RT NATIVO (EC)"));
                                myUrlMotorino = rtSetup.RTFP90IIIMotNat == null ? String.Empty : rtSetup.RTFP90IIIMotNat;
                                myUrlFirma = rtSetup.RTFP90IIISigNat == null ? String.Empty : rtSetup.RTFP90IIISigNat;
                            }

                            // Both URLs for the detected serial family must be configured; an
                            // empty one ends the update with the retry-later message.
                            if (!String.IsNullOrEmpty(myUrlMotorino) && !String.IsNullOrEmpty(myUrlFirma))
                            {//Imposto url firma e motorino
                                string firstFrame = String.Empty;
                                string secondFrame = String.Empty;
                                //setto l'urlfirma
                                firstFrame = "90101" + myUrlFirma.PadRight(256, ' ').Substring(0, 256);
                                Trace.Trc(Trl.T("RT FirmwareUpdate - setting sig'{0}'", firstFrame));
                                MyInstance.MyConnection.SendFrame(firstFrame, out secondFrame, MyTimeOut, "setting url Sig");
                                if (secondFrame != null && secondFrame.StartsWith("9010"))
                                {
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - setting on RT sig ok"));
                                    firstFrame = String.Empty;
                                    secondFrame = String.Empty;
                                    //setto l'urlmotorino
                                    firstFrame = "90100" + myUrlMotorino.PadRight(256, ' ').Substring(0, 256);
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - setting mot '{0}'", firstFrame));
                                    MyInstance.MyConnection.SendFrame(firstFrame, out secondFrame, MyTimeOut, "setting url Mot");
                                    if (secondFrame != null && secondFrame.StartsWith("9010"))
                                    {
                                        Trace.Trc(Trl.T("RT FirmwareUpdate - setting on RT mot ok"));
                                        firstFrame = String.Empty;
                                        secondFrame = String.Empty;
                                        //faccio l'enable
                                        string username = "<user>".PadRight(10, ' ').Substring(0, 10);
                                        string password = "<password>".PadRight(10, ' ').Substring(0, 10);
                                        // Minutes from setup become milliseconds: RTTimeoutUpd of
                                        // 20 gives 20 × 60 × 1000 = 1,200,000 ms.
                                        int timeOut = rtSetup.RTTimeoutUpd * 60 * 1000;
                                        Trace.Trc(Trl.T("RT FirmwareUpdate - timeOut set {0} min", rtSetup.RTTimeoutUpd));
                                        // Any setting under 10 minutes, zero and negative values
                                        // included, is replaced by 15 minutes (900,000 ms).
                                        if (timeOut == 0 || rtSetup.RTTimeoutUpd < 10)
                                        {
                                            timeOut = 15 * 60 * 1000;
                                            Trace.Trc(Trl.T("RT FirmwareUpdate - timeout not set or low, force it to 15 min"));
                                        }
                                        // The enable frame joins the fiscal code and VAT value at
                                        // their configured lengths, then the username and
                                        // password, each padded or cut to 10 characters, then "0
                                        // ".
                                        firstFrame = "9011" + MyFc + MyPiva + username + password + "0   ";
                                        Trace.Trc(Trl.T("RT FirmwareUpdate - enable Firmware Update"));
                                        // A printer reached by IP address gets a fixed 15,000 ms
                                        // timeout for the enable frame, and any other printer gets
                                        // MyTimeOut; the return value is discarded and only the
                                        // reply is checked.
                                        if (!string.IsNullOrEmpty(MyInstance.IPAddress))
                                        {
                                            _ = MyInstance.MyConnection.SendFrame(firstFrame, out secondFrame, 15000, "enable Firmware Update");
                                        }
                                        else
                                        {
                                            _ = MyInstance.MyConnection.SendFrame(firstFrame, out secondFrame, MyTimeOut, "enable Firmware Update");
                                        }
                                        
                                        // The attempt count is increased and written to
                                        // RetryUpdFrmw.xml in the local DB directory before the
                                        // outcome is known, so a crash mid-update still leaves the
                                        // attempt recorded. Only the success branch writes 0 back.
                                        countRetry = countRetry + 1;
                                        Trace.Trc(Trl.T("RT FirmwareUpdate - retry num {0}", countRetry));
                                        serializatorFileName = BL.DB.LocalDbDirectory + "RetryUpdFrmw.xml";
                                        serializator.Serialize(serializatorFileName, countRetry);

                                        // The update counts as started when the reply starts with
                                        // "9011", or when the printer has an IP address and the
                                        // reply is exactly "ERROR0".
                                        if (secondFrame != null && (secondFrame.StartsWith("9011") || !string.IsNullOrEmpty(MyInstance.IPAddress) && secondFrame == "ERROR0"))
                                        {
                                            Trace.Trc(Trl.T("RT FirmwareUpdate - firmware update started"));
                                            updateRunning = 1;

                                            secondFrame = String.Empty;

                                            // waitedMs is increased before each 5-minute sleep and
                                            // the loop runs while it is at most timeOut: with the
                                            // 900,000 ms default it sleeps at 300k, 600k, 900k and
                                            // 1,200k, so a printer that never answers is polled
                                            // for up to 20 minutes.
                                            int waitedMs = 0;

                                            while (waitedMs <= timeOut)
                                            {
                                                //Sleep (5 minute)
                                                waitedMs = waitedMs + (60 * 5 * 1000);
                                                Trace.Trc(Trl.T("RT FirmwareUpdate - Sleep 5 min"));
                                                Thread.Sleep(60 * 5 * 1000);
                                                //la stampante Scrive: DGFE|0502000037|1074sequenziale (10)|0|
                                                MyInstance.MyConnection.SendFrameNoCheck("1074" + MyInstance.PrinterOperatorCode, out secondFrame, MyTimeOut, string.Format("RT FirmwareUpdate ask printer status"));
                                                // A status reply that starts with "1074" and is
                                                // longer than 19 characters ends the polling at
                                                // once.
                                                if (secondFrame != null && secondFrame.StartsWith("1074") && secondFrame.Length > 19)
                                                {
                                                    // A '0' at index 16 of the status reply sets the
                                                    // static MaxRetrycounter back to 1 and clears
                                                    // FlagRispostaNear, which other code in this class
                                                    // shares.
                                                    if (secondFrame[16] == '0')
                                                    {
                                                        FiscalDevice.MaxRetrycounter = 1;
                                                        FiscalDevice.FlagRispostaNear = false;
                                                    }
                                                    break;
                                                }
                                            }
                                            if (timeOut > waitedMs && String.IsNullOrEmpty(secondFrame))
                                            {
                                                Trace.Trc(Trl.T("RT FirmwareUpdate - Sleep {0} min", timeOut - waitedMs));
                                                Thread.Sleep(timeOut - waitedMs);
                                                //mentre la stampante Scrive: DGFE|0502000037|1074sequenziale (10)|0|
                                                MyInstance.MyConnection.SendFrameNoCheck("1074" + MyInstance.PrinterOperatorCode, out secondFrame, MyTimeOut, string.Format("RT FirmwareUpdate ask printer status"));
                                            }
                                            // With no valid status reply after the wait, the else
                                            // branch below reports the till as not operational and
                                            // sends the 1088 frame, traced as a printer reset.
                                            if (secondFrame != null && secondFrame.StartsWith("1074") && secondFrame.Length > 19)
                                            {
                                                if (secondFrame[16] == '0')
                                                {
                                                    FiscalDevice.MaxRetrycounter = 1;
                                                    FiscalDevice.FlagRispostaNear = false;
                                                }
                                                Trace.Trc(Trl.T("RT FirmwareUpdate - 1074 printer status {0} (0 printer ok)", secondFrame.Substring(16, 1)));
                                                string myInfoString = String.Empty;
                                                Trace.Trc(Trl.T("RT FirmwareUpdate - Checking lastFWresult"));
                                                // The update result is read from the GetTRInfo
                                                // reply, which must start with "1138"; any other
                                                // reply leaves mess unchanged.
                                                FiscalTelematicRecorder.GetTRInfo(MyInstance.MyConnection, out myInfoString);
                                                if (myInfoString != null && myInfoString.StartsWith("1138"))
                                                {
                                                    // The result is the single digit at index 43;
                                                    // int.Parse throws on anything else, and the general
                                                    // catch handles that.
                                                    int lastFWresult = int.Parse(myInfoString.Substring(43, 1));
                                                    Trace.Trc(Trl.T("RT FirmwareUpdate - lastFWresult (0=NO_ERROR, 1=ERR_DOWNLOAD 2= ERR_SIGNATURE 3=ERR_WRITING)"));
                                                    Trace.Trc(Trl.T("RT FirmwareUpdate - lastFWresult: {0}", lastFWresult));
                                                    MyInstance.InternalOwner.WarningClose();
                                                    // 0 is success, 1 and 2 give the retry-later message
                                                    // plus a reset frame, and any other digit gives the
                                                    // contact-support message plus a reset frame.
                                                    if (lastFWresult == 0)//RTDR_NO_ERROR
                                                    {
                                                        updateRunning = 0;
                                                        mess = String.Format(Trl.T("Printer update firmware was successful. operating till"));
                                                        // Characters 6 to 10 of the status reply hold the
                                                        // firmware version, and the trace records it.
                                                        Trace.Trc(Trl.T("RT FirmwareUpdate - Firmware Update {0} successful", secondFrame.Substring(6, 5)));//6+5(02.00) Firmware updated
                                                        serializatorFileName = BL.DB.LocalDbDirectory + "RetryUpdFrmw.xml";
                                                        // Writing 0 to the retry file clears the attempt
                                                        // count after a successful update.
                                                        serializator.Serialize(serializatorFileName, 0);
                                                        
                                                        //SALVO I PARAMETRI NELLA NVM
                                                        if (!string.IsNullOrEmpty(MyInstance.TRType) && (( 
                                                            MyInstance.TRType == "M" && decimal.Parse(secondFrame.Substring(6, 5).Trim(), CultureInfo.InvariantCulture) >= (decimal)10.04)
                                                            ||
                                                            (MyInstance.TRType == "I" && decimal.Parse(secondFrame.Substring(6, 5).Trim(), CultureInfo.InvariantCulture) >= (decimal)6.04)))
                                                        {
                                                            // These two frames, traced as NTP off and daylight
                                                            // saving off, are sent only when the new version in
                                                            // the status reply is at least 10.04 for TRType "M"
                                                            // or at least 6.04 for "I": "10.05" → 10.05 ≥ 10.04,
                                                            // so both are sent.
                                                            MyConnection.SendFrame("4014140", out myInfoString2, MyTimeOut, Trl.T("(NTP) Network Time Protocol off"));
                                                            MyConnection.SendFrame("4014340", out myInfoString2, MyTimeOut, Trl.T("daylight saving time off"));
                                                        }
                                                    }
                                                    else if (lastFWresult == 1)
                                                    {
                                                        // A result of 1, traced as a download error, leaves
                                                        // the till usable, so the message promises an
                                                        // automatic retry.
                                                        mess = String.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                                                        Trace.Trc(Trl.T("RT FirmwareUpdate - reset the printer"));
                                                        MyInstance.MyConnection.SendFrameNoCheck("1088" + MyInstance.PrinterOperatorCode, out myInfoString, MyTimeOut, string.Format("Printer operator {0} reset printer", MyInstance.PrinterOperatorCode));
                                                    }
                                                    else if (lastFWresult == 2)
                                                    {
                                                        mess = String.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                                                        Trace.Trc(Trl.T("RT FirmwareUpdate - reset the printer"));
                                                        MyInstance.MyConnection.SendFrameNoCheck("1088" + MyInstance.PrinterOperatorCode, out myInfoString, MyTimeOut, string.Format("Printer operator {0} reset printer", MyInstance.PrinterOperatorCode));
                                                    }
                                                    else
                                                    {
                                                        // Any result other than 0, 1 or 2 falls here,
                                                        // including 3, which the trace lists as a writing
                                                        // error.
                                                        mess = String.Format(Trl.T("Printer update NOT successful.\nThe till is NOT operational, contact support!"));
                                                        Trace.Trc(Trl.T("RT FirmwareUpdate - reset the printer"));
                                                        MyInstance.MyConnection.SendFrameNoCheck("1088" + MyInstance.PrinterOperatorCode, out myInfoString, MyTimeOut, string.Format("Printer operator {0} reset printer", MyInstance.PrinterOperatorCode));
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Reached when no valid 1074 status reply arrived,
                                                // for example when the last poll got a null or short
                                                // answer.
                                                mess = String.Format(Trl.T("Printer update NOT successful.\nThe till is NOT operational, contact support!"));
                                                Trace.Trc(Trl.T("RT FirmwareUpdate - reset the printer"));
                                                MyInstance.MyConnection.SendFrameNoCheck("1088" + MyInstance.PrinterOperatorCode, out secondFrame, MyTimeOut, string.Format("Printer operator {0} reset printer", MyInstance.PrinterOperatorCode));
                                            }
                                        }
                                        else
                                        {
                                            // The printer did not accept the enable frame, so no
                                            // update is running and the till stays usable.
                                            Trace.Trc(Trl.T("RT FirmwareUpdate - exit - failed enable the FW Update"));
                                            MyInstance.InternalOwner.WarningClose();
                                            mess = String.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                                        }
                                    }
                                    else
                                    {
                                        Trace.Trc(Trl.T("RT FirmwareUpdate - exit - failed setting mot, exit"));
                                        MyInstance.InternalOwner.WarningClose();
                                        mess = String.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                                    }
                                }
                                else
                                {
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - exit - failed setting sig, exit"));
                                    MyInstance.InternalOwner.WarningClose();
                                    mess = String.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                                }
                            }
                            else
                            {
                                Trace.Trc(Trl.T("RT FirmwareUpdate - sig or mot not setting, exit"));
                                MyInstance.InternalOwner.WarningClose();
                                mess = String.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                            }
                        }
                        else
                        {
                            Trace.Trc(Trl.T("RT FirmwareUpdate - RT SerialNumber '{0}'", MyInstance.SerialNumber));
                            Trace.Trc(Trl.T("RT FirmwareUpdate - RT neither FP81II nor FP81II nativa nor FP90III nor FP90III nativa, exit"));
                            MyInstance.InternalOwner.WarningClose();
                            mess = String.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                        }
                    }//fine faccio l'update
                    else
                    {
                        Trace.Trc(Trl.T("RT FirmwareUpdate - technical tax code or  VAT number company technical eng. empty, exit"));
                        MyInstance.InternalOwner.WarningClose();
                        mess = String.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                    }
                }
                else
                {
                    Trace.Trc(Trl.T("RT FirmwareUpdate - lock fiscal printer failed, exit"));
                    MyInstance.InternalOwner.WarningClose();
                    mess = String.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                    return;
                }
            }
            catch (TimeoutException ex)
            {
                // A timeout before the update started only logs here; mess keeps whatever value it
                // had, and the finally block unlocks the printer.
                MyInstance.Utils.LogException(ex);
                Trace.Trc(Trl.T("RT FirmwareUpdate - dopo il timeout di {0} min, la stamapnte non risponde", rtSetup.RTTimeoutUpd));
                // Once the update has started, a timeout means the printer stopped answering
                // mid-update, so the contact-support message is set and a reset frame is sent.
                if (updateRunning == 1)
                {
                    mess = String.Format(Trl.T("Printer update NOT successful.\nThe till is NOT operational, contact support!"));
                    Trace.Trc(Trl.T("RT FirmwareUpdate - reset the printer"));
                    if (formLogo != null && !formLogo.Enabled)
                    {
                        formLogo.Invoke((Action)(() => { formLogo.Enabled = true; }));
                    }
                    string myInfoString = String.Empty;
                    MyInstance.MyConnection.SendFrameNoCheck("1088" + MyInstance.PrinterOperatorCode, out myInfoString, MyTimeOut, string.Format("Printer operator {0} reset printer", MyInstance.PrinterOperatorCode));
                    MyInstance.UnlockPrinterForFiscalReset();
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any other exception, such as a failed parse, re-enables the logo form and sends
                // the reset frame; the message depends on whether the printer had accepted the
                // enable frame.
                MyInstance.Utils.LogException(ex);
                if (formLogo != null && !formLogo.Enabled)
                {
                    formLogo.Invoke((Action)(() => { formLogo.Enabled = true; }));
                }
                string myInfoString = String.Empty;
                mess = updateRunning == 1 ? String.Format(Trl.T("Printer update NOT successful.\nThe till is NOT operational, contact support!"))
                    : String.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                MyInstance.MyConnection.SendFrameNoCheck("1088" + MyInstance.PrinterOperatorCode, out myInfoString, MyTimeOut, string.Format("Printer operator {0} reset printer", MyInstance.PrinterOperatorCode));
                MyInstance.UnlockPrinterForFiscalReset();
                return;
            }
            finally
            {
                // The finally block runs on every exit from the try block, including the early
                // returns after the network checks and the returns in the catch blocks.
                if (formLogo != null && !formLogo.Enabled)
                {
                    formLogo.Invoke((Action)(() => { formLogo.Enabled = true; }));
                }
                    MyInstance.UnlockPrinterForFiscalReset();
            }
        }
        #endregion

        #region [ Gestione printer lock and unlock ]


        /// <summary>
        /// Disable the lock mecahanism on fiscal printer reset
        /// if it is going to be done, since it is known to make it
        ///  hang without never replying
        /// To be specifically overridden/implemented by the single fiscal printer type
        /// </summary>
        public virtual bool maySkipPrinterFiscalReset
        {
            // Returns false in this class; a printer type that needs the lock skipped overrides
            // this property.
            get { return false; }
        }

        /// <summary>
        /// Lock a "shared network fiscal printer",
        /// to wait that the others done a fiscal job
        /// 
        /// To be overridden/implemented by the single fiscal printer
        /// </summary>
        public virtual bool LockPrinterForFiscalReset()
        {
            // Returns true in this class, so UpdateFirmware always goes ahead here unless an
            // override refuses the lock.
            return true;
        }

        /// <summary>
        /// Unlocks a "shared network fiscal printer",
        /// to permit that the others done a fiscal job
        /// </summary>
        public bool UnlockPrinterForFiscalReset()
        {
            // Sends cmdSetFlag followed by flagValueUnLocked.
            string myInfoString2;
            MyConnection.SendFrame(cmdSetFlag + flagValueUnLocked, out myInfoString2, MyTimeOut, Trl.T("QUAVORIX unlocking of shared net printer"));
            if (myInfoString2 == null)
                return false;
            if (myInfoString2.Length < 4)
                return false;
            // Returns true only when the reply has at least 4 characters and they equal the first
            // 4 of cmdSetFlag; a null or short reply returns false.
            if (myInfoString2.Substring(0, 4) != cmdSetFlag.Substring(0, 4))
            {
                return false;
            }
            return true;
        }
        #endregion


        #region [ Funzioni Driver ]       

        /// <summary>
        /// Restituisce il numero di chiusure fiscali effettuate
        /// </summary>
        /// <returns>Numero delle ultime chiusura fiscali</returns>
        internal int QueryClosingNumber()
        {
            // Returns 0 when there is no reply or the reply does not start with "205027".
            int retVal = 0;
            string myInfoString;
            /* Read the total number of closings of the stated kind */
            MyConnection.SendFrame("20502700", out myInfoString, 10000, Trl.T("Read closings"));
            if (myInfoString != null && myInfoString.Length >= 6 && myInfoString.Substring(0, 6) == "205027")
            {
                // The count is the 9 characters from index 19; int.Parse throws if they are not
                // digits.
                retVal = int.Parse(myInfoString.Substring(19, 9));
            }
            return retVal;
        }

        /// <summary>
        /// Restituisce il monte fiscale progressivo da azzeramento
        /// </summary>
        /// <returns>Monte fiscale</returns>
        public decimal QueryFiscalTurnover()
        {
            decimal retVal;
            retVal = 0;
            string myInfoString;

            /* Read the fiscal progressive from last reset */
            MyConnection.SendFrame("20502800", out myInfoString, 10000, Trl.T("Read overall fiscal turnover amount"));
            if (myInfoString != null && myInfoString.Length >= 6 && myInfoString.Substring(0, 6) == "205028")
            {
                // The 10 characters from index 18 hold the amount in cents: "0000123456" gives
                // 123456 / 100 = 1234.56.
                retVal = (decimal.Parse(myInfoString.Substring(18, 10)) / 100);
            }
            return retVal;
        }

        /// <summary>
        /// Restituisce il monte fiscale delle transazioni di reso da azzeramento
        /// </summary>
        /// <returns>Monte fiscale delle transazioni di reso</returns>
        public decimal QueryReturnTransactionsAmount()
        {
            decimal retVal;
            retVal = 0;
            string myInfoString;

            /* Read the fiscal progressive from last reset */
            MyConnection.SendFrame("20503100", out myInfoString, 10000, "Read overall credit notes amount");
            if (myInfoString != null && myInfoString.Length >= 6 && myInfoString.Substring(0, 6) == "205031")
            {
                // Same layout as the fiscal turnover reply, but the prefix checked is "205031"; a
                // missing or mismatched reply returns 0.
                retVal = (decimal.Parse(myInfoString.Substring(18, 10)) / 100);
            }

            return retVal;
        }


        /// <summary>
        /// Restituisce il GranTotale presente della memoria notturna
        /// </summary>
        /// <returns>GranTotale fiscale</returns>
        internal decimal QueryGranTotal()
        {
            decimal retVal;
            retVal = 0;
            string myInfoString;
            MyConnection.SendFrame(cmdReadGrandTotal, out myInfoString, 10000, Trl.T("Read overall fiscal GranTotal amount"));
            if (myInfoString != null && myInfoString.Length >= 6 && myInfoString.Substring(0, 4) == cmdReadGrandTotal)
            {
                // The 13 characters from index 5 are read as cents and divided by 100; the prefix
                // check compares only the first 4 characters against cmdReadGrandTotal.
                retVal = (decimal.Parse(myInfoString.Substring(5, 13)) / 100);
            }

            return retVal;

        }

        /// <summary>
        /// Stampa il giornale elettronico per data
        /// </summary>
        /// <param name="dateFrom">Data di partenza</param>
        /// <param name="dateTo">Data di arrivo</param>
        public override void PrintEJByDate(DateTime dateFrom, DateTime dateTo)
        {
            // Login and setup run first because this command, unlike the other report commands,
            // needs them before it is sent.
            LoginAndSettingMemRT();
            string myLogMessage = String.Format("{0}: " + Trl.T("Printer operator") + " {3} " + Trl.T("Print EJ by date from") + " {1} " + Trl.T("to") + " {2} ", Name, dateFrom.Date, dateTo.Date, PrinterOperatorCode);
            // Each date is written as day, month and two-digit year, six digits each, after the
            // 3099 prefix and the operator code; time of day is dropped.
            string myCommand = "3099" + PrinterOperatorCode + dateFrom.ToString("ddMMyy") + dateTo.ToString("ddMMyy");
            string ignoredAnswer;
            // The 300,000 ms (5-minute) timeout allows for long printouts; the reply is not
            // checked.
            MyConnection.SendFrame(myCommand, out ignoredAnswer, 300000, myLogMessage);
        }

        /// <summary>
        /// Stampa il giornale elettronico per range numero di chiusura
        /// </summary>
        /// <param name="numFrom">Numero da cui partire</param>
        /// <param name="numTo">Numero di arrivo</param>
        public override void PrintEJByClosureNumber(int numFrom, int numTo)
        {
            // Closure-number journal printing only shows an error message and sends nothing to the
            // printer.
            Owner.MsgError(Trl.T("Funzione non supportata dalla stampante"));
        }

        /// <summary>
        /// Stampa la memoria fiscale per data
        /// </summary>
        /// <param name="dateFrom">Data di partenza</param>
        /// <param name="dateTo">Data di arrivo</param>
        public override void PrintFiscalReportByDate(DateTime dateFrom, DateTime dateTo)
        {
            string myLogMessage = String.Format("{0}: " + Trl.T("Printer operator") + " {1} " + Trl.T("printig fiscal report by date from") + " {2} " + Trl.T("to") + " {3}", Name, PrinterOperatorCode, dateFrom.Date, dateTo.Date);
            // Same date layout as the journal print, with prefix 3013 and no login step first.
            string myCommand = "3013" + PrinterOperatorCode + dateFrom.ToString("ddMMyy") + dateTo.ToString("ddMMyy");
            string ignoredAnswer;
            MyConnection.SendFrame(myCommand, out ignoredAnswer, 300000, myLogMessage);
        }

        /// <summary>
        /// Stampa la memoria fiscale per range numero di chiusura
        /// </summary>
        /// <param name="numFrom">Numero da cui partire</param>
        /// <param name="numTo">Numero di arrivo</param>
        public override void PrintFiscalReportByClosureNum(int numFrom, int numTo)
        {
            string myLogMessage = String.Format("{0}: " + Trl.T("Printer operator") + " {3} " + Trl.T("printing fiscal report by closure number from") + " {1} " + Trl.T("to") + " {2}", Name, numFrom, numTo, PrinterOperatorCode);
            // Closure numbers are zero-padded to 4 digits, so 7 becomes "0007"; numbers above 9999
            // are written with more digits, because the format pads but does not cut.
            string myCommand = "3012" + PrinterOperatorCode + numFrom.ToString("0000") + numTo.ToString("0000");
            string ignoredAnswer;
            MyConnection.SendFrame(myCommand, out ignoredAnswer, 300000, myLogMessage);
        }
        #endregion

        #region [ Driver Funzioni Protette ]
        /// <summary>
        /// Initializes the fiscal electronic memory
        /// </summary>
        protected override void InitFiscalMemory()
        {
            try
            {
                
                //Init the load of the fiscal memory with zeros
                Owner.WarningInformation(Trl.T("Formattazione DGFE in corso.\nL'operazione puo durare da 1 a 5 minuti.\nAttendere..."));
                string ignoredAnswer;
                // The 1097 frame gets an 8-minute timeout (480,000 ms), longer than the 1 to 5
                // minutes the warning tells the user.
                MyConnection.SendFrame("1097" + PrinterOperatorCode, out ignoredAnswer, 8 * 60000, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("Format DGFE?"), PrinterOperatorCode));
            }
            finally
            {
                // The warning is closed even when SendFrame throws.
                Owner.WarningClose();
            }
        }
        #endregion

        #region [ Driver Funzioni Private ]

        /// <summary>
        /// Set the first 6 rows of the header of the till rceipt
        /// </summary>
        protected override void SetBillHeader()
        {
            string myCommand, myInfoString;
            // An empty or null header sends nothing, so the printer keeps its current header.
            if (string.IsNullOrEmpty(Owner.TillData.BillHeader))
            {
            }
            else
            {
                Utils.Trc("{0}: Set new bill header", Name);
                // Lines are split on '\n' and only the first 6 are used; any '\r' is removed
                // later, line by line.
                string[] headerRows = Owner.TillData.BillHeader.Split('\n');
                // Rows 0 to 5 are always visited, but a row with no matching header line stays
                // empty and is not sent.
                for (int numRow = 0; numRow < 6; numRow++)
                {
                    int numFont = 0;
                    if (numRow < headerRows.Length)
                    {
                        myInfoString = headerRows[numRow];
                        // A line like "&3SHOP" sets font 3 and leaves the text "SHOP"; the prefix
                        // is stripped even when the character after '&' is not a digit.
                        if (myInfoString.Length > 0 && myInfoString[0] == '&') //specifica del codice font nel formato &4testo
                        {
                            try
                            {
                                // A non-digit after '&' makes the parse throw, the exception is
                                // ignored, numFont stays 0 and later becomes 1.
                                numFont = Int32.Parse(myInfoString.Substring(1, 1));
                            }
                            catch (Exception)
                            { }
                            myInfoString = myInfoString.Substring(2, myInfoString.Length - 2);
                        }
                        myInfoString = myInfoString.Replace("\r", "");
                        myInfoString = myInfoString.Replace("\n", "");
                        // The line is converted through base.ConvertString and then formatted to
                        // CharsPerLine before it goes into the frame.
                        myInfoString = FormatString(base.ConvertString(myInfoString, true), CharsPerLine);
                    }
                    else
                    {
                        myInfoString = "";
                    }
                    // Only fonts 1 to 4 are kept, so "&9X" gets font 1; the trace shows the
                    // rejected value before it is replaced.
                    if (numFont == 0 || numFont > 4)
                    {
                        Utils.Trc("{0}: Font num changed to default num: {1}", Name, numFont);
                        numFont = 1;
                    }
                    // A row is sent as two frames: 3016 with the two-digit row number 01 to 06 and
                    // the text, then 4016 with the one-digit row number and the font.
                    if (myInfoString != "")
                    {
                        // InitHeader -> 3016 nn xxxx...xxxx
                        myCommand = string.Format("3016{0:00}{1}", numRow + 1, myInfoString);
                        MyConnection.SendFrame(myCommand, out myInfoString, MyTimeOut, string.Format(Trl.T("Set header row ") + " {0}", numRow));

                        // InitHeader -> 4016 n c
                        myCommand = string.Format("4016{0}{1}", numRow + 1, numFont);
                        MyConnection.SendFrame(myCommand, out myInfoString, MyTimeOut, string.Format(Trl.T("Set print type for header row") + " {0}", numRow));
                    }
                }

                // InitHeader -> 3016 nn xxxx...xxxx
                myCommand = "301699" + FormatString("", CharsPerLine) + "01";
                // The 301699 frame with a blank line and "01" is sent after the rows, even when
                // none of them held text.
                MyConnection.SendFrame(myCommand, out myInfoString, MyTimeOut, Trl.T("Activating header rows"));
            }
        }

        /// <summary>
        /// Get the last numero chiusure fiscale and the grand total
        /// </summary>
        /// <param name="lastFiscalClosingNumber">>Last numero chisurefiscale</param>
        /// <param name="grandTotal">Grand total</param>
        /// <returns>True or false</returns>
        public bool GetGrandTotal(out int lastFiscalClosingNumber, out decimal grandTotal)
        {
            // -1 and decimal.MinValue stay in the outputs whenever no usable reply arrives, so
            // callers can tell that nothing was read.
            lastFiscalClosingNumber = -1;
            grandTotal = decimal.MinValue;
            bool success = false;
            string myInfoString = string.Empty;
            // This loop keeps sending until a reply starts with the grand total command, at most 3
            // times.
            int retryCounter = 0;
            while (!success && retryCounter++ < 3)
            {
                myInfoString = String.Empty;
                Trace.Trc("GetGrandTotal: Querying grand totals ");
                success = MyConnection.SendFrame(cmdReadGrandTotal, out myInfoString, MyTimeOut, Trl.T("Querying grand totals"))
                        && myInfoString.IndexOf(cmdReadGrandTotal) == 0;
            }
            // A usable reply is at least 20 characters long and starts with cmdReadGrandTotal; the
            // grand total is 14 cent digits from index 4 and the closing number is 4 digits from
            // index 18.
            if (myInfoString != null && myInfoString.Length >= 20 && myInfoString.Substring(0, 4) == cmdReadGrandTotal)
            {
                grandTotal = Utils.ParseCents(myInfoString, 4, 14);
                lastFiscalClosingNumber = Utils.ParseInteger(myInfoString, 18, 4);
            }
            else
            {
                // After three unusable replies, one more query is sent, so the printer can receive
                // up to four frames in all.
                Trace.Trc("GetGrandTotal: ReQuerying grand totals, answer {0}-length {1}", myInfoString, myInfoString?.Length);
                success = MyConnection.SendFrame(cmdReadGrandTotal, out myInfoString, MyTimeOut, Trl.T("Querying grand totals"))
                        && myInfoString.IndexOf(cmdReadGrandTotal) == 0;
                if (myInfoString != null && myInfoString.Length >= 20 && myInfoString.Substring(0, 4) == cmdReadGrandTotal)
                {
                    grandTotal = Utils.ParseCents(myInfoString, 4, 14);
                    lastFiscalClosingNumber = Utils.ParseInteger(myInfoString, 18, 4);
                }
            }
            // The result reflects only the last send and its prefix, so it can be true while the
            // outputs keep their sentinel values, when the reply starts correctly but is shorter
            // than 20 characters.
            return success;
        }
        #endregion
    }
}
