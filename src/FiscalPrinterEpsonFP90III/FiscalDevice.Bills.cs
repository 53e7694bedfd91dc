/*
 * Drives a fiscal printer by sending numbered command frames over MyConnection (and
 * MySerialBaseConnection for closing non-fiscal receipts) and reading the echoed replies. It
 * checks the electronic journal, clears any receipt left open, opens, prints and closes non-fiscal
 * receipts, and opens fiscal receipts, including void and refund references for returned goods.
 * Before a fiscal receipt begins, CleanOpenBills resets the per-receipt state (_subtotal, _vatId,
 * payments, afterPaymentTextLine) and calls VoidOpenBills. PrintArticle, PrintReturnedArticle and
 * PrintText then build on that state. After failed commands, the retry loops send the "1074"
 * status query and act on the character at index 19 of its reply. Every status query also updates
 * the static MaxRetrycounter and FlagRispostaNear, which are shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Collections.Specialized;

using QUAVORIX.Debug;
using QUAVORIX.Translation;
using QUAVORIX.Utilities;
using QUAVORIX.DbHelper;
using QUAVORIX.FrontEnd.DataClasses;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.Devices;
using QUAVORIX.FrontEnd.Devices.Interfaces;
using QUAVORIX.FrontEnd.Devices.SharedInterfaces;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using FiscalPrinterEpsonFP90III.DataClasses;

namespace FiscalPrinterEpsonFP90III
{
    public partial class FiscalDevice : FiscalPrinterBase, QUAVORIX.FrontEnd.Devices.Interfaces.IDrawer, QUAVORIX.FrontEnd.Devices.SharedInterfaces.IDisplay, ISlipPrinter, System.IDisposable
    {
        /// <summary>
        /// Sends "1077" and reads the journal status from fixed positions in the reply. Index 6
        /// holds the result, positions 7–8 a percentage and positions 9–16 a line count. Depending
        /// on the result it warns the user, asks whether to format (formatting or throwing), or
        /// returns silently.
        /// </summary>
        void CheckElectronicJournal(out int numClosings, out int numLines)
        {
            // Both outputs start at zero, so a missing reply, or one that does not echo "1077",
            // gives 0 and 0.
            numClosings = 0;
            numLines = 0;

            string res;
            MyConnection.SendFrame("1077" + PrinterOperatorCode, out res, MyTimeOut, Trl.T(string.Format("Printer operator {0} DGFE status query", PrinterOperatorCode)));
            // The length check only guards the four-character echo test. The percentage parse
            // below reads up to index 8, and int.Parse throws on non-digit text.
            if (res != null && res.Length >= 4 && res.Substring(0, 4) == "1077")
            {
                // 1077w+xx+nnnnnnnn+yyy+yyy+zzzzz+kk thw=result, xx=percentage rem, nnnnnnnn=number of lines rem, yyy=last closing saved, yyy=last closing printed, zzzzz=last line saved on e.j., kk=error code
                int percentage = int.Parse(res.Substring(7, 2));
                // The value is 100 minus the two-digit field. For example, "23" at positions 7–8
                // gives numClosings = 77.
                numClosings = 100 - percentage;
                // The eight-digit line count is read only when the reply reaches 17 characters;
                // otherwise numLines stays 0.
                if (res.Length >= 17)
                    numLines = int.Parse(res.Substring(9, 8));
                // Result '0' returns with both outputs already set and shows no message.
                if (res[6] == '0')
                    return;

                if (res[6] == '1')
                {
                    // numClosings is passed as the {0} argument of the warning text, and 20 is
                    // passed to MsgWarning as its second argument.
                    Owner.MsgWarning(Trl.T("Attenzione. Il giornale elettronico ha ancora\nil {0} di spazio disponibile\nPrepararsi alla sostitizione.",numClosings), 20);
                }
                else if (res[6] == '2')
                {
                    // If the user declines formatting, UnrecoverableFiscalException propagates to
                    // the caller and stops whatever operation triggered the check.
                    if(Owner.MsgQuestion("La schede del giornale elettronico deve essere formattata.\nL'operazione impiegherà da 1 a 5 minuti.\nVuoi continuare?"))
                        InitFiscalMemory();
                    else
                        throw new UnrecoverableFiscalException();
                }
                else
                {
                    Owner.MsgWarning(Trl.T("Errore sul giornale elettronico.\nStatus = {0}", res[6]));
                }

            }

        }

        /// <summary>
        /// Delegates to the overload with a null node.
        /// </summary>
        protected override void VoidOpenBills()
        {
            VoidOpenBills(null);
        }

        //Annullo eventuali stati precedenti (Scontrino aperto o Scontrino non fiscale)
        protected void VoidOpenBills(XmlNode xmlFiscalDocument)
        {
            // res carries the outcome of the close-receipt loop below; it starts false so that the
            // loop runs at least once.
            bool res = false;
            string resp;
            // Get Status
            MyConnection.SendFrameNoCheck("1074" + PrinterOperatorCode, out resp, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask printer status"), PrinterOperatorCode));
            // The reply must echo "1074" and have at least 20 characters, because index 19 is
            // read. If the query fails, nothing is voided, but the barcode clearing and the
            // departmentizer reset at the end still run.
            if (resp != null && resp.StartsWith("1074") && resp.Length > 19)
            {
                // Index 16 equal to '0' resets the static retry settings. Every status query in
                // this file repeats this step, and the change applies to all instances.
                if (resp[16] == '0')
                {
                    FiscalDevice.MaxRetrycounter = 1;
                    FiscalDevice.FlagRispostaNear = false;
                }
                // The character at index 19 selects the action. '0', '3', '5' and '7' go through
                // the subtotal, notice lines, void, payment and close sequence. '1' and '4' do
                // nothing. '2' closes a non-fiscal receipt. '8' closes an invoice. Any other value
                // sends nothing.
                switch (resp[19])
                {
                    case '0':       // Print preparation status
                    case '3':       // Reset to be perfomred
                    case '5':
                    case '7':
                        {
                            // The subtotal reply provides the amount that may have to be paid
                            // before the receipt can be closed.
                            MyConnection.SendFrameNoCheck("1051" + PrinterOperatorCode, out resp, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask subtotal"), PrinterOperatorCode));
                            // A missing or ERR reply only produces a message. The notice lines and
                            // the void are skipped, but the close loop further down still runs.
                            if (null == resp || resp.Substring(0, 3) == "ERR")
																{
                                if (null == resp)
                                    Owner.MsgError(Trl.T("Il registratore fiscale non risponde"));
                                else
		                            {
	  	                                // Positions 5–6 hold an error code. "11" produces no
	  	                                // message, "03" reports paper end or an open cover, and
	  	                                // any other code is also silent.
	  	                                if (resp.Substring(5, 2) != "11")
                                    {
                                            if (resp.Substring(5, 2) == "03")
                                                Owner.MsgError(Trl.T("Fine carta o coperchio aperto"));
		                            }
		                        }
															}
                            else
                            {
                                // Nine characters starting at index 6 are kept as text and reused
                                // unchanged as the amount in the "1069" frame.
                                string subtotal = resp.Substring(6, 9);
                                // Four notice lines, numbered 1 to 4 right after the operator
                                // code, are each padded with spaces to 40 characters before the
                                // void is sent.
                                MyConnection.SendFrameNoCheck("1067" + PrinterOperatorCode + "1Attenzione!: Scontrino non valido.      ", out resp, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("print additional line on fiscal ticket"), PrinterOperatorCode));
                                MyConnection.SendFrameNoCheck("1067" + PrinterOperatorCode + "2Conservarlo ed allegarlo alla           ", out resp, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("print additional line on fiscal ticket"), PrinterOperatorCode));
                                MyConnection.SendFrameNoCheck("1067" + PrinterOperatorCode + "3chiusura fiscale.                       ", out resp, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("print additional line on fiscal ticket"), PrinterOperatorCode));
                                MyConnection.SendFrameNoCheck("1067" + PrinterOperatorCode + "4Scontrino non valido per il cliente.    ", out resp, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("print additional line on fiscal ticket"), PrinterOperatorCode));

                                // "1028" voids the receipt, according to its trace text; its reply
                                // decides whether a payment frame must follow.
                                MyConnection.SendFrameNoCheck("1028" + PrinterOperatorCode, out resp, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ticket voiding"), PrinterOperatorCode));

                                // Only a reply of at least 7 characters with code "11" at
                                // positions 5–6 triggers the "1069" frame. That frame carries "01"
                                // and then the subtotal read above, and is traced as a cash
                                // payment.
                                if (resp != null)
                                if (resp.Length >= 7)
                                {
                                    if (resp.Substring(5, 2) == "11")
                                        MyConnection.SendFrameNoCheck("1069" + PrinterOperatorCode + "01" + subtotal, out resp, MyTimeOut, string.Format(Trl.T("Printer operator") + " {1} " + Trl.T("Cash") + " {0}", subtotal, PrinterOperatorCode));
                                }
                            }

                            // This loop ends when the close succeeds, when an ERR reply is followed
                            // by status '1', or after 3 attempts.
                            int retryCounter = 0;
                            // The post-increment allows three passes (counter values 0, 1 and 2),
                            // each with a 15-second timeout. A success, or a status of '1' after
                            // an ERR reply, ends the loop early.
                            while (!res && retryCounter++ < 3)
                            {
                                res = MyConnection.SendFrame("1087" + PrinterOperatorCode, out resp, 15000, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("close fiscal bill"), PrinterOperatorCode));

                                // A null reply or a non-ERR failure goes straight to the next
                                // attempt without any status query.
                                if ((!res) && (resp != null) && (resp.StartsWith("ERR")))
                                {
                                    string controlFrame = string.Empty;

                                    MyConnection.SendFrameNoCheck("1074" + PrinterOperatorCode, out controlFrame, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask printer status"), PrinterOperatorCode));
                                    if (controlFrame != null && controlFrame.StartsWith("1074") && controlFrame.Length > 19)
                                    {
                                        if (controlFrame[16] == '0')
                                        {
                                            FiscalDevice.MaxRetrycounter = 1;
                                            FiscalDevice.FlagRispostaNear = false;
                                        }
                                        Trace.Trc("Error on CloseFiscalBill, Check status : {0}", controlFrame);
                                        // Status '1' after a failed close is taken to mean the
                                        // receipt is already closed, so res is set and the loop
                                        // ends.
                                        if (controlFrame[19] == '1')
                                        {
                                            Trace.Trc("FiscalBill Already Closed, continue!!!");
                                            res = true;
                                            break;
                                        }
                                        else
                                        {
                                            Trace.Trc("FiscalBill Not Yet Closed, retry!!!");
                                        }
                                    }

                                }
                            }
                        }
                        break;

                    // For '1' and '4' nothing is sent, so the receipt is left in its current
                    // state.
                    case '1':
                    case '4':       // Wait the input of collateral on the receipt
                        {
                        }
                        break;
                    case '2':
                        // Status '2' means a non-fiscal receipt is open, and it is closed through
                        // the same path PrintNonFiscalLines uses.
                        CloseNonFiscalBill();
                       
                        break;

                    case '8':       // Ticket Invoice                    
                        // "1097" with "0000" closes the invoice, according to its trace text. The
                        // reply is not checked.
                        MyConnection.SendFrame("1097" + PrinterOperatorCode + "0000", out resp, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("close invoice"), PrinterOperatorCode));
                        break;
                }
            }

            // Barcodes are cleared and, when a departmentizer exists, a new transaction is started
            // in every path, including a failed status query.
            ClearBarcodes();
            if (DeviceVatDepartmentizer != null)
            {
                DeviceVatDepartmentizer.NewTransaction();
            }
        }

        /// <summary>
        /// Clears any open receipt first, then calls OpenNonFiscalReceipt and
        /// BeginNonFiscalReceipt. Only the result of BeginNonFiscalReceipt decides the return
        /// value; the result of OpenNonFiscalReceipt is ignored.
        /// </summary>
        protected virtual bool OpenNonFiscalBill()
        {
            VoidOpenBills();

            OpenNonFiscalReceipt(string.Format("{0}: printer operator {1} open not fiscal bill", Name, PrinterOperatorCode));

            //Apertura scontrino non fiscale
            bool res = BeginNonFiscalReceipt(string.Format("{0}: printer operator {1} begin not fiscal bill", Name, PrinterOperatorCode));
            if (!res) return false;

            return true;
        }

        /// <summary>
        /// Returns true and sends nothing here. It is virtual so that derived devices can add an
        /// opening step.
        /// </summary>
        public virtual bool OpenNonFiscalReceipt(string comment)
        {
            return true;
        }

        /// <summary>
        /// Sends cmdBeginNonFiscalReceipt up to three times. After an ERR reply, or a success whose
        /// reply does not echo the command, it queries the status. '2' counts as open, '3' triggers
        /// a reset ("1088") before retrying, and other values simply retry.
        /// </summary>
        public virtual bool BeginNonFiscalReceipt(string comment)
        {
            string cmd = cmdBeginNonFiscalReceipt + PrinterOperatorCode;
            string res = string.Empty;
            bool ok = false;
            int retryCounter = 0;
            while (!ok && retryCounter < 3)
            {
                retryCounter++;
                // When the send succeeds, the echo test reads the first four characters of the
                // reply, so a successful reply must be at least that long.
                ok = MyConnection.SendFrame(cmd, out res, MyTimeOut, Trl.T(comment));                
                // A reply that succeeds but does not echo the command also triggers a status
                // check, and the status then tells whether the receipt is open.
                if ((!ok && res != null && res.StartsWith("ERR")) || (ok && null != res && res.Substring(0, 4) != cmdBeginNonFiscalReceipt))
                {
                    string controlFrame = string.Empty;

                    MyConnection.SendFrameNoCheck("1074" + PrinterOperatorCode, out controlFrame, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask printer status"), PrinterOperatorCode));
                    // If the status query itself fails, ok keeps the value from the send. A
                    // successful send with a non-echoing reply therefore still returns true.
                    if (controlFrame != null && controlFrame.StartsWith("1074") && controlFrame.Length > 19)
                    {
                        if (controlFrame[16] == '0')
                        {
                            FiscalDevice.MaxRetrycounter = 1;
                            FiscalDevice.FlagRispostaNear = false;
                        }
                        Trace.Trc("Error on OpenNonFiscalBill, Check status : {0}", controlFrame);
                        // Status '2' means a non-fiscal receipt is already open, so it counts as
                        // success; any other status is a receipt not opened.
                        ok = false;
                        if (controlFrame[19] == '2')
                        {
                            Trace.Trc("NonFiscalBill Already Opened, continue!!!");
                            ok = true;
                            break;
                        }
                        else if (controlFrame[19] == '3')
                        {
                            // The reset frame's reply is not checked. The next pass, if one is
                            // left, resends the begin command.
                            Trace.Trc("NonFiscalBill Not Yet Opened, RT OFFLINE, reset and retry!!!");
                            string respRest = string.Empty;
                            MyConnection.SendFrameNoCheck("1088" + PrinterOperatorCode, out respRest, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("reset printer"), PrinterOperatorCode));
                            // After three attempts the method gives up and returns false, here
                            // as after any other failure.
                            if (retryCounter >= 3)
                            {
                                Trace.Trc("Too many retry, exit!!!");
                                break;
                            }                            
                        }
                        else
                        {
                            Trace.Trc("NonFiscalBill Not Yet Opened, retry!!!");
                        }
                    }

                }
            }
            
            return ok;

        }

        /// <summary>
        /// Wraps SendCloseNonFiscalBillCommand with a trace comment built from Name and the
        /// operator code.
        /// </summary>
        protected virtual void CloseNonFiscalBill()
        {
            SendCloseNonFiscalBillCommand(string.Format("{0}: Printer operator {1} CloseNonFiscalBill", Name, PrinterOperatorCode));
        }
        /// <summary>
        /// Optionally sends the buffered escape-mode data, then tries "1065" up to three times with
        /// a 20-second timeout on MySerialBaseConnection. The method returns nothing, so callers
        /// cannot tell whether the close succeeded.
        /// </summary>
        public virtual void SendCloseNonFiscalBillCommand(string comment)
        {
            bool res = false;
            //Chiusura scontrino non fiscale
            if (ShouldTransmitEscModeBuffer)
            {
                // The buffer is sent at most once, before the first close attempt, and only when
                // SendBarcodesESCCommand returns true.
                if (SendBarcodesESCCommand())
                    MySerialBaseConnection.SendBuffer(escModeBuffer);
            }

            int retryCounter = 0;
            while (!res && retryCounter++ < 3)
            {
                string resp2;
                res = MySerialBaseConnection.SendFrame("1065" + PrinterOperatorCode, out resp2, 20000, Trl.T(comment));

                if ((!res) && (resp2 != null) && (resp2.StartsWith("ERR")))
                {
                    string controlFrame = string.Empty;

                    MySerialBaseConnection.SendFrameNoCheck("1074" + PrinterOperatorCode, out controlFrame, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask printer status"), PrinterOperatorCode));
                    if (controlFrame != null && controlFrame.StartsWith("1074") && controlFrame.Length > 19)
                    {
                        if (controlFrame[16] == '0')
                        {
                            FiscalDevice.MaxRetrycounter = 1;
                            FiscalDevice.FlagRispostaNear = false;
                        }

                        Trace.Trc("Error on CloseNonFiscalBill, Check status : {0}", controlFrame);
                        // Status '1' after an ERR reply is taken as already closed, and the method
                        // returns at once.
                        if (controlFrame[19] == '1')
                        {
                            Trace.Trc("NonFiscalBill Already Closed, continue!!!");
                            res = true;
                            return;
                        }
                        else
                        {
                            Trace.Trc("NonFiscalBill Not Yet Closed, retry!!!");
                            // When flagDocFiscalOK is set and the status is not '1', the printer
                            // is reset and the method returns instead of retrying.
                            if (flagDocFiscalOK)
                            {
                                Trace.Trc("FiscalBill Closed, try reset printer and exit!!!");
                                string respRest = string.Empty;
                                // This reset uses the connection and operator code of the static
                                // MyInstance, not of this object, and its reply is ignored.
                                FiscalDevice.MyInstance.MyConnection.SendFrameNoCheck("1088" + FiscalDevice.MyInstance.PrinterOperatorCode, out respRest, MyTimeOut, string.Format("Printer operator {0} reset printer", FiscalDevice.MyInstance.PrinterOperatorCode));
                                res = true;
                                return;
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// The line is converted with ConvertString(line, true) and fitted to CharsPerLine. It is
        /// sent as "1064", then the operator code, then the digit 1, then the text, with a
        /// 10-second timeout; the result is not checked.
        /// </summary>
        public virtual void PrintNonFiscalText(string line)
        {
            string comment = string.Format("{0}: " + Trl.T("Printer operator") + " {1} " + Trl.T("printing text") + " {2}", Name,PrinterOperatorCode,line);
            string words = FormatString(ConvertString(line, true),CharsPerLine);
            string cmd = string.Format("1064{0}{1}{2}", PrinterOperatorCode, 1, words);
            string answ;
            MyConnection.SendFrame(cmd, out answ, 10000, comment);
        }

        /// <summary>
        /// Opens a non-fiscal receipt, prints each line as either a barcode or text, then closes
        /// it. If opening fails, every line is skipped and no close is sent.
        /// </summary>
        protected override void PrintNonFiscalLines(string[] lines, int maxLen)
        {
            bool res = OpenNonFiscalBill();

            if (!res)
            {
                Trace.Trc("Stampante OFFLINE, salto la stampa della parte non fiscale!!!");
                return;
            }
            NameValueCollection parsedXmlValues = null;
            string type = null;

            foreach (string line in lines)
            {
                // A barcode must be a single line that starts with "<barcode" and ends with
                // "</barcode>". Anything else, including barcode markup split across lines, is
                // printed as text.
                if (line.StartsWith("<barcode") && line.EndsWith("</barcode>"))
                {
                    ParseXml(line, out parsedXmlValues, out type);
                    PrintFiscalBarcode(parsedXmlValues, type);
                }
                else
                {
                    PrintNonFiscalText(line);
                }
            }
            CloseNonFiscalBill();
        }


        public static bool EmailIsValid(string email)
        {
            return Regex.IsMatch(email, @"^([\w-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$");
        }

        public static bool IsPhoneNumber(string number)
        {
            // Accepts an optional "+39", a three-character prefix from the listed groups, then
            // exactly seven digits. For example, "+393331234567" matches ("333", then "1234567"),
            // and so does "3331234567".
            Match Phone = Regex.Match(number, @"^([+]39)?((38[{8,9}|0])|(34[{7-9}|0])|(36[6|8|0])|(33[{3-9}|0])|(32[{8,9}]))([\d]{7})$");
            return Phone.Success;
        }


        // Apre lo scontrino nella trasmissione RT
        protected override void OpenFiscalBill(XmlNode node, string voidCode, int transNum, int logoIndex)
        {
            // Resets the per-receipt state and clears leftovers first, then runs the opening step
            // and may send the customer's e-receipt target. With an empty voidCode it begins the
            // fiscal receipt. With a non-empty voidCode it does not call BeginFiscalReceipt here;
            // instead it records split data and sends a VOID or REFUND reference line.
            CleanOpenBills(node, logoIndex);

            OpenFiscalReceipt(string.Format("{0}: printer operator {1} open fiscal bill", Name, PrinterOperatorCode));

            // CpuSwRelease is parsed as an invariant-culture decimal and throws if it is not
            // numeric. For example, type "I" with release "8.10" qualifies, while "7.50" does not.
            if (MyInstance.TRType == "I" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 8.00M)
            {
                string customerEMail = SafeConvert.ToString(BL.CurrentTransaction.GetCustomField("RT_ERECEIPT"));
                if (!string.IsNullOrEmpty(customerEMail))
                {
                    string resp;
                    // The value is tested as an email first, then as a phone number, and anything
                    // else is sent as an ID. Each case sends "1133010102" and then a "1132" frame
                    // with suffix 0101, 0102 or 0100. The value is padded to 256 characters;
                    // PadRight does not shorten longer text.
                    if (EmailIsValid(customerEMail))
                    {
                        MyConnection.SendFrame("1133010102", out resp, MyTimeOut, Trl.T("Setting Receipt Type"));
                        MyConnection.SendFrame("11320101" + customerEMail.PadRight(256, ' '), out resp, MyTimeOut, Trl.T("Setting email of customer"));
                    }
                    else if (IsPhoneNumber(customerEMail))
                    {
                        MyConnection.SendFrame("1133010102", out resp, MyTimeOut, Trl.T("Setting Receipt Type"));
                        MyConnection.SendFrame("11320102" + customerEMail.PadRight(256, ' '), out resp, MyTimeOut, Trl.T("Setting tel of customer"));
                    }
                    else
                    {
                        MyConnection.SendFrame("1133010102", out resp, MyTimeOut, Trl.T("Setting Receipt Type"));
                        MyConnection.SendFrame("11320100" + customerEMail.PadRight(256, ' '), out resp, MyTimeOut, Trl.T("Setting ID of customer"));
                    }

                }
            }
            if (string.IsNullOrEmpty(voidCode))
                BeginFiscalReceipt(string.Format("{0}: printer operator {1} begin fiscal bill", Name, PrinterOperatorCode));
            else
            {
                if(voidCode!=null)
               {
                // Split references are stored only when the split count is positive and the array
                // exists.
                if (FiscalTelematicRecorder.cont_dim_array_split > 0 && FiscalTelematicRecorder.array_split!=null)
                {
                    int lastBillNumber = MyInstance.GetLastBillNumber(true);
                    int closingNumber;
                    decimal granTot;
                    if (MyInstance.GetGrandTotal(out closingNumber, out granTot))
                        closingNumber++;
                    // Builds "closing-bill", with the bill number padded to four digits. For
                    // example, a closing count of 12 (incremented to 13 when GetGrandTotal
                    // succeeds) and bill 7 give "13-0007". If GetGrandTotal fails, closingNumber is used
                    // without the increment.
                    string doctotnumber = string.Format("{0}-{1}", SafeConvert.ToString(closingNumber), SafeConvert.ToString(lastBillNumber).PadLeft(4, '0'));

                    // Only the first child named "transaction" (case-insensitive) is used. Its
                    // split-num is both the array index and the first field. For example,
                    // split-num "2", "13-0007" and transNum 55 store "2#13-0007#55" in
                    // array_split[2].
                    foreach (XmlNode xNode in node.SelectNodes("*"))
                    {
                        if (xNode.Name.ToLower() == "transaction")
                        {
                            string splitnum = GetStringNodeValue(xNode, "split-num");
                            string newrtvoidcode = string.Format("{0}#{1}#{2}", splitnum, doctotnumber, transNum);
                            FiscalTelematicRecorder.array_split[SafeConvert.ToInt32(splitnum)] = newrtvoidcode;
                            break;
                        }
                    }
                    
                  }
                }
                // Without an IPAddress, ProcessVoidCode handles voidCode entirely. With one, the
                // reference frame is built here.
                if (string.IsNullOrEmpty(IPAddress)) ProcessVoidCode(voidCode); else
                {
                    string[] args = null;
                    // For negative-article receipts the reference comes from the RT_VOID_CODE
                    // custom field, not from voidCode. If that field is empty, args stays null and
                    // the receipt opens with no reference.
                    if (FlagArticleNegative)
                    {
                        if (!string.IsNullOrEmpty(SafeConvert.ToString(BL.CurrentTransaction.GetCustomField("RT_VOID_CODE"))))
                        {
                            args = SafeConvert.ToString(BL.CurrentTransaction.GetCustomField("RT_VOID_CODE")).Split('#');
                        }
                    }
                    else
                    {
                        // Fields are split on '#'. Index 0 is the closing number, 1 the bill
                        // number, 2 a type or serial text, and 3 the document date, as the frames
                        // below use them.
                        args = voidCode.Split('#');
                    }
                    // A refund whose closing and bill numbers are both 0 takes them from
                    // AdditionalTransaction, and index 2 becomes the numeric delete type. At least
                    // three fields are required.
                    if (args != null && FiscalTelematicRecorder.CurrentDeleteType == TransactionResumeData.DeleteTypes.Refund
                        && (SafeConvert.ToInt32(args[0]) == 0 && SafeConvert.ToInt32(args[1]) == 0))
                    {
                        args[0] = SafeConvert.ToString(BL.CurrentTransaction.AdditionalTransaction.FiscalClosingNum);
                        args[1] = SafeConvert.ToString(BL.CurrentTransaction.AdditionalTransaction.FiscalBillNum);
                        args[2] = SafeConvert.ToString(SafeConvert.ToInt32(FiscalTelematicRecorder.CurrentDeleteType));
                    }
                    // A reference line is sent only when both numbers are positive; otherwise the
                    // receipt opens without one.
                    if (args != null && SafeConvert.ToInt32(args[0]) > 0 && SafeConvert.ToInt32(args[1]) > 0)
                    {
                        DateTime documentDate;
                        // Dates longer than eight characters are read by position as
                        // yyyyMMddHHmmss; shorter ones are parsed as ddMMyyyy. Either way the date
                        // is printed as ddMMyyyy.
                        if (args[3].Length > 8)
                            documentDate = new DateTime(int.Parse(args[3].Substring(0, 4)), int.Parse(args[3].Substring(4, 2)), int.Parse(args[3].Substring(6, 2)), int.Parse(args[3].Substring(8, 2)), int.Parse(args[3].Substring(10, 2)), int.Parse(args[3].Substring(12, 2)));
                        else
                            documentDate = DateTime.ParseExact(args[3], "ddMMyyyy", CultureInfo.InvariantCulture);
                        if (FlagArticleNegative || FiscalTelematicRecorder.CurrentDeleteType == TransactionResumeData.DeleteTypes.Refund)
                        {
                            // Refund references go through SendDirectIOCommand "1078". The
                            // trailing field is args[2] when it starts with POS, VR or ND;
                            // otherwise it is deleteSerialNumber when that is set, and args[2] as
                            // a last resort.
                            if (args[2].StartsWith("POS") || args[2].StartsWith("VR") || args[2].StartsWith("ND"))
                            {
                                this.SendDirectIOCommand("1078", PrinterOperatorCode + "40101REFUND " + Utils.FormatInteger(SafeConvert.ToInt32(args[0]), 4) + " " + Utils.FormatInteger(SafeConvert.ToInt32(args[1]), 4) + " " + documentDate.ToString("ddMMyyyy") + " " + args[2], "Refund");
                            }
                            else
                            {                           
                                    if (!string.IsNullOrEmpty(FiscalTelematicRecorder.deleteSerialNumber))
                                        this.SendDirectIOCommand("1078", PrinterOperatorCode + "40101REFUND " + Utils.FormatInteger(SafeConvert.ToInt32(args[0]), 4) + " " + Utils.FormatInteger(SafeConvert.ToInt32(args[1]), 4) + " " + documentDate.ToString("ddMMyyyy") + " " + FiscalTelematicRecorder.deleteSerialNumber, "Refund");
                                    else
                                         this.SendDirectIOCommand("1078", PrinterOperatorCode + "40101REFUND " + Utils.FormatInteger(SafeConvert.ToInt32(args[0]), 4) + " " + Utils.FormatInteger(SafeConvert.ToInt32(args[1]), 4) + " " + documentDate.ToString("ddMMyyyy") + " " + args[2], "Refund");
                            }
                        }
                        else
                        {                           
                            string answ;
                            
                            // Void references use the same layout with "VOID" through
                            // MyConnection, with deleteSerialNumber preferred over args[2] and a
                            // 10-second timeout.
                            if (!string.IsNullOrEmpty(FiscalTelematicRecorder.deleteSerialNumber))
                                MyConnection.SendFrame("1078" + PrinterOperatorCode + "40101VOID " + Utils.FormatInteger(SafeConvert.ToInt32(args[0]), 4) + " " + Utils.FormatInteger(SafeConvert.ToInt32(args[1]), 4) + " " + documentDate.ToString("ddMMyyyy") + " " + FiscalTelematicRecorder.deleteSerialNumber, out answ, 10000, "Void ");
                            else
                                MyConnection.SendFrame("1078" + PrinterOperatorCode + "40101VOID " + Utils.FormatInteger(SafeConvert.ToInt32(args[0]), 4) + " " + Utils.FormatInteger(SafeConvert.ToInt32(args[1]), 4) + " " + documentDate.ToString("ddMMyyyy") + " " + args[2], out answ, 10000, "Void ");
                        }
                    }
                }
                // This block runs only for type "M" with release 10.04 or higher, or type "I" with
                // release 6.04 or higher, and only after the reference handling above.
                if (!string.IsNullOrEmpty(MyInstance.TRType) && ((MyInstance.TRType == "M" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.04M) || (MyInstance.TRType == "I" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 6.04M)))
                {                    
                    string doctotnumber = SafeConvert.ToString(BL.CurrentTransaction.GetCustomField("RT_DOCUMENT_NUMBER_PLUS"));
                    XmlNodeList paymentsList = node.SelectNodes("payment");

                    // Both conditions can pass on payments alone, but the void work inside happens
                    // only when RT_DOCUMENT_NUMBER_PLUS is non-empty.
                    if ((paymentsList != null && paymentsList.Count >= 2) || (!string.IsNullOrEmpty(doctotnumber)))
                    {
                        XmlNodeList paysubList = node.SelectNodes("payment[@type='subsidy']");

                        if (paysubList.Count > 0 || (!string.IsNullOrEmpty(doctotnumber)))
                        {
                            string[] args = voidCode.Split('#');
                            if (!string.IsNullOrEmpty(doctotnumber))
                            {
                                // The last four characters give the document number. For example,
                                // "13-0007" gives numdoc 7.
                                int numdoc = SafeConvert.ToInt32(doctotnumber.Substring(doctotnumber.Length - 4));
                                int numcont = SafeConvert.ToInt32(doctotnumber.Substring(0, doctotnumber.Length - 5));
                                // voidCode is rebuilt with numdoc replacing field 1. Here args[3]
                                // must be a 14-digit timestamp, because there is no ddMMyyyy
                                // fallback.
                                voidCode = string.Format("{0}#{1}#{2}#{3}", args[0], numdoc.ToString(), args[2], args[3]);
                                DateTime documentDate = new DateTime(int.Parse(args[3].Substring(0, 4)), int.Parse(args[3].Substring(4, 2)), int.Parse(args[3].Substring(6, 2)), int.Parse(args[3].Substring(8, 2)), int.Parse(args[3].Substring(10, 2)), int.Parse(args[3].Substring(12, 2)));

                                if (string.IsNullOrEmpty(IPAddress)) ProcessVoidCode(voidCode);
                                else
                                {
                                    string answ;
                                    // The trailing field here is the device SerialNumber, not
                                    // args[2].
                                    MyConnection.SendFrame("1078" + PrinterOperatorCode + "40101VOID " + Utils.FormatInteger(SafeConvert.ToInt32(args[0]), 4) + " " + Utils.FormatInteger(SafeConvert.ToInt32(numdoc), 4) + " " + documentDate.ToString("ddMMyyyy") + " " + SerialNumber, out answ, 10000, "Void Plus");
                                }
                                string SQlQuery = String.Empty;
                                // The voided bill is the last bill number minus one; for example,
                                // a last bill of 8 gives 7. The closing number is incremented only
                                // when GetGrandTotal succeeds.
                                int voidBillNum = MyInstance.GetLastBillNumber(true) - 1;
                                int voidClosingNum;
                                decimal granTot;
                                if (MyInstance.GetGrandTotal(out voidClosingNum, out granTot))
                                    voidClosingNum += 1;
                                // Apostrophes in the document number are doubled for the SQL
                                // literal. The statement runs as a pre-statement of a
                                // DbComplexRecord.
                                SQlQuery = string.Format("UPDATE trans_rt_fiscal_docs SET rt_void_fiscal_closing_num = {0}, rt_void_fiscal_bill_num = {1}  WHERE rt_document_number = '{2}' ", voidClosingNum, voidBillNum, doctotnumber.Replace("'", "''"));
                                DbComplexRecord dcrPayment = new DbComplexRecord();
                                dcrPayment.PreStatements.Add(SQlQuery);
                                BL.DB.InsertComplexRecord(dcrPayment);
                            }
                        }
                    }
                }
            }
            
        }

        /// <summary>
        /// Resets the receipt totals, the VAT id and the payments, stores the last bill number, and
        /// clears any open receipt. It then optionally sets up the logo. VoidOpenBills runs after
        /// the totals are zeroed and before payments are cleared.
        /// </summary>
        protected virtual void CleanOpenBills(XmlNode node, int logoIndex)
        {
            //totale dello scontrino
            _subtotal = 0;

            _lastArticleDepartment = 0;
            _vatId = string.Empty;
            calculateTransNum = this.GetLastBillNumber(true);
            VoidOpenBills(node);
            //svuoto array corrispondente ai pagamenti
            payments.Clear();
            afterPaymentTextLine = 0;
            // -1 means no logo. Otherwise the index is sent with three digits; for example, 5
            // gives "401509005". Two further frames with the fixed values 002 and 001 follow it.
            if (logoIndex != -1)
            {
                string answ;
                //Scelta posizione per stampa immagine
                MyConnection.SendFrame("401509" + String.Format("{0:000}", logoIndex), out answ, MyTimeOut, string.Format(Trl.T("Set graphic logo index") + " = {0}", logoIndex));
                //Scelta per stampa su intestazione
                MyConnection.SendFrame("401510" + String.Format("{0:000}", 2), out answ, MyTimeOut, Trl.T("Set footer logo to the second bitmap sent")); //IntestLogo
                //Stampa logo come intestazione
                MyConnection.SendFrame("401522" + String.Format("{0:000}", 1), out answ, MyTimeOut, Trl.T("Centred logo"));
            }
        }

        /// <summary>
        /// Chooses the row type, index and font from the payment state and attributes, then formats
        /// the text with ConvertString(text, false) and sends it through SendTextCommand.
        /// </summary>
        protected override void PrintText(string text, FontAttributes attributes)
        {
            Utils.Trc("{0}: Printer operator {3} printText Attributes={1}, '{2}'", Name, attributes, text, PrinterOperatorCode);

            string comment = "Adding additional description";
            RowTypes rowType = RowTypes.AdditionalDescription;
            int index = 0;
            // Once any payment is recorded, lines become trailer rows numbered 1, 2, 3 and so on
            // through afterPaymentTextLine, which CleanOpenBills resets. Before that, lines are
            // additional description rows with index 0.
            if (payments.Count > 0)
            {
                afterPaymentTextLine++;

                rowType = RowTypes.Trailer;
                index = afterPaymentTextLine;

                comment = string.Format("Adding additional row {0}", afterPaymentTextLine);
            }
            EpsonFontAttributes fontAttributes = EpsonFontAttributes.Normal;

            if ((attributes & FontAttributes.Bold) > 0)
            {
                fontAttributes = EpsonFontAttributes.Bold;
                comment += " [Bold]";
            }

            // Both Bold and Big set give double height plus bold.
            if ((attributes & FontAttributes.Big) > 0)
            {
                fontAttributes = fontAttributes == EpsonFontAttributes.Bold ? EpsonFontAttributes.DoubleHeightBold : EpsonFontAttributes.DoubleHeight;
                comment += " [High]";
            }

            string words = FormatString(ConvertString(text, false), CharsPerLine);

            SendTextCommand(words, comment, rowType, fontAttributes, index);
        }

        /// <summary>
        /// Builds "1078" and the operator code, then one digit for the row type, two digits for the
        /// index, a literal '0', the font value and the text. For example, index 3 becomes "03".
        /// </summary>
        public virtual bool SendTextCommand(string message, string comment, RowTypes rowType, EpsonFontAttributes fontAttributes, int index)
        {
            string cmd = string.Format("1078" + PrinterOperatorCode);
            string msg = string.Format("{4}{0:d1}{1:d2}0{2}{3}", (int)rowType, index, (int)fontAttributes, message, cmd);
            string resp;

            // Returns true only when the send succeeds and the reply equals exactly "1078" plus
            // the operator code.
            return MyConnection.SendFrame(msg, out resp, MyTimeOut, Trl.T(comment)) && (cmd.CompareTo(resp) == 0);
        }

        protected override void PrintArticle(XmlNode node, string description, string quantityDescription, decimal quantity, decimal weight, decimal unitAmount, decimal totalPrice, decimal discountAmount, decimal? taxableAmount, decimal vatPercent)
        {
            // For a zero VAT rate the rt-vat-id child sets _vatId, and "0" is stored as empty.
            // _vatId persists across articles until CleanOpenBills resets it.
            if (isTR && vatPercent == 0)
            {
                XmlNode rtVatIdNode = null;
                rtVatIdNode = node.SelectSingleNode("rt-vat-id");
                if (rtVatIdNode != null)
                {
                    _vatId = rtVatIdNode.InnerText;
                    if (_vatId == "0") _vatId = string.Empty;
                }
            }
            ManageArticleSplittingAndSendCommands(description, quantityDescription, quantity, totalPrice, discountAmount, taxableAmount, vatPercent, SendArticleCommand, string.Format("{0}: Printer operator {3} printArticle,{1} - {2:N}", Name, description, totalPrice, PrinterOperatorCode));
            // The receipt subtotal grows by the full totalPrice after the article commands are
            // sent.
            _subtotal += totalPrice;
        }

        /// <summary>
        /// Sends a returned article as a single unit at its absolute price, resolving the VAT id
        /// when needed, and lowers the running subtotal.
        /// </summary>
        protected override void PrintReturnedArticle(XmlNode node, string description, string quantityDescription, decimal quantity, decimal weight, decimal unitAmount, decimal absoluteTotalPrice, decimal discountAmount, decimal? absoluteTaxableAmount, decimal vatPercent)
        {
            // The discount takes the sign of the quantity. For example, quantity -2 and discount
            // 1.50 give -1.50, and quantity 0 gives 0.
            discountAmount *= Math.Sign(quantity);
            // Quantity is fixed at 1.00 with the absolute total, so a return of several pieces is
            // sent as one line.
            List<ArticleInfo> articleInfos = new List<ArticleInfo> 
            { 
                new ArticleInfo
                (
                    description, 
                    quantityDescription, 
                    1.00M, 
                    decimal.Zero, 
                    decimal.Zero, 
                    absoluteTotalPrice, 
                    discountAmount,
                    absoluteTaxableAmount, 
                    vatPercent, 
                    string.Format("{0}: Printer operator {3} printing returned article, {1} - {2:N}", Name, description, absoluteTotalPrice, PrinterOperatorCode)
                )
            };
            // The VAT id is looked up for a zero rate or when none is set yet: first from
            // rt-vat-id, otherwise from the rt_vat_id field of the VAT whose code matches
            // vat-code.
            if (isTR && (vatPercent == 0 || string.IsNullOrEmpty(_vatId)))
            {
                XmlNode rtVatIdNode = null;
                rtVatIdNode = node.SelectSingleNode("rt-vat-id");
                if (rtVatIdNode != null)
                {
                    _vatId = rtVatIdNode.InnerText;
                    if (_vatId == "0") _vatId = string.Empty;
                }
                else
                {
                    if (node.SelectSingleNode("vat-code") != null)
                    {
                        DbVat matchingVat = null;
                        // The loop does not stop at the first match, so the last VAT with an equal
                        // code wins.
                        foreach (DbVat vat in BL.DB.Vats)
                        {
                            if (vat.Code == node.SelectSingleNode("vat-code").InnerText)
                            {
                                matchingVat = vat;
                            }
                        }
                        if (matchingVat != null)
                        {
                            NonStandardField nsf = matchingVat.GetOtherFieldByname("rt_vat_id");
                            if (nsf != null)
                            {
                                _vatId = nsf.Value.ToString();
                            }
                        }
                    }
                    else
                    {
                    }
                }
            }
            if (articleInfos != null)
            {
                foreach (ArticleInfo ai in articleInfos)
                {
                    // Each entry goes through the splitting logic with SendReturnedArticleCommand
                    // as the sender.
                    ManageArticleSplittingAndSendCommands(ai, SendReturnedArticleCommand);
                }
            }
            // The absolute price is subtracted, mirroring the addition in PrintArticle.
            _subtotal -= absoluteTotalPrice;
        }

    }
}
