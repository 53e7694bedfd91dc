/*
 * Builds and sends the closing part of a fiscal receipt to the printer, plus helpers for barcodes,
 * stored images, bill numbers, the printer clock and opening the fiscal day. PrintPayment collects
 * payments in the shared payments list. CloseFiscalBill sorts them, maps each to a printer payment
 * code and index, and sends one command per payment. It then sends an optional lottery code and
 * hands over to PerformClosingBillFinalOperations. On serial lines the length of the buffered
 * barcode ESC bytes in escModeBuffer is announced before the payments, and the bytes themselves
 * follow the close command. If three close attempts fail, forceClosing prints warning lines, voids
 * the receipt and tries to close again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using FiscalPrinterEpsonFP90III.Enums;
using QUAVORIX.DbHelper;
using QUAVORIX.Debug;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.DataClasses;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using QUAVORIX.FrontEnd.Devices.Interfaces;
using QUAVORIX.FrontEnd.Devices.SharedInterfaces;
using QUAVORIX.Translation;
using Trace = QUAVORIX.Debug.Trace;

namespace FiscalPrinterEpsonFP90III
{
    public partial class FiscalDevice: FiscalPrinterBase, IDrawer, IDisplay, ISlipPrinter, IDisposable
    {
        #region BarcodeType and BarcodeWidth

        /// <summary>
        /// Try to choose the appropriate barcode size (if the user does not specify
        /// the reduction factor)
        /// </summary>
        /// <param name="barcodeType"></param>
        /// <param name="barcode"></param>
        /// <param name="barcodeWidth"></param>
        /// <param name="Wmax"></param>
        protected void GuessBarcodeSize(BarcodeType barcodeType, string barcode, out BarcodeWidth barcodeWidth, out int Wmax)
        {
            // Defaults for any barcode type the switch does not list: reduction factor 1 and width
            // S. No case changes barcodeWidth, so it is always S.
            Wmax = 1;
            barcodeWidth = BarcodeWidth.S;
            switch (barcodeType)
            {
                case BarcodeType.UPCAEV:
                case BarcodeType.UPCEEV:
                case BarcodeType.EAN13EV:
                    Wmax = 5;
                    break;
                case BarcodeType.EAN8EV:
                    Wmax = 8;
                    break;
                case BarcodeType.CODE39EV:
                    // The factor shrinks as the text gets longer. A 7-character CODE39 fails the
                    // <= 6 test and passes the <= 9 test, so Wmax = 3. Anything over 15 characters
                    // gets 1.
                    Wmax = barcode.Length <= 4 ? 8 : barcode.Length <= 6 ? 5 : barcode.Length <= 9 ? 3 : barcode.Length <= 15 ? 2 : 1;
                    break;
                case BarcodeType.ITFEV:
                    // For example, a 12-character ITF code passes the <= 14 test, giving Wmax = 4.
                    Wmax = barcode.Length <= 10 ? 8 : barcode.Length <= 14 ? 4 : barcode.Length <= 18 ? 3 : barcode.Length <= 30 ? 2 : 1;
                    break;
                case BarcodeType.CODABAREV:
                    // For example, a 10-character Codabar code passes the <= 11 test, giving Wmax
                    // = 4.
                    Wmax = barcode.Length <= 7 ? 8 : barcode.Length <= 9 ? 5 : barcode.Length <= 11 ? 4 : barcode.Length <= 15 ? 3 : barcode.Length <= 23 ? 2 : 1;
                    break;
                case BarcodeType.CODE93:
                    // For example, a 20-character CODE93 code passes the <= 24 test, giving Wmax =
                    // 2.
                    Wmax = barcode.Length <= 5 ? 8 : barcode.Length <= 7 ? 5 : barcode.Length <= 10 ? 4 : barcode.Length <= 14 ? 3 : barcode.Length <= 24 ? 2 : 1;
                    break;
                case BarcodeType.CODE128:
                    // For example, a 10-character CODE128 code passes the <= 12 test, giving Wmax
                    // = 3. Codes over 20 characters fall to 1.
                    Wmax = barcode.Length <= 4 ? 8 : barcode.Length <= 6 ? 5 : barcode.Length <= 8 ? 4 : barcode.Length <= 12 ? 3 : barcode.Length <= 20 ? 2 : 1;
                    break;
            }
        }

        /// <summary>
        /// Given a barcode, get the right CharSet (for CODE128 barcode type).
        /// </summary>
        /// <param name="attributes"></param>
        /// <param name="strCharset"></param>
        /// <param name="bCharset"></param>
        protected void ParseCODE128BarcodeCharSet(NameValueCollection attributes, out string strCharset, out byte bCharset)
        {
            // Matching is case-insensitive because of ToUpper. A missing attribute, or any value
            // other than A or B, falls to charset C. bCharset is the ASCII code of the chosen
            // letter (65, 66, 67), and strCharset is the same letter with a leading brace.
            switch (SafeConvert.ToString(attributes[attrNameCharSet]).ToUpper())
            {
                case "A":
                    bCharset = 65; strCharset = "{A";
                    break;
                case "B":
                    bCharset = 66; strCharset = "{B"; break;
                default:
                    bCharset = 67; strCharset = "{C";
                    break;
            }
        }

        /// <summary>
        /// Try tracing unsupported attribute for the barcode.
        /// </summary>
        /// <param name="attributes"></param>
        /// <param name="barcodeType"></param>
        protected void TraceUnsupportedAttributes(NameValueCollection attributes, BarcodeType barcodeType)
        {
            // QR codes reject the human-readable text, font and position attributes. Every other
            // type rejects the dimension and error-correction attributes.
            var unsupportedAttributes =
                barcodeType == BarcodeType.QR ? new[] { attrNameHRI, attrNameHriFont, attrNamePOS } : new[] { attrNameDim, attrNameECor };

            foreach (var att in unsupportedAttributes)
            {
                // Only attributes with a non-empty value are logged. Nothing is removed from the
                // collection, and the barcode is still printed.
                if (!string.IsNullOrEmpty(attributes[att])) Utils.Log("Not supported QR barcode attribute: " + att);
            }
        }

        #endregion

        #region Barcode printing functions
        /// <summary>
        /// Empty escModeBuffer for a new transaction.
        /// </summary>
        protected void ClearBarcodes()
        {
            // Replacing the stream drops every byte written so far. A later SendBarcodesESCCommand
            // therefore announces a length of zero, and nothing is written after the close.
            escModeBuffer = new MemoryStream();
        }
        #endregion

        #region Image printing functions       
        protected void PrintImage(int imageIndex)
        {
            // Debug.Assert only fires in debug builds, so callers must only use this on serial
            // connections.
            Debug.Assert(MySerialBaseConnection != null, "This method is defined only for serial devices");

            // Only indexes 32 to 126 are accepted. Any other value is logged and nothing is sent
            // to the printer.
            if (imageIndex > 31 && imageIndex < 127)
            {
                // The key code byte is kc1 plus the index. On an FP90III (kc1 = 0x20), index 40
                // gives 0x48.
                var cmdBytes = new byte[] { bGS, bParenthesis, 0x4C, 0x06, 0x00, 0x30, 0x45, kc1, (Byte)(kc1 + imageIndex), 0x01, 0x01 };
                MySerialBaseConnection.SendBuffer(cmdBytes);
            }
            else
            {
                Utils.Log("FiscalPrinterEpsonFP90III.PrinterFP90III.PrintImage: invalid index {0}", imageIndex);
                return;
            }
        }
        /// <summary>
        /// Key code base used by PrintImage: 0x20 for FP81II and FP90III models, 0x30 for every
        /// other printer type.
        /// </summary>
        protected byte kc1
        { get
            { return (byte)((Type == PrinterType.FP81II || Type == PrinterType.FP90III) ? 0x20 : 0x30); } //For others
        }
        #endregion

        #region Close Fiscal Bill functions
        /// <summary>
        /// Returns true only when the buffer is meant to be transmitted and the announcing frame
        /// was sent without an exception. The printer's answer is not checked. On false,
        /// CloseFiscalBill clears the buffer on serial lines.
        /// </summary>
        private bool SendBarcodesESCCommand()
        {
            if (ShouldTransmitEscModeBuffer)
            {
                Debug.Assert(MySerialBaseConnection != null, "This method is defined only for serial devices");

                // Locking the instance keeps this frame from interleaving with other code that
                // locks the same device object.
                lock (this)
                {
                    try
                    {
                        var comment = String.Format("Printer operator {0} sending barcode ESC command", PrinterOperatorCode);
                        // The length announced to the printer is the bytes written to the stream,
                        // zero-padded to 6 digits. The buffer itself is written later, in
                        // PerformClosingBillFinalOperations, after the close command.
                        var cmd = String.Format("109901{0:000000}00000", escModeBuffer.Length);
                        // The answer is discarded. Success here means only that SendFrame did not
                        // throw.
                        string answer;
                        MySerialBaseConnection.SendFrame(cmd, out answer, MyTimeOut, Trl.T(comment));

                        return true;
                    }
                    catch (Exception exc)
                    {
                        // A failure is logged and falls through to return false, so the close goes
                        // on without the barcode block.
                        this.Utils.LogException(exc, null);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Holds all messages that contain payment. The order they are accepted is used to prioritize
        /// payments.
        /// </summary>
        protected override void PrintPayment(XmlNode node, String type, String description, Decimal amount)
        {
            // Payments are not sent here. They are only queued until CloseFiscalBill.
            this.Utils.Trc("{0}: PrintPayment", this.Name);

            // Negative amounts are dropped silently. Zero amounts are kept and queued like any
            // other payment.
            if (amount < 0)
            {
                return;
            }

            // Arrival order matters: CloseFiscalBill sorts by PaymentType with a stable LINQ
            // orderby, so payments of equal type keep the order they were added here.
            payments.Add(new TmpPayment(type, description, amount));
        }

        /// <summary>
        /// Allow to get the number of the last bill
        /// </summary>
        /// <param name="allFiscalBills">
        /// if true, the last saved bill (all the fiscal bills) serial No is asked.
        /// if false, ask the last credit note serial No
        /// </param>
        /// <returns></returns>
        public int GetLastBillNumber(bool allFiscalBills)
        {
            // Loop in case of any error
            for (int i = 0; i < 10; i++)
            {
                // Up to 10 attempts are made. Each branch returns on its first usable reply, so a
                // single success ends the loop.
                if (allFiscalBills)
                {
                    string answer;
                    MyConnection.SendFrameNoCheck("1070" + PrinterOperatorCode, out answer, MyTimeOut, String.Format(Trl.T("Printer operator") + " {0} " + Trl.T("Get last bill number"), PrinterOperatorCode));
                    // A usable reply echoes the command as its first four characters and has at
                    // least 10 characters. Characters 6 to 9 hold the number: for example, a reply
                    // ending in "0123" yields 123.
                    if (answer != null && answer.Length >= 10 && answer.Substring(0, 4) == "1070")
                    {
                        return Int32.Parse(answer.Substring(6, 4));
                    }
                }
                else
                {
                    int lastTransNum;
                    decimal total;

                    // Credit notes are read from the periodic data counters instead of command
                    // 1070, and the transaction number output is returned as the count.
                    if (GetPeriodicalData(PeriodicDataItems.FiscalReceiptCreditNotes, out lastTransNum, out total))
                    {
                        return lastTransNum;
                    }
                }
            }

            // After 10 failed attempts, 0 is returned. Callers such as
            // PerformClosingBillFinalOperations subtract 1 from it, giving -1.
            this.Utils.Trc("***** {0}: cannot get fiscal bill number. Returning 0", this.Name);
            return 0;
        }

        protected override int CloseFiscalBill()
        {
            #region check payments
            // With no payment queued, one zero-amount payment is made up so the printer still
            // receives a total. It is a multipurpose voucher if that flag is set, otherwise a
            // debitor if the non-collected flag is set, and otherwise cash.
            if (payments.Count == 0)
            {
                if (foundScontoAPagareBuoniMultiuso)
                {
                    payments.Add(new TmpPayment("voucher", "Buono Reso", Decimal.Zero, (int)RTPaymentsTypeEnum.ScontoAPagareBuoniMultiuso));
                }
                else if (foundNonRiscosso)
                {
                    payments.Add(new TmpPayment("debitor", "debitor", Decimal.Zero, (int)RTPaymentsTypeEnum.NonRiscosso));
                }
                else
                {
                    payments.Add(new TmpPayment("cash", "Contanti", Decimal.Zero));
                }

                // Check the amount on stored payments. Now no other
                // payment exists, so the subtotal is holded in the
                // cash (payment) amount
                if (_subtotal < 0)
                {
                    // Called only when no real payment exists and the subtotal is negative. This
                    // base version does nothing.
                    SwitchToCreditNote();
                }
            }

            // Sorted by PaymentType, highest first, so the RT-specific types go before plain ones.
            // Equal types keep the arrival order from PrintPayment. The list is replaced, so every
            // later count and position refers to the sorted order.
            payments = (from s in (payments) orderby s.PaymentType descending select s).ToList();

            
            #endregion
            // Send barcode with ESC command; on a serial line, barcodes the printer was not told of
            // are not sent at close.
            if (!SendBarcodesESCCommand() && MySerialBaseConnection != null) ClearBarcodes();

            // A 1-based position of the current payment, compared with payments.Count to spot the
            // last and second-to-last entries.
            int numPayment = 0;
            foreach (var pay in payments)
            {
                numPayment++;

                // Stays 0 (cash) for a zero-amount payment unless one of the two flags is set, and
                // for any unrecognised Type string.
                var paymentType = 0;

                if (pay.Amount > 0 || foundScontoAPagareBuoniMultiuso || foundNonRiscosso)
                {
                    // RT-specific types first get intermediate codes (500, 503, 600, 601). The
                    // firmware-dependent block below turns these into a printer type and index.
                    // Plain types map straight to printer codes 0 to 3.
                    switch ((RTPaymentsTypeEnum)pay.PaymentType)
                    {
                        case RTPaymentsTypeEnum.NonRiscosso:
                            paymentType = 500;
                            break;

                        case RTPaymentsTypeEnum.NonRiscossoSegueFattura:
                            paymentType = 503;
                            break;

                        case RTPaymentsTypeEnum.ScontoAPagare:
                            paymentType = 600;
                            break;

                        case RTPaymentsTypeEnum.ScontoAPagareBuoniMultiuso:
                            paymentType = 601;
                            break;

                        case RTPaymentsTypeEnum.Ticket:
                            paymentType = 3;
                            break;

                        default:
                            switch (pay.Type)
                            {
                                case "cash":
                                case "currency":
                                    paymentType = 0;
                                    break;
                                case "creditcard":
                                    paymentType = 2;
                                    break;
                                case "cheque":
                                    paymentType = 1;
                                    break;
                                case "voucher":
                                case "debitor":
                                case "subsidy":
                                case "customercard":
                                    paymentType = 3;
                                    break;
                            }
                            break;
                    }
                }

                // Defaults for each payment: justification 1, index 1. finalOperation stays 0
                // unless the prepay-card branch has already sent its own commands.
                var justification = 1;

                var index = 1;

                var finalOperation = 0;

                var commentPay = string.Empty;

                // Extended payment handling only runs when TRType is set and the firmware is new
                // enough. Otherwise every payment goes to the generic total command with the codes
                // computed above.
                if (!string.IsNullOrEmpty(MyInstance.TRType))
                {

                    // The release is parsed with the invariant culture, so a value like "10.04"
                    // reads the same on any system locale. Model "M" needs at least 10.04 and
                    // model "I" at least 6.04.
                    if ((MyInstance.TRType == "M" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.04m) || ((MyInstance.TRType == "I" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 6.04m)))
                    {
                        // Plain cash, cheque, card and ticket codes (0 to 3) skip the special
                        // handling and go straight to the generic total command.
                        if (paymentType != 0 &&
                            paymentType != 1 &&
                            paymentType != 2 &&
                            paymentType != 3)
                        {
                            // A positive pending rounding difference is sent once, in place of a
                            // small payment of 0.05 or less when more than one payment exists. It
                            // goes out as a cash line of type 6, index 0, carrying the difference
                            // amount. The flag is then cleared and continue skips the original
                            // small payment.
                            if (FlagPaymentDifference > 0 && pay.Amount <= 0.05m && paymentType != 503 && payments.Count > 1)
                            {
                                TmpPayment roundingPayment = new TmpPayment("cash", "Arro. DL N. 50/2017", FlagPaymentDifference);
                                paymentType = 6;
                                index = 0;
                                commentPay = string.Format("Payment {0}: {1}", roundingPayment.Type, roundingPayment.Amount);

                                SendPrintRecTotalCommand(roundingPayment, paymentType, index, justification, commentPay);
                                FlagPaymentDifference = 0;

                                continue;
                            }

                            // Prepay cards in read mode: look for transaction payments that are
                            // not prepayments, have the same amount, and whose type matches
                            // pay.Type by case-insensitive enum name.
                            var customer = BL.CurrentTransaction.Customer;
                            IEnumerable<TransPayment> customerPayments = null;
                            if (customer != null &&
                                BL.CurrentTransaction.Customer.CardType == DbCustomer.Types.PrepayCard &&
                                BL.CurrentTransaction.Customer.PrepayMode == PrepayMode.Read)
                            {
                                customerPayments = BL.CurrentTransaction.GetPayments().Where(p => !p.IsPrepayment && p.Amount == pay.Amount && p.Data.Type == (DbPayment.PaymentType)Enum.Parse(typeof(DbPayment.PaymentType), pay.Type, true));
                            }

                            // A matching prepay payment is sent as an adjustment command with type
                            // 2 and a VAT index, instead of a payment total. The 503 code is left
                            // to its own branch.
                            if (customer != null && customerPayments != null && customerPayments.Count() > 0 &&
                                BL.CurrentTransaction.Customer.CardType == DbCustomer.Types.PrepayCard &&
                                BL.CurrentTransaction.Customer.PrepayMode == PrepayMode.Read &&
                                paymentType != 503)
                            {
                                // The VAT index is 90 when CheckVatDep is false. It is 99 when the
                                // recharge VAT is missing, has no rt_vat_id field, or its id is
                                // not in vatsRTIDDep. Otherwise it is the mapped value.
                                var vatIndex = 90;

                                if (CheckVatDep())
                                {
                                    var prepayVat = BL.DB.GetVatByID(BL.DB.Shop.PrepayRechargeVatID, BL.CurrentTransaction.BookkeepingDate);
                                    if (prepayVat == null)
                                    {
                                        vatIndex = 99;
                                    }
                                    else
                                    {
                                        var rtVatField = prepayVat.GetOtherFieldByname("rt_vat_id");
                                        if (rtVatField != null)
                                        {
                                            var rtVatId = SafeConvert.ToInt32(rtVatField.Value);
                                            vatIndex = VatConverter.vatsRTIDDep.ContainsKey(rtVatId) ? VatConverter.vatsRTIDDep[rtVatId] : 99;
                                        }
                                        else
                                        {
                                            vatIndex = 99;
                                        }
                                    }
                                }

                                commentPay = string.Format("Payment {0}: {1}", pay.Type, pay.Amount);
                                paymentType = 2;
                                SendPrintRecItemAdjustment(pay, paymentType, vatIndex, justification, commentPay);

                                // When this single adjustment covers the whole transaction total
                                // and is the last payment, a zero cash total is sent after it.
                                // That gives the receipt a payment line.
                                if (BL.CurrentTransaction.Total == pay.Amount && numPayment == payments.Count)
                                {
                                    index = 1;
                                    paymentType = 0;
                                    var cashPayment = new TmpPayment("cash", "Contanti", Decimal.Zero);
                                    commentPay = string.Format("Payment {0}: {1}", cashPayment.Type, cashPayment.Amount);
                                    SendPrintRecTotalCommand(cashPayment, paymentType, index, justification, commentPay);
                                }
                                else if (pay.PaymentType == 5 && numPayment < payments.Count)
                                {
                                    var hasSubsidy = false;
                                    foreach (var otherPayment in payments)
                                    {
                                        if (otherPayment.PaymentType == 3 && BL.CurrentTransaction.Subsidy != null)
                                        {
                                            hasSubsidy = true;
                                        }
                                    }

                                    // If so and this is the second-to-last payment, a zero cash
                                    // total is sent and break leaves the loop. The last payment is
                                    // then never sent.
                                    if (hasSubsidy && numPayment == payments.Count - 1)
                                    {
                                        index = 1;
                                        paymentType = 0;
                                        var cashPayment = new TmpPayment("cash", "Contanti", Decimal.Zero);
                                        commentPay = string.Format("Payment {0}: {1}", cashPayment.Type, cashPayment.Amount);
                                        SendPrintRecTotalCommand(cashPayment, paymentType, index, justification, commentPay);
                                        break;
                                    }
                                }

                                // Marks the payment as already handled, so the generic total
                                // command after this block is skipped.
                                finalOperation = 1;
                            }
                            else if (paymentType == 500)
                            {
                                // Code 500 becomes printer type 5 with index 0.
                                paymentType = 5;
                                index = 0;
                            }
                            else if (paymentType == 503)
                            {
                                // Code 503 is sent only when it is the only payment. Alongside
                                // others it is skipped with no command at all.
                                if (payments.Count > 1)
                                {
                                    continue;
                                }

                                paymentType = 5;
                                index = 3;
                            }
                            else if (paymentType == 600)
                            {
                                // Code 600 becomes type 6 with index 0, and code 601 below becomes
                                // type 6 with index 1.
                                paymentType = 6;
                                index = 0;
                            }
                            else if (paymentType == 601)
                            {
                                paymentType = 6;
                                index = 1;
                            }
                        }
                    }
                }

                if (finalOperation == 0)
                {
                    // Generic path, used for every payment not already sent by the prepay branch
                    // or skipped by continue.
                    commentPay = string.Format("Payment {0}: {1}", pay.Type, pay.Amount);
                    SendPrintRecTotalCommand(pay, paymentType, index, justification, commentPay);
                }
            }

            var lotteryCode = string.Empty;

            // The lottery code is read from the transaction's custom field and is sent after all
            // payments, before the close command.
            if (BL != null && BL.CurrentTransaction != null && !string.IsNullOrEmpty(SafeConvert.ToString((BL.CurrentTransaction).GetCustomField("RT_LOTTERY_CODE"))))
            {
                lotteryCode = SafeConvert.ToString((BL.CurrentTransaction).GetCustomField("RT_LOTTERY_CODE"));
            }

            if (!string.IsNullOrEmpty(lotteryCode))
            {
                SendLotteryCodeCommand(lotteryCode, string.Format("Send Lottery Code {0}", lotteryCode));
            }

            var transNum = -1;

            // Close fiscal bill

            PerformClosingBillFinalOperations(string.Format("{0}: CloseFiscalBill", Name), out transNum);

            // Fallback order for the number: use the close result if positive, otherwise
            // calculateTransNum. If that is still -1, use 0. For example, a failed bill-number
            // query gives 0 - 1 = -1, so calculateTransNum is used.
            if (!(transNum > 0))
            {
                transNum = calculateTransNum;
            }

            if (transNum == -1)
            {
                transNum = 0;
            }

            this.Utils.Trc("{0}: LastBillNum={1}", this.Name, transNum);
            return transNum;
        }

        /// <summary>
        /// Hook called by CloseFiscalBill when only a made-up payment exists and the subtotal is
        /// negative. Here it is empty.
        /// </summary>
        public virtual void SwitchToCreditNote()
        {
            // derived classes must override this function to switch the printer to credit note mode
        }
        public virtual void SendPrintRecTotalCommand(TmpPayment pay, int paymentType, int index, int justification, string commentPay)
        {
            // The command is "1084", the operator code, the description padded to 32, the amount
            // in cents as 9 digits, the type, a 2-digit index and the justification. For example,
            // 12.50 becomes "000001250", and type 0, index 1, justification 1 add "0011".
            var cmdStr = String.Format("1084{0}{1}{2:000000000}{3}{4:00}{5}",
                                       PrinterOperatorCode,
                                       FormatString(ConvertString(pay.Description, true), 32),
                                       pay.Amount * 100,
                                       paymentType,
                                       index,
                                       justification);
                MyConnection.SendFrame(cmdStr, out string answer, MyTimeOut, Trl.T(commentPay));
        }
        public virtual void SendPrintRecItemAdjustment(TmpPayment pay, int paymentType, int index, int justification, string commentPay)
        {
            var answer = String.Empty;
            // 38 spaces stand in for the description field. Unlike the total command, the type and
            // index here are both written as two digits, so type 2 with VAT index 90 gives "0290".
            var blanks = " ".PadRight(38, ' ').Substring(0, 38);
            var cmdStr = String.Format("1090{0}{1}{2:000000000}{3:00}{4:00}{5}",
                                       PrinterOperatorCode,
                                       blanks,
                                       pay.Amount * 100,
                                       paymentType,
                                       index,
                                       justification);
            // The answer is not inspected. An error reply does not stop CloseFiscalBill from going
            // on to the next payment.
            MyConnection.SendFrame(cmdStr, out answer, MyTimeOut, Trl.T(commentPay));
        }
        public virtual void SendLotteryCodeCommand(string LotteryCode, string commentPay)
        {
            // The code is padded with spaces on the right to 16 characters and followed by "0000".
            // PadRight never truncates, so a longer code keeps its full length.
            var cmdStr = String.Format("1135{0}{1}0000", PrinterOperatorCode, LotteryCode.PadRight(16, ' '));
            MyConnection.SendFrame(cmdStr, out string answer, MyTimeOut, commentPay);

        }

        /// <summary>
        /// Empty here. It is virtual so a derived device can supply its own behaviour.
        /// </summary>
        public virtual void SendDirectIOCommand(string cmd, string data, string comment)
        {
        }

        /// <summary>
        /// Derived Classes can use this method to finalize to close fiscal bill opoerations.
        /// </summary>
        public virtual void PerformClosingBillFinalOperations(string commentClose, out int transNum)
        {
            // done records whether the close was accepted or found already done. RetriesExhausted
            // switches the end of the method to the voiding path.
            bool done = false;
            Int32 RetryNumber = 0;
            Int32 RetriesExhausted = 0;

            while (done == false)
            {
                RetryNumber = RetryNumber + 1;

                // The close frame gets a fixed 15-second timeout instead of MyTimeOut.
                done = MyConnection.SendFrame(
                              "1087" + PrinterOperatorCode,
                              out string answer,
                              15000,
                              Trl.T(commentClose));

                // Only an explicit ERR reply triggers a status query. A null reply just counts as
                // a failed attempt and loops.
                if (done == false && answer != null && answer.StartsWith("ERR"))
                {
                    string statusAnswer = string.Empty;

                    MyConnection.SendFrameNoCheck(
                                 "1074" + PrinterOperatorCode,
                                 out statusAnswer,
                                 MyTimeOut,
                                 String.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask printer status"),
                                 PrinterOperatorCode));

                    // Length over 19 is required because characters 16 and 19 of the status reply
                    // are read below.
                    if (statusAnswer != null && statusAnswer.StartsWith("1074") && statusAnswer.Length > 19)
                    {
                        // A "0" at position 16 resets the shared static retry counter to 1 and
                        // clears FlagRispostaNear.
                        if (statusAnswer.Substring(16, 1) == "0")
                        {
                            FiscalPrinterEpsonFP90III.FiscalDevice.MaxRetrycounter = 1;
                            FiscalPrinterEpsonFP90III.FiscalDevice.FlagRispostaNear = false;
                        }
                        Trace.Trc("Error on CloseFiscalBill, Check status : {0}", statusAnswer);

                        // Check if close coil
                        if (statusAnswer.Substring(19, 1) == "1")
                        {
                            // A "1" at position 19 means the receipt is already closed, so the
                            // failure is treated as success.
                            Trace.Trc("FiscalBill Already Closed, continue!!!");
                            done = true;
                            break;
                        }
                        else
                        {
                            Trace.Trc("FiscalBill Not Yet Closed, retry!!!");
                        }
                    }
                }
                // After a third failed attempt RetriesExhausted is set, which sends the receipt
                // down the voiding path below.
                if (!done && RetryNumber >= 3)
                {
                    Trace.Trc("Too many retry, exit!!!");
                    RetriesExhausted = 1;
                    break;
                }
            }

            // For model "I" with firmware 8.00 or newer and a non-empty RT_ERECEIPT field, the
            // calling thread is blocked for MyTimeOut milliseconds before anything else is sent.
            if (MyInstance.TRType == "I" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 8.00m)
            {
                var Erec = SafeConvert.ToString((BL.CurrentTransaction).GetCustomField("RT_ERECEIPT"));

                if (!string.IsNullOrEmpty(Erec))
                {
                    Thread.Sleep(MyTimeOut);
                }
            }

            // Close fiscal bill ESC

            if (ShouldTransmitEscModeBuffer)
            {
                // The barcode bytes go out only after the close command. Their length was
                // announced by SendBarcodesESCCommand before the payments.
                MySerialBaseConnection.SendBuffer(escModeBuffer);
            }

            if (RetriesExhausted == 1)
            {
                // After exhausted retries the locally calculated number is used, and the receipt
                // is voided.
                transNum = calculateTransNum;
                forceClosing();
            }
            else
            {
                // The number is one less than the printer's reported last bill: a reply of 124
                // gives 123. If the query fails it returns 0, which gives -1.
                transNum = GetLastBillNumber(allFiscalBills: true) - 1;
            }
        }

        /// <summary>
        /// Voids a receipt that could not be closed. It reads the subtotal, prints four fixed
        /// notice lines, voids the receipt, warns the operator, marks the shared voidTrans flag,
        /// and then retries the close up to three times.
        /// </summary>
        private void forceClosing()
        {
            var answer = string.Empty;
            bool done = false;

            // The subtotal reply supplies the amount that is reused for the cash command if
            // voiding answers with code 11.
            MyConnection.SendFrameNoCheck(
                    "1051" + PrinterOperatorCode,
                    out answer,
                          MyTimeOut,
                          String.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask subtotal"),
                          PrinterOperatorCode));

                // With no reply or an ERR reply, none of the voiding commands below are sent. Only
                // a null reply or error code "03" at positions 5 and 6 produces a message.
                if(answer == null || answer.Substring(0, 3) == "ERR")
                {
                    if(answer == null)
                    {
                        Owner.MsgError(Trl.T("Il registratore fiscale non risponde"));
                    }
                    else if(answer.Substring(5, 2) == "03")
                    {
                        Owner.MsgError(Trl.T("Fine carta o coperchio aperto"));
                    }
                }
                else
                {
                    // Characters 6 to 14 are the 9-digit subtotal, kept as text and passed on
                    // unchanged to the cash command.
                    var SubtotalRetry = answer.Substring(6, 9);

                    // Each notice line is "1067", the operator code, a line number from 1 to 4,
                    // and fixed text padded to 40 characters.
                    MyConnection.SendFrameNoCheck(
                    "1067" + PrinterOperatorCode + "1Attenzione!: Scontrino non valido.      ",
                        out answer,
                        MyTimeOut,
                        String.Format(Trl.T("Printer operator") + " {0} " + Trl.T("print additional line on fiscal ticket"),
                        PrinterOperatorCode));

                    MyConnection.SendFrameNoCheck("1067" + PrinterOperatorCode + "2Conservarlo ed allegarlo alla           ",
                        out answer,
                        MyTimeOut,
                        String.Format(Trl.T("Printer operator") + " {0} " + Trl.T("print additional line on fiscal ticket"),
                        PrinterOperatorCode));

                    MyConnection.SendFrameNoCheck("1067" + PrinterOperatorCode + "3chiusura fiscale.                       ",
                        out answer,
                        MyTimeOut,
                        String.Format(Trl.T("Printer operator") + " {0} " + Trl.T("print additional line on fiscal ticket"),
                        PrinterOperatorCode));

                    MyConnection.SendFrameNoCheck("1067" + PrinterOperatorCode + "4Scontrino non valido per il cliente.    ",
                        out answer,
                        MyTimeOut,
                        String.Format(Trl.T("Printer operator") + " {0} " + Trl.T("print additional line on fiscal ticket"),
                        PrinterOperatorCode));

                    // Void command. Its reply decides below whether a cash payment of the subtotal
                    // follows.
                    MyConnection.SendFrameNoCheck(
                        "1028" + PrinterOperatorCode,
                        out answer,
                        MyTimeOut,
                        String.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ticket voiding"),
                        PrinterOperatorCode));

                    Owner.MsgWarning(Trl.T("ATTENZIONE: scontrino non valido ai fini fiscali. Contattare l'assistenza per lo storno del pagamento"), 20);
                    Owner.MsgWarning(Trl.T("ATTENZIONE: Ribattere lo scontrino in cassa"), 20);

                    // A static flag, so it is shared by every instance of this device class.
                    FiscalPrinterEpsonFP90III.FiscalDevice.voidTrans = true;

                    // Only a void reply with "11" at positions 5 and 6 leads to sending "01" and
                    // the saved subtotal as a cash payment.
                    if (answer != null && answer.Length >= 7 && answer.Substring(5, 2) == "11")
                    {
                        MyConnection.SendFrameNoCheck("1069" + PrinterOperatorCode + "01" + SubtotalRetry,
                                                      out answer,
                                                      MyTimeOut,
                                                      String.Format(Trl.T("Printer operator") + " {1} " + Trl.T("Cash") + " {0}",
                                                      SubtotalRetry,
                                                      PrinterOperatorCode));
                    }
                }

            // Repeats close until the printer accepts it or the status shows the receipt already
            // closed, at most 3 times.
            int retryNumber = 0;
            // The post-increment allows the counter values 0, 1 and 2, so the close is tried at
            // most three times. Breaking on an already-closed status ends the loop early.
            while(done == false && retryNumber++ < 3)
            {
                done = MyConnection.SendFrame(
                              "1087" + PrinterOperatorCode,
                              out answer, 
                              15000,
                              String.Format(Trl.T("Printer operator") + " {0} " + Trl.T("close fiscal bill"),
                              PrinterOperatorCode));

                // Same recovery as in PerformClosingBillFinalOperations: on ERR, read the status
                // and stop if position 19 shows the receipt closed.
                if(done == false && answer != null && answer.StartsWith("ERR"))
                {
                    string statusAnswer = string.Empty;

                    MyConnection.SendFrameNoCheck(
                                 "1074" + PrinterOperatorCode,
                                 out statusAnswer,
                                 MyTimeOut,
                                 String.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask printer status"),
                                 PrinterOperatorCode));

                    if (statusAnswer != null && statusAnswer.StartsWith("1074") && statusAnswer.Length > 19)
                    {
                        if (statusAnswer.Substring(16, 1) == "0")
                        {
                            FiscalPrinterEpsonFP90III.FiscalDevice.MaxRetrycounter = 1;
                            FiscalPrinterEpsonFP90III.FiscalDevice.FlagRispostaNear = false;
                        }
                        Trace.Trc("Error on CloseFiscalBill, Check status : {0}", statusAnswer);

                        // Check if close coil
                        if (statusAnswer.Substring(19, 1) == "1")
                        {
                            Trace.Trc("FiscalBill Already Closed, continue!!!");
                            done = true;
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
        #endregion
 
        #region date and time synchronization
        protected override void SetDateTime()
        {
            Trace.Trc(Trl.T("try to read date time on rt"));

            string rtHour;

            string comment = string.Format("{0}: ReadDateTime", Name);
            string cmdStr = string.Format("4201");
            
            // With SendFrame the reply starts with the echoed command, which is skipped below.
            MyConnection.SendFrame(cmdStr, out rtHour, MyTimeOut, comment);

            // The reply echoes the 4-character command, followed by the date as ddMMyyHHmm. With
            // no reply the clock cannot be compared, so it is left as it is.
            if (rtHour == null) return;
            // Substring(4) drops the echoed "4201", leaving ten characters of day, month,
            // two-digit year, hour and minute.
            var rtHourObj = DateTime.ParseExact(rtHour.Substring(4), "ddMMyyHHmm", CultureInfo.InvariantCulture);

            Trace.Trc(Trl.T("RT date:{0}", rtHourObj.ToString("ddMMyyyyHHmm")));

            var currHourObj = DateTime.Now;

            Trace.Trc(Trl.T("system date:{0}", currHourObj.ToString("ddMMyyyyHHmm")));

            // A 5-minute tolerance in either direction: a printer 3 minutes off is left alone,
            // while 6 minutes off triggers a set.
            if (Math.Abs((rtHourObj - currHourObj).TotalMinutes) > 5)
            {
                Trace.Trc(Trl.T("try to set date time on rt"));

                comment = string.Format("{0}: SetDateTime", Name);
                // The time is taken at send time in the same ddMMyyHHmm layout that the read
                // command returns.
                cmdStr = string.Format("4001{0:ddMMyyHHmm}", DateTime.Now);

                MyConnection.SendFrame(cmdStr, out rtHour, MyTimeOut, comment);

                // Failure means no reply or a reply starting with ERR. After it, the method warns
                // on screen, waits 35 seconds, tries once more and reads the clock back to check.
                if (rtHour == null || (rtHour.Length >= 3 && rtHour.Substring(0, 3) == "ERR"))
                {
                    Trace.Trc(Trl.T("SetDate ERR, sleep 35 sec and retry"));
                    // force set date error
                    MyInstance.InternalOwner.WarningInformation(Trl.T("aggiornamento data/ora in corso, attendere prego..."));
                    Thread.Sleep(35000);

                    // retry set date time to device
                    comment = string.Format("{0}: SetDateTime", Name);
                    cmdStr = string.Format("4001{0:ddMMyyHHmm}", DateTime.Now);
                    // The result of this second set is only traced. The decision below rests on
                    // the clock read back afterwards.
                    MyConnection.SendFrame(cmdStr, out rtHour, MyTimeOut, comment);

                    if (rtHour == null || (rtHour.Length >= 3 && rtHour.Substring(0, 3) == "ERR"))
                    {
                        Trace.Trc(Trl.T("setting date time on rt error"));
                    }

                    // retry to read device date time
                    comment = string.Format("{0}: ReadDateTime", Name);
                    cmdStr = string.Format("4201");

                    MyConnection.SendFrame(cmdStr, out rtHour, MyTimeOut, comment);

                    // No reply counts as a clock that could not be set.
                    rtHourObj = rtHour == null ? DateTime.MinValue : DateTime.ParseExact(rtHour.Substring(4), "ddMMyyHHmm", CultureInfo.InvariantCulture);

                    Trace.Trc(Trl.T("RT date:{0}", rtHourObj.ToString("ddMMyyyyHHmm")));

                    currHourObj = DateTime.Now;

                    Trace.Trc(Trl.T("system date:{0}", currHourObj.ToString("ddMMyyyyHHmm")));

                    // A DateTime.MinValue from a missing reply is always far outside the 5-minute
                    // window, so it produces the warning.
                    if (Math.Abs((rtHourObj - currHourObj).TotalMinutes) > 5)
                    {
                        Owner.MsgWarning(Trl.T("Impossibile impostare l'ora sul registratore fiscale"), 20);
                    }
                    else
                    {
                        Trace.Trc(Trl.T("setting date time on rt successed"));
                        // hide force set date error
                        MyInstance.InternalOwner.WarningClose();
                    }
                }
                else
                {
                    Trace.Trc(Trl.T("setting date time on rt successed"));
                }
            }
            else
            {
                Trace.Trc(Trl.T("no need to set date time on rt"));
            }
        }
        #endregion

        #region Evaluation of daily closing
        public override bool OpenFiscalDay(DbOperator currentOperator)
        {
            // The closing number is stored before the printer is unlocked. The method returns true
            // in every case.
            lastPeriodClosingNumber = QueryClosingNumber();
            UnlockPrinterForFiscalReset();
            return true;
        }
        #endregion

    }
}
