/*
 * Runs the fiscal printer's end-of-day closing and then checks whether a scheduled firmware update
 * should start. EndOfDayClosing takes the printer's fiscal-reset lock and reads totals by sending
 * request frames over MyConnection into a FiscalPrinterClosingData. Unless
 * maySkipPrinterFiscalReset is set, it sends the closing frame, then reads back the closing number
 * and journal state and reprograms date, time and header. Its finally block releases the lock,
 * calls UpdateFirmwareProcedure and, on some firmware levels, checks the VAT table mapping.
 * UpdateFirmwareProcedure is guarded by lockObj and combines database rows, printer status replies
 * and a serialized attempt count to decide whether to call UpdateFirmware.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Serialization;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using QUAVORIX.FrontEnd.Devices.Interfaces;
using QUAVORIX.FrontEnd.Devices.SharedInterfaces;
using QUAVORIX.FrontEnd.DataClasses;
using QUAVORIX.Serialization;

using QUAVORIX.Debug;
using QUAVORIX.Translation;

using QUAVORIX.Utilities;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using QUAVORIX.FrontEnd.UserInterface.Controls;
using QUAVORIX.DbHelper;
using System.Linq;
using System.Security.Principal;
using FiscalPrinterEpsonFP90III.Enums;

namespace FiscalPrinterEpsonFP90III
{
    public partial class FiscalDevice: FiscalPrinterBase, IDrawer, IDisplay, ISlipPrinter, IDisposable
    {
        /// <summary>
        /// Each pass of the loop tries to take the fiscal-reset lock. A pass that gets the lock
        /// either returns the closing data or lets an exception out, so only passes that fail to
        /// get the lock reach the wait at the bottom of the loop.
        /// </summary>
        public override FiscalPrinterClosingData EndOfDayClosing()
        {
            Utils.Trc("{0}: EndOfDayClosing", Name);
            // i_retry counts passes that failed to get the lock. The prompt at the bottom can
            // reset it, so the loop can run past ten passes for as long as the user keeps agreeing
            // to go on.
            int i_retry = 0;

            while (i_retry < 10)
            {
                // This is set again on every pass because both the finally block and the exit path
                // clear it.
                endOfDayClosing = true;
                MyInstance.InternalOwner.WarningInformation("Chiusura in corso, aspettare");
                if (LockPrinterForFiscalReset())
                {
                    FiscalPrinterClosingData fclosing = new FiscalPrinterClosingData();
                    try
                    {
                        string answer;
                        bool sent;
                        DataTable dt;

                        // The same firmware condition appears twice again below. The sums below
                        // read dataXML, which GetDataXML fills only under this condition, so
                        // all three must stay identical. decimal.Parse throws on a CpuSwRelease
                        // that isn't a plain invariant-culture number.
                        if (!string.IsNullOrEmpty(MyInstance.TRType) &&
                            ((MyInstance.TRType == "M" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.04m) ||
                            (MyInstance.TRType == "I" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 06.04m)))
                        { 
                            GetDataXML();
                        }


                        fclosing.SerialNumber = SerialNumber;
                        // The serial number and last bill number are taken before any closing
                        // frame is sent, so they describe the day being closed.
                        fclosing.FiscalBillsPrinted = GetLastBillNumber(false);

                        if (MyInstance.MainStatus != MainStatus.NotAvailable)
                        {
                            // FiscalTotalVoids is a field filled through out. It is read only when
                            // the main status is not NotAvailable; otherwise it keeps whatever
                            // value it had before.
                            MyInstance.GetFiscalTotalVoids(out FiscalTotalVoids);
                        }
                        
                        fclosing.TurnoverAmount = QueryFiscalTurnover();
                        
                        // A reply is used only if its first six characters match the request code
                        // without its last two digits. The amount is read from the ten characters
                        // at offset 18, in hundredths. For example, "0000012345" becomes 123.45.
                        MyConnection.SendFrame("20500200", out answer, 10000, Trl.T("Read overall refunds amount"));
                        if (answer != null && answer.Length >= 6 && answer.Substring(0, 6) == "205002")
                        {
                            fclosing.RefundsAmount = decimal.Parse(answer.Substring(18, 10)) / 100;
                        }
                        
                        MyConnection.SendFrame("20500600", out answer, 10000, Trl.T("Read overall discounts amount"));
                        if (answer != null && answer.Length >= 6 && answer.Substring(0, 6) == "205006")
                        {
                            fclosing.DiscountsAmount = decimal.Parse(answer.Substring(18, 10)) / 100;
                        }
                        
                        MyConnection.SendFrame("20503100", out answer, 10000, Trl.T("Read overall credit notes amount"));
                        if (answer != null && answer.Length >= 6 && answer.Substring(0, 6) == "205031")
                        {
                            // Credit note replies carry a count in the ten characters at offset 8,
                            // followed by the amount at offset 18, which is also in hundredths.
                            fclosing.ReturnTransactions = int.Parse(answer.Substring(8, 10));
                            fclosing.ReturnTransactionsAmount = decimal.Parse(answer.Substring(18, 10))/100;
                        }
                        
                        // CollectedAmount sums four families of payment slots with different index
                        // ranges: 1–5, 0–6, 0–10 and 0–6. A slot whose reply does not echo its
                        // code adds nothing.
                        fclosing.CollectedAmount = 0;

                        for (int i = 1; i <= 5; i++)
                        {
                            // The slot index is formatted as two digits, so i = 3 sends
                            // "20502903". This family uses SendFrameNoCheck, while the next three
                            // families use SendFrame.
                            MyConnection.SendFrameNoCheck("205029" + string.Format("{0:00}", i), out answer, 10000, string.Format(Trl.T("Read overall cash payments") + " {0}", i));
                            if (answer != null && answer.Length >= 6 && answer.Substring(0, 6) == "205029")
                            {
                                fclosing.CollectedAmount += decimal.Parse(answer.Substring(18, 10)) / 100;
                            }
                        }

                        for (int i = 0; i <= 6; i++)
                        {
                            MyConnection.SendFrame("205017" + string.Format("{0:00}", i), out answer, 10000, string.Format(Trl.T("Read overall cheques payments") + " {0}", i));
                            if (answer != null && answer.Length >= 6 && answer.Substring(0, 6) == "205017")
                            {
                                fclosing.CollectedAmount += decimal.Parse(answer.Substring(18, 10)) / 100;
                            }
                        }

                        for (int i = 0; i <= 10; i++)
                        {
                            MyConnection.SendFrame("205018" + string.Format("{0:00}", i), out answer, 10000, string.Format(Trl.T("Read overall credit cards payments") + " {0}", i));
                            if (answer != null && answer.Length >= 6 && answer.Substring(0, 6) == "205018")
                            {
                                fclosing.CollectedAmount += decimal.Parse(answer.Substring(18, 10)) / 100;
                            }
                        }

                        for (int i = 0; i <= 6; i++)
                        {
                            MyConnection.SendFrame("205012" + string.Format("{0:00}", i), out answer, 10000, string.Format(Trl.T("Read overall currency payments") + " {0}", i));
                            if (answer != null && answer.Length >= 6 && answer.Substring(0, 6) == "205012")
                            {
                                fclosing.CollectedAmount += decimal.Parse(answer.Substring(18, 10)) / 100;
                            }
                        }

                        // Ticket payments are summed over slots 1–10 into NonCollectedAmount. They
                        // wait MyTimeOut instead of the fixed 10000 used above.
                        fclosing.NonCollectedAmount = 0;
                        for (int i = 1; i <= 10; i++)
                        {
                            MyConnection.SendFrameNoCheck("205019" + string.Format("{0:00}", i), out answer, MyTimeOut, string.Format(Trl.T("Read overall ticket payments") + " {0}", i));
                            if (answer != null && answer.Length >= 6 && answer.Substring(0, 6) == "205019")
                            {
                                fclosing.NonCollectedAmount += decimal.Parse(answer.Substring(18, 10)) / 100;
                            }
                        }
                        if (!string.IsNullOrEmpty(MyInstance.TRType) &&
                            ((MyInstance.TRType == "M" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.04m) ||
                            (MyInstance.TRType == "I" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 06.04m)))
                        {
                            // Three dataXML values are added to the non-collected total.
                            // BuoniMonouso is also added to the turnover, so it counts in both
                            // totals.
                            fclosing.NonCollectedAmount = fclosing.NonCollectedAmount + dataXML.BuoniMonouso + 
                                                          dataXML.NonRiscossoSegueFattura + dataXML.NonRiscossoBeniServizi;
                            
                            fclosing.TurnoverAmount = fclosing.TurnoverAmount + dataXML.BuoniMonouso; 
                        }


                        // The closing number is read before the closing frame is sent. It is
                        // incremented after sending, so that it predicts the number of the new
                        // closing.
                        int closingNum = QueryClosingNumber();

                        

                            
                        // When skipping is allowed, no closing frame is sent and closingNum stays
                        // at the current number. The fallback after the polling loop then reports
                        // the existing closing.
                        if (!maySkipPrinterFiscalReset)
                        {
                            string resultFrame;
                            // string.Format has no arguments here, so it returns the query text
                            // unchanged.
                            var queryClosingMode = string.Format(@"select rt_financial_report_on_closing from rt_setup where id = 1");

                            int closingmode = 0;

                            // A missing rt_setup row behaves like mode 1 and sends "3002". Any
                            // value other than 1 sends "3001". The result in sent is not checked.
                            dt = BL.DB.ExecuteDataTable(queryClosingMode);
                            if (dt.Rows.Count > 0)
                            {
                                closingmode = QUAVORIX.DbHelper.SafeConvert.ToInt32(dt.Rows[0]["rt_financial_report_on_closing"]);

                                if (closingmode == 1)
                                {
                                    sent = MyConnection.SendFrame("3002" + PrinterOperatorCode, out resultFrame, 20000,
                                        string.Format(@Trl.T("Print operator") + " {0} " + Trl.T("Closing shift"), PrinterOperatorCode));
                                }
                                else
                                {
                                    sent = MyConnection.SendFrame("3001" + PrinterOperatorCode, out resultFrame, 20000,
                                       string.Format(@Trl.T("Print operator") + " {0} " + Trl.T("Closing shift"), PrinterOperatorCode));
                                }
                            } 
                            else
                            {
                                sent = MyConnection.SendFrame("3002" + PrinterOperatorCode, out resultFrame, 20000,
                                    string.Format(@Trl.T("Print operator") + " {0} " + Trl.T("Closing shift"), PrinterOperatorCode));

                            }


                            // The value is incremented once the frame has been sent. For example,
                            // 41 read before the closing becomes a predicted 42.
                            closingNum++;
                        }

                        // This polls up to 6 times for a non-zero closing number. If every reply
                        // is 0, the value predicted above is used instead.
                        for (int i = 0; i <= 5; i++)
                        {
                            // The polls run back to back with no pause between them.
                            fclosing.ClosingNum = QueryClosingNumber();
                            if (fclosing.ClosingNum > 0)
                                break;
                        }
                        if (fclosing.ClosingNum == 0)
                            fclosing.ClosingNum = closingNum;

                        Thread.Sleep(2000);
                        // Both journal values are written straight into the closing data fields
                        // through out parameters.
                        CheckElectronicJournal(out fclosing.JournalClosingsAvailable,out fclosing.JournalLinesAvaliable);
                                             
                        // The printer's clock and bill header are reprogrammed after the closing,
                        // before the data is returned.
                        SetDateTime();
                        SetBillHeader();

                        serializatorFileName = BL.DB.LocalDbDirectory + "RetryUpdFrmw.xml";
                        // This writes 0 as the stored attempt count. UpdateFirmwareProcedure reads
                        // its count from RetryUpdFrmw.xml in the local database directory, and a
                        // count of 0 passes its attempt test whatever the retry settings are.
                        serializator.Serialize(MyInstance.serializatorFileName, 0);

                        // The finally block runs before the caller receives this value, so the
                        // firmware check, the MyTimeOut wait and the VAT check all delay the
                        // return.
                        return fclosing;
                    }
                    finally
                    {
                        // The finally block also runs when any step above throws. The lock is
                        // released first, then the firmware check runs, then the closing flag and
                        // warning are cleared.
                        UnlockPrinterForFiscalReset();
                        // UpdateFirmwareProcedure returns at once if another caller holds lockObj,
                        // so it may do nothing here.
                        UpdateFirmwareProcedure(BL);
                        endOfDayClosing = false;
                        MyInstance.InternalOwner.WarningClose();


                        
                        Thread.Sleep(MyTimeOut);
                        // This is the same firmware condition used for GetDataXML. Only those
                        // printers go on to the VAT table check.
                        if (!string.IsNullOrEmpty(MyInstance.TRType) &&
                            ((MyInstance.TRType == "M" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.04m) ||
                            (MyInstance.TRType == "I" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 06.04m)))
                        {
                            if (!string.IsNullOrEmpty(MyInstance.IPAddress))
                            {
                                int vatState = 0;
                                Trace.Trc("Try to check Vat Table");
                                // Only negative results are acted on. The values -1, -2 and -3
                                // have their own messages, and any other negative value only
                                // refreshes isTR and traces.
                                vatState = VatConverter.CheckVatMap(BL);

                                if (vatState < 0)
                                {
                                    Trace.Trc("Wrong RT Table");
                                    bool dailyOpen;
                                    int numberOfSentFiles, numberOfOldFiles, numberOfRejectedFiles;
                                    // isTR is refreshed here. It becomes true only if the status
                                    // call succeeds and SubStatus is not NotAvailable.
                                    MyInstance.isTR = FiscalTelematicRecorder.GetTRStatus(MyInstance.MyConnection, MyInstance.PrinterOperatorCode, out dailyOpen, out numberOfSentFiles, out numberOfOldFiles, out numberOfRejectedFiles) &&                                                                                                                                               
                                                      MyInstance.SubStatus != SubStatus.NotAvailable;
                                    
                                    Trace.Trc($"isTelematicRecorder: {MyInstance.isTR} dailyOpen {dailyOpen}");

                                    // While the fiscal day is open, the code only shows messages,
                                    // and only when isTR is true. Once the day is closed, it
                                    // rebuilds the tables whatever vatState is.
                                    if (dailyOpen)
                                    {
                                        if (MyInstance.isTR)
                                        {
                                            if (vatState == -1)
                                            {
                                                Trace.Trc($"-------------------------------RT Table NULL, login not allowed------------------------------");
                                                Trace.Trc(Trl.T("RT Table null, push the botton RT Recover to rebuild RT table"));
                                                MyInstance.InternalOwner.MsgInfo(Trl.T("RT Table null, push the botton RT Recover to rebuild RT table"));
    
                                            }
                                            else if (vatState == -2)
                                            {
                                                MyInstance.InternalOwner.MsgInfo(Trl.T("Tabelle IVA incongruenti, contattare l'assistenza!!!"));
                                            }
                                            else if (vatState == -3)
                                            {
                                                // For -3, the message appears only if some table
                                                // date is set and is not in the future. The break
                                                // limits it to one message.
                                                foreach (var table in VatConverter.vatsQuavorixRTTableDate)
                                                {
                                                    if (table.Value != null && table.Value <= DateTime.Now)
                                                    {
                                                        MyInstance.InternalOwner.MsgInfo(Trl.T("Tabelle IVA incongruenti, contattare l'assistenza!!!"));
                                                        break;
                                                    }
                                                }

                                            }
                                        }
                                    }
                                    else
                                    {
                                        Trace.Trc($"-------------------------------Wrong RT Table, daily close Rebuild------------------------------");
                                        // The rebuild does not depend on isTR or on which negative
                                        // value came back.
                                        VatConverter.RebuilIVAs(BL);
                                        MyInstance.InternalOwner.MsgInfo(Trl.T("Tabelle IVA correttamente programmate"));
                                    }

                                }
                            }
                        }
                    }
                }

                // Only passes that failed to get the lock reach this point. Each one waits 60
                // seconds plus MyTimeOut, so ten failed passes take over ten minutes.
                MyInstance.InternalOwner.WarningInformation("La stampante è occupata, aspetto 1 min");
                Thread.Sleep(60000);
                MyInstance.InternalOwner.WarningClose();
                Thread.Sleep(MyTimeOut);
                // The question is asked on the pass where i_retry is 9. If the user answers yes,
                // the code forces the lock free and resets the counter to 0. The increment below
                // then makes it 1, so the next question comes nine passes later.
                if (i_retry == 9 && Owner.MsgQuestion("Risulta che la stampante fiscale sia in fase di stampa della chiusura, ma potrebbe essere in uno stato di blocco.\nVolete procedere con la chiusura da questa postazione?"))
                {
                    i_retry = 0;
                    UnlockPrinterForFiscalReset();
                }
                i_retry++;
            }
            // The loop ends only after a "no" or a missing answer takes i_retry to 10. The flag
            // and warning are cleared before the exception is thrown.
            endOfDayClosing = false;
            MyInstance.InternalOwner.WarningClose();
            throw new ApplicationException("Could not acquire printer lock to perform fiscal printer reset!");
        }

        /// <summary>
        /// This checks whether a scheduled firmware update is due for this till and starts it. Only
        /// one run can be active at a time because of lockObj. Every return path must release
        /// lockObj exactly once: the early exits release it themselves, and the rest reach the end.
        /// </summary>
        public void UpdateFirmwareProcedure(BLogic _bLogic)
        {
            Trace.Trc(Trl.T("RT FirmwareUpdate - Start checking firmware update"));
            string mess = string.Empty;
            // TryEnter does not wait. A second concurrent call traces and returns at once without
            // touching lockObj.
            if (!Monitor.TryEnter(lockObj))
            {
                Trace.Trc(Trl.T("RT FirmwareUpdate - acquire monitor error, exit"));
                return;
            }
            else
            {
                Trace.Trc(Trl.T("RT FirmwareUpdate - acquire monitor ok"));
            }

            if (MyInstance == null)
            {
                Trace.Trc(Trl.T("RT FirmwareUpdate - RT not instantiated, exit"));
                Monitor.Exit(lockObj);
                Trace.Trc(Trl.T("RT FirmwareUpdate - exit - release monitor"));
                return;
            }

            if (MyInstance.MainStatus == Enums.MainStatus.NotAvailable)
            {
                Trace.Trc(Trl.T("RT FirmwareUpdate - status RT not in service, exit"));
                Monitor.Exit(lockObj);
                Trace.Trc(Trl.T("RT FirmwareUpdate - exit - release monitor"));
                return;
            }

            // When BL is not set, the printer is first initialized with the caller's business
            // logic. BL is used from here on.
            if (BL == null)
            {
                MyInstance.InitPrinter(_bLogic);
            }

            // Like the other early exits, this releases lockObj itself before returning.
            if (BL.PM.IsPluginDisabled(this))
            {
                Trace.Trc(Trl.T("RT FirmwareUpdate - plugin disabled, exit"));
                Monitor.Exit(lockObj);
                Trace.Trc(Trl.T("RT FirmwareUpdate - exit - release monitor"));
                return;
            }

            if (MyInstance.isTR)
            {
                DbRtTillsUpd updTable = null;
                DbRtSetup rtTable = null;
                string query = string.Empty;
                try
                {
                    // A value of 0 in the till row disables the update for this till and exits
                    // early.
                    query = string.Format("select rt_till_frmw_update from tills where id = {0}", BL.DB.Till.ID);

                    int tillFrwUpd = 0;

                    tillFrwUpd = QUAVORIX.DbHelper.SafeConvert.ToInt32(BL.DB.ExecuteScalar(query));                                       

                    if (tillFrwUpd == 0)
                    {
                        Trace.Trc(Trl.T("RT FirmwareUpdate - Till update firmware disabled on till {0}, exit", BL.DB.Till.ID));
                        // The monitor is released before the return. The finally block below still
                        // writes its exit trace.
                        Monitor.Exit(lockObj);
                        Trace.Trc(Trl.T("RT FirmwareUpdate - exit - release monitor"));
                        return;
                    }
                    else
                    {
                        Trace.Trc(Trl.T("RT FirmwareUpdate - Till update firmware enabled on till_id {0}", BL.DB.Till.ID));
                    }
                    
                    query = string.Format("select * from rt_tills_upd where till_id = {0}", BL.DB.Till.ID);

                    DateTime updDate;
                    int updStart, updEnd;
                    string desiredVersion = string.Empty;
                    int desiredBuild = 0;
                    int enabledRetryOnError = 0;
                    int retryOnErrorInterval = 0;
                    int retryOnErrorNumber = 0;

                    // There is at most one schedule row per till here. A null row skips the update
                    // and reaches the normal release at the end.
                    updTable = BL.DB.SelectObject<DbRtTillsUpd>(query, false);

                    if (updTable != null)
                    {
                        updDate = updTable.UpdDate;
                        updStart = updTable.UpdStart;
                        updEnd = updTable.UpdEnd;
                        // A missing version becomes "0.0", which parses as 0. It is then never
                        // greater than the printer's version, so only desiredBuild can trigger an
                        // update.
                        desiredVersion = updTable.UpdNewVersion == null ? "0.0" : updTable.UpdNewVersion;
                        desiredBuild = updTable.UpdNewBuild;

                        query = string.Empty;
                        query = string.Format("select * from rt_setup where id = 1");

                        rtTable = BL.DB.SelectObject<DbRtSetup>(query, false);

                        if (rtTable != null)
                        {
                            // The retry settings come from the rt_setup row with id 1.
                            // enabledRetryOnError must be exactly 1 for retries to count.
                            enabledRetryOnError = rtTable.RTRetryUpd;
                            retryOnErrorInterval = rtTable.RTTimeoutUpd;
                            retryOnErrorNumber = rtTable.RTNumRetryUpd;
                            

                            // The date and the minutes are taken from two separate reads of
                            // BL.SystemTime.
                            DateTime systemDate = BL.SystemTime;
                            // This is minutes since midnight; for example, 14:30 gives 870.
                            // updStart and updEnd use the same unit, as the traces below
                            // show; for example, 120–240 means 02:00–04:00. The window is
                            // inclusive, and a window with start > end never matches.
                            int systemMinutes = BL.SystemTime.Hour * 60 + BL.SystemTime.Minute;

                            string frame = string.Empty;

                            // GetTRInfo fills frame with the 1138 reply, and its fields are read
                            // by fixed position.
                            FiscalTelematicRecorder.GetTRInfo(MyInstance.MyConnection, out frame);

                            // If the 1138 reply is bad, these blocking defaults are never used,
                            // because the else branch below skips the update.
                            bool dailyOpen = true;
                            bool demoFlag = true;
                            int buildNumber = 0;

                            if (frame != null && frame.StartsWith("1138"))
                            {
                                // The day is taken as open when the digit at offset 11 is above 0.
                                // The demo flag is the character at offset 42, and the build is
                                // the four digits at offset 37. For example, "0" at offset 11
                                // means closed.
                                dailyOpen = int.Parse(frame.Substring(11, 1)) > 0;
                                demoFlag = QUAVORIX.DbHelper.SafeConvert.ToBoolean(frame.Substring(42, 1));
                                buildNumber = int.Parse(frame.Substring(37, 4));

                                string shortFirmware = string.Empty;

                                frame = string.Empty;

                                // An open transaction with data stops the procedure. lockObj is
                                // released here without the release trace, but the finally trace
                                // still runs.
                                if (_bLogic.CurrentTransaction != null && _bLogic.CurrentTransaction.HasDataDefined)
                                {
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - (CurrentTransaction != null): True - Skip firmware update procedure (by timer)"));
                                    Monitor.Exit(lockObj);
                                    return;
                                }

                                MyInstance.MyConnection.SendFrameNoCheck("1074" + MyInstance.PrinterOperatorCode, out frame, MyTimeOut,
                                    string.Format("Printer operator {0} ask printer status", MyInstance.PrinterOperatorCode));

                                // The status reply must echo 1074 and be longer than 19 characters
                                // before offsets 6–10 and 16 are read.
                                if (frame != null && frame.StartsWith("1074") && frame.Length > 19)
                                {
                                    // The two fields are reset only when the character at offset
                                    // 16 is '0'. Otherwise they keep their earlier values.
                                    if (frame[16] == '0')
                                    {
                                        MaxRetrycounter = 1;
                                        FlagRispostaNear = false;
                                    }
                                    // Five characters at offset 6 are parsed as an
                                    // invariant-culture decimal, so "06.04" becomes 6.04. A value
                                    // that cannot be parsed throws in the traces below and goes to
                                    // the catch block.
                                    shortFirmware = frame.Substring(6, 5);

                                    Trace.Trc(Trl.T("RT UpdateFirmware"));

                                    Trace.Trc(Trl.T("RT FirmwareUpdate - scheduled date: {0}", updDate.ToString("ddMMyyyy")));
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - check start time {0:00}:{1:00}", updStart / 60, updStart % 60));
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - check end time {0:00}:{1:00}", updEnd / 60, updEnd % 60));
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - system date {0}", systemDate));
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - actual firmWare {0}", shortFirmware));
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - actual firmWare > 6.00? {0}", decimal.Parse(shortFirmware, CultureInfo.InvariantCulture) >= 06.00m));
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - desired version {0}", desiredVersion));
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - actual build number ? {0}", buildNumber));
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - desired build {0}", desiredBuild));
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - dailyOpen == false? {0}", !dailyOpen));
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - flag demo == false? {0}", !demoFlag));
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - (scheduled date) <= (system date)? {0}", updDate <= systemDate));
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - (check start time <= system minutes <= check end time)? {0}", updStart <= systemMinutes && systemMinutes <= updEnd));
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - desired version > actual firmWare? {0}", decimal.Parse(desiredVersion, CultureInfo.InvariantCulture) > decimal.Parse(shortFirmware, CultureInfo.InvariantCulture)));
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - desired build number > actual build? {0}", desiredBuild > buildNumber));
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - Retry on error enabled? {0}", enabledRetryOnError == 1));
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - NumRetry on error {0}", retryOnErrorNumber));

                                    serializatorFileName = BL.DB.LocalDbDirectory + "RetryUpdFrmw.xml";
                                    // A missing or empty file deserializes to null, which is
                                    // treated as 0 attempts.
                                    object savedAttempts = serializator.Deserialize(serializatorFileName);

                                    int tentativo = 0;

                                    if (savedAttempts != null)
                                    {
                                        tentativo = QUAVORIX.DbHelper.SafeConvert.ToInt32(savedAttempts);
                                    }

                                    Trace.Trc(Trl.T("RT FirmwareUpdate - attempts already made {0}", tentativo));




                                    // All of these must hold: firmware at least 6.00, day closed,
                                    // not demo, the scheduled date reached, the current minute
                                    // inside the window, and a newer version or build. The attempt
                                    // test is true when the count is 0, or when it is at most
                                    // retryOnErrorNumber with retry enabled. For example, 2
                                    // attempts with a limit of 3 pass only if enabledRetryOnError
                                    // is 1.
                                    if (decimal.Parse(shortFirmware, CultureInfo.InvariantCulture) >= 06.00m &&
                                        (dailyOpen == false && demoFlag == false) &&
                                        (updDate <= systemDate && updStart <= systemMinutes && systemMinutes <= updEnd) &&
                                        (decimal.Parse(desiredVersion, CultureInfo.InvariantCulture) > decimal.Parse(shortFirmware, CultureInfo.InvariantCulture) ||
                                        (desiredBuild > buildNumber)) &&
                                        (tentativo == 0 || tentativo <= retryOnErrorNumber && enabledRetryOnError == 1))
                                    {
                                        Trace.Trc(Trl.T("RT FirmwareUpdate - conditions verified, proceed with the firmware update"));
                                        // mess is filled by reference and shown only after the
                                        // monitor is released, at the end.
                                        UpdateFirmware(updTable, rtTable, tentativo, ref mess);
                                    }
                                    else
                                    {
                                        Trace.Trc(Trl.T("RT FirmwareUpdate - firmware update conditions not verified, exit"));
                                    }
                                }
                                else
                                {
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - errors get printer status (1074), do not proceed with the firmware update"));
                                }
                            }
                            else
                            {
                                Trace.Trc(Trl.T("RT FirmwareUpdate - errors rt status (1138), do not proceed with the firmware update"));
                            }
                        }
                        else
                        {
                            Trace.Trc(Trl.T("RT FirmwareUpdate - rt_setup empty, do not proceed with the firmware update"));
                        }
                    }
                    else
                    {
                        Trace.Trc(Trl.T("RT FirmwareUpdate - rt_tills_upd Empty, do not proceed with the firmware update"));
                    }
                }
                catch(Exception ex)
                {
                    // The catch block logs the exception and releases lockObj. It then sends the
                    // 1088 frame without checking the reply. Its return skips the release at the
                    // end and the display of mess.
                    MyInstance.Utils.LogException(ex);

                    Trace.Trc(Trl.T("RT FirmwareUpdate error - exit"));
                    Monitor.Exit(lockObj);
                    Trace.Trc(Trl.T("RT FirmwareUpdate - exit - release monitor"));

                    //aggiunta restart - reset
                    string result;
                    MyInstance.MyConnection.SendFrameNoCheck("1088" + MyInstance.PrinterOperatorCode, out result, MyTimeOut,
                            string.Format("Printer operator {0} reset printer", MyInstance.PrinterOperatorCode));
                    return;
                }
                finally
                {
                    // This trace runs on every way out of the try block, including the early
                    // returns above and the catch block's return.
                    Trace.Trc(Trl.T("RT FirmwareUpdate - exit"));
                }
            }
            else
            {
                Trace.Trc(Trl.T("RT FirmwareUpdate - the printer is not a RT, exit"));
            }
            // This is the release for every path that did not already release lockObj. The message
            // is shown only afterwards.
            Monitor.Exit(lockObj);
            Trace.Trc(Trl.T("RT FirmwareUpdate - exit - release monitor"));
            // mess is non-empty only when UpdateFirmware filled it. Otherwise nothing is shown.
            if (!string.IsNullOrEmpty(mess))
            {
                MyInstance.InternalOwner.WarningInformation(mess);
            }
        }
    }
}
