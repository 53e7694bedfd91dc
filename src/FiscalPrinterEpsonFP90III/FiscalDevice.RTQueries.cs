/*
 * Sends text command frames to the fiscal printer over its connection and reads fixed-offset
 * fields out of the text replies. Most methods follow one pattern: build a frame, send it with
 * SendFrame, check that the reply starts with the expected echo, then parse digits at set
 * positions, with amounts given in cents. SaveRTInfo is the aggregate path. It pulls the status
 * strings through FiscalTelematicRecorder, fetches the LAN settings through GetLanInfo, reads the
 * extra daily totals cached in dataXML, and inserts one rt_status record. GetDataXML, which fills
 * dataXML through GetDailyAmount, has to run before SaveRTInfo. Otherwise those daily fields are
 * stored as zero, or as whatever values the last fill left behind.
 */
using System;
using System.Globalization;
using System.Media;
using QUAVORIX.Debug;
using QUAVORIX.DbHelper;
using QUAVORIX.FrontEnd.DataClasses;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using QUAVORIX.FrontEnd.Devices.Interfaces;
using QUAVORIX.FrontEnd.LocalDatabase;
using QUAVORIX.FrontEnd.UserInterface.Controls;
using System.Windows.Forms;
using FiscalPrinterEpsonFP90III.Enums;
using Translation = QUAVORIX.Translation;

namespace FiscalPrinterEpsonFP90III
{
    public partial class FiscalDevice : FiscalPrinterBase, IDrawer
    {
        /// <summary>
        /// Returns true only for reply codes '0' and '1'. Codes '2' to '6' return false and put a
        /// translated reason in mess. The static VoidAbleotherEJ flag is written only on the two
        /// success codes, so after a failure it keeps the value from the last success.
        /// </summary>
        public bool checkVoidable(int numFiscalClosing, int numFiscalDocument, DateTime documentDateTime, int kind, string deleteSerialNumber, out string mess)
        {
            // The frame is "9205", then kind, the serial number right-padded to 11 characters (for
            // example "ABC" becomes "ABC" plus 8 spaces), the date as ddMMyyyy, then the document
            // and closing numbers.
            string sendString = String.Format("9205{0}{1}{2}{3:0000}{4:0000}",
                        kind, deleteSerialNumber.PadRight(11, ' '), documentDateTime.ToString("ddMMyyyy"),
                        Utils.FormatInteger(numFiscalDocument, 4),//nrForStandardization
                        Utils.FormatInteger(numFiscalClosing, 4)
                    );

            string answer;
            // This call goes through MyInstance.MyConnection, while the other methods use
            // MyConnection. The boolean that SendFrame returns is ignored here, and only the reply
            // text decides the outcome.
            MyInstance.MyConnection.SendFrame(sendString, out answer, MyTimeOut, String.Format(Translation.Trl.T("Check document voidable or refundable SN") + " {0} Zrep {1} Rec {2}", deleteSerialNumber, numFiscalClosing, numFiscalDocument));

            bool ok = false;

            mess = string.Empty;

            // The outcome code is the fifth character of the reply. A reply of four characters or
            // fewer falls through and returns false with mess left empty.
            if (answer.Length > 4)
            {
                switch (answer[4])
                {
                    case '0':
                        {
                            Trace.Trc("voidable or refundable");
                            // Because VoidAbleotherEJ is static, every FiscalDevice instance
                            // shares it. Code '0' clears it and code '1' sets it, so callers read
                            // it right after a successful check.
                            FiscalDevice.VoidAbleotherEJ = false;
                            ok = true;
                        }
                        break;
                    case '1':
                        {
                            Trace.Trc("voidable or refundable but from other EJ card");
                            FiscalDevice.VoidAbleotherEJ = true;
                            ok = true;
                        }
                        break;
                    case '2':
                        {
                            Trace.Trc("Input parameters out of range");
                            mess = Translation.Trl.T("Input parameters out of range");
                            ok = false;
                        }
                        break;
                    case '3':
                        {
                            Trace.Trc("receipt already refund");
                            mess = Translation.Trl.T("receipt already refund");
                            ok = false;
                        }
                        break;
                    case '4':
                        {
                            Trace.Trc("receipt already void");
                            mess = Translation.Trl.T("receipt already void");
                            ok = false;
                        }
                        break;
                    case '5':
                        {
                            Trace.Trc("this is a refund receipt");
                            mess = Translation.Trl.T("this is a refund receipt");
                            ok = false;
                        }
                        break;
                    case '6':
                        {
                            Trace.Trc("this is a void receipt");
                            mess = Translation.Trl.T("this is a void receipt");
                            ok = false;
                        }
                        break;
                    // An unrecognised code returns false with an empty mess, so the caller cannot
                    // tell it apart from a reply that was too short.
                    default:
                        {
                            ok = false;
                        }
                        break;
                }
            }

            return ok;
        }

        /// <summary>
        /// num moves dataTrans by that many days before taking Date. With num 1 the reference point
        /// is the coming midnight, and with num 0 it is the midnight that started the day of
        /// dataTrans.
        /// </summary>
        public bool checkDateFromMidnight(DateTime dataTrans, int num)
        {
            //Guardo se la data trans (orario stampante RT) cade nell'intorno di 10 minuti della mezzanotte tra oggi e domani oppure ieri e oggi          

            DateTime mezzanotte = dataTrans.AddDays(num).Date;

            // The time of day is kept in dataTrans but dropped from mezzanotte, so the difference
            // measures the distance to that midnight. With num 0 the result is zero or negative.
            TimeSpan diffOreMezzanotte = mezzanotte.Subtract(dataTrans);
            double difference = Math.Abs(diffOreMezzanotte.TotalMinutes);

            // The bound is inclusive. For example, 23:55 with num 1 gives 5 minutes and returns
            // true, and 00:07 with num 0 gives 7 minutes and also returns true. Any num other than
            // 1 takes the "giorno prima" trace.
            if (difference <= 10)
            {
                if (num == 1)
                {
                    Trace.Trc("siamo nell'intorno delle 24:00, cerco rt_document su RT il giorno dopo");
                }
                else
                {
                    Trace.Trc("siamo nell'intorno delle 24:00, cerco rt_document su RT il giorno prima");
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Success requires a reply of at least six characters whose first four are "1047". The
        /// SendFrame return value is not checked, and an empty or mismatched reply gives false.
        /// </summary>
        public bool ExecRePrint()
        {
            bool ok = false;
            string answer;

            MyConnection.SendFrame("104701", out answer, MyTimeOut, Translation.Trl.T("RePrint Last Bill"));

            Trace.Trc("answer: {0}", answer);
            if (!string.IsNullOrEmpty(answer))
            {
                if ((answer.Length >= 6) && (answer.Substring(0, 4) == "1047"))
                {
                    ok = true;
                }
            }
            return ok;
        }

        /// <summary>
        /// ok becomes true for any non-empty reply, even when the prefix is not "2051". In that
        /// case grandTotalRefunds stays -1, so callers must check the value as well as the result.
        /// </summary>
        public bool GetGrandTotalRefunds(out decimal grandTotalRefunds)
        {
            grandTotalRefunds = -1;

            bool ok = false;
            string answer;

            MyConnection.SendFrame("20513800", out answer, MyTimeOut, Translation.Trl.T("Querying grand totals refunds"));

            if (!string.IsNullOrEmpty(answer))
            {
                if ((answer.Length >= 6) && (answer.Substring(0, 4) == "2051"))
                {
                    // Fourteen digits are read from offset 18 and hold cents. For example,
                    // "00000000012345" becomes 123.45.
                    grandTotalRefunds = decimal.Parse(answer.Substring(18, 14)) / 100;
                }

                ok = true;
            }

            return ok;
        }

        /// <summary>
        /// Returns 15 characters starting at offset 7 of the reply, or an empty string when the
        /// reply is missing, short, or does not start with "4219".
        /// </summary>
        public string GetLanInfo(string val)
        {
            string ret = string.Empty;

            string answer = string.Empty;
            // val is a string, so the "00" format does not pad it and the value is appended
            // exactly as given. For example, "10" produces the frame "4219010".
            string frame = string.Format("42190{0:00}", val);

            MyConnection.SendFrame(frame, out answer, MyTimeOut, Translation.Trl.T("Querying Lan Info"));

            Trace.Trc("answer: {0}", answer);
            if (!string.IsNullOrEmpty(answer) && (answer.Length >= 15) && (answer.Substring(0, 4) == "4219"))
            {
                ret = answer.Substring(7, 15);
            }

            return ret;
        }
        #region lottery info
        /// <summary>
        /// Returns false only when the reply carries result code "03" or "04". In every other case
        /// it returns true, including when there is no reply or the prefix is wrong. The ref
        /// parameters are written only on the paths that assign them, so otherwise they keep their
        /// incoming values.
        /// </summary>
        public bool GetLotterySingleStatus(
            string NumChiusura, string NumDoc, string DocDate,
            ref string _result, ref string _errCode, ref string _idAnsw, ref string _errType
        )
        {
            string answer = string.Empty;
            // Each number is left-padded with zeros to its width: closing 4, document 4, date 6.
            // For example, closing "12" becomes "0012". PadLeft does not shorten longer input, so
            // oversized values shift every later field.
            string frame = string.Format("921800000000{0}{1}{2}00", NumChiusura.PadLeft(4, '0'), NumDoc.PadLeft(4, '0'), DocDate.PadLeft(6, '0'));
            MyConnection.SendFrame(frame, out answer, MyTimeOut, "Querying Lottery Single Status");
            Trace.Trc("answer: {0}", answer);
            if (!string.IsNullOrEmpty(answer))
            {
                if ((answer.Length >= 15) && (answer.Substring(0, 4) == "9218"))
                {
                    // The two digits at offset 26 are cast straight to the enum without a range
                    // check. A number with no named member still converts, and GetEnumDescription
                    // receives it as-is.
                    LotteryClass.LotterySSResult resultCode = (LotteryClass.LotterySSResult)int.Parse(answer.Substring(26, 2));
                    _result = LotteryClass.GetEnumDescription(resultCode);
                    _idAnsw = SafeConvert.ToString(answer.Substring(33, 50));
                    // Only result codes "03" and "04" carry an error code, which is the five
                    // digits at offset 28. That code is both mapped to an enum description and
                    // matched as text to choose the untranslated _errType message.
                    if (answer.Substring(26, 2) == "03" || answer.Substring(26, 2) == "04")
                    {
                        LotteryClass.LotterySSErrCode errorCode = (LotteryClass.LotterySSErrCode)int.Parse(answer.Substring(28, 5));
                        _errCode = LotteryClass.GetEnumDescription(errorCode);
                        string errorCodeText = SafeConvert.ToString(answer.Substring(28, 5));
                        switch (errorCodeText)
                        {
                            case "00000":
                            case "00300":
                            case "00301":
                                _errType = "Error Blocked. It is needed that a technical person fix the trouble";
                                break;
                            case "00302":
                                _errType = "Error Temporary. RT printer will try to resend the lottery receipt avery 30 minutes";
                                break;
                            case "00303":
                            case "00304":
                            case "00305":
                            case "00306":
                                _errType = "Error Blocked. It is needed that a technical person fix the trouble";
                                break;
                            case "00307":
                            case "00308":
                                _errType = "Error Warning. It depends from the error: we are waiting from Tax Authory the specification";
                                break;
                            case "00309":
                                _errType = "Error Temporary. RT printer will try to resend the lottery receipt avery 30 minutes";
                                break;
                            case "99999":
                                _errType = "Error Blocked. It is needed that a technical person fix the trouble";
                                break;
                            // An error code with no entry in the table leaves _errType unchanged
                            // and returns false right away. The listed codes set _errType and then
                            // also return false.
                            default:
                                return false;
                        }
                        return false;
                    }
                }
            }
            return true;
        }
        #endregion
        #region Save RT Info
        /// <summary>
        /// Collects the current printer status and the totals passed in, and writes them as a
        /// single row. The optional queries run only on matching printer types and firmware levels.
        /// When a query is skipped, its fields fall back to 0, "NA", or the date parsed from
        /// "010101".
        /// </summary>
        public void SaveRTInfo(
            LocalDB DB,
            decimal GrandTotalAmount,
            int NClosing,
            decimal GrandTotalRefunds,
            decimal dailyTotal,
            decimal dailyRefunds,
            decimal dailyVoids,
            decimal GranTotalVoids,
            DateTime bookkeepingDate)
        {
            // Get fiscalprinter INFO
            string TRInfo = string.Empty;
            string TRLottery = string.Empty;

            FiscalTelematicRecorder.GetTRInfo(MyConnection, out TRInfo);

            // TRType is checked first, so CpuSwRelease is parsed only for types "M" or "I". The
            // release is compared as an invariant-culture decimal. For example, "6.02" parses to
            // 6.02, which is at least 6.01, so type "I" fetches the lottery info.
            if (!String.IsNullOrEmpty(MyInstance.TRType) &&
               (((MyInstance.TRType == "M") && (decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)10.01))
               ||
                ((MyInstance.TRType == "I") && (decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)6.01)))
               )
            {
                FiscalTelematicRecorder.GetLotteryInfo(MyConnection, NClosing, out TRLottery);
            }

            string RTAutenticationInfo = string.Empty;

            // This uses the same gate as the lottery query with higher thresholds, 10.04 for "M"
            // and 6.04 for "I". When the gate is not passed, RTAutenticationInfo stays empty and
            // RTFwAuthentication is stored as "NA".
            if (!String.IsNullOrEmpty(MyInstance.TRType) &&
               (((MyInstance.TRType == "M") && (decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)10.04))
               ||
                ((MyInstance.TRType == "I") && (decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)6.04)))
               )
            {
                FiscalTelematicRecorder.GetRTAuthInfo(MyConnection, out RTAutenticationInfo);
            }

            string RTEReceiptInfo = string.Empty;
            // Only type "I" at release 8.00 or later queries the e-receipt info. A null TRType
            // simply fails the equality test.
            if ((MyInstance.TRType == "I") && (decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)8.00))
            {
                FiscalTelematicRecorder.GetRTEReceiptInfo(MyConnection, NClosing, out RTEReceiptInfo);
            }


            // The expiry fields are six characters in ddMMyy form. Inserting "20" before the last
            // two characters turns them into ddMMyyyy, so the year is always read in the 2000s.
            string ExpCDConv = TRInfo.Substring(25, 6);
            string ExpCDConvSubs = ExpCDConv.Substring(0, 4) + "20" + ExpCDConv.Substring(4, 2);

            string ExpCAConv = TRInfo.Substring(31, 6);
            string ExpCAConvSubs = ExpCAConv.Substring(0, 4) + "20" + ExpCAConv.Substring(4, 2);

            string Ipaddr = string.Empty;

            // Each LAN code, 10 through 60, is a separate round trip. A field whose reply does not
            // match is stored as an empty string and does not stop the save.
            Ipaddr = GetLanInfo("10");
            string IpNet = string.Empty;
            IpNet = GetLanInfo("20");
            string IpGateway = string.Empty;
            IpGateway = GetLanInfo("30");
            string IpProxy = string.Empty;
            IpProxy = GetLanInfo("40");
            string Dns1 = string.Empty;
            Dns1 = GetLanInfo("50");
            string Dns2 = string.Empty;
            Dns2 = GetLanInfo("60");

            // TRInfo must hold at least 50 characters with digits at every parsed offset. A short
            // or non-numeric status makes Substring or int.Parse throw, and nothing is inserted.
            DbRtData rtData = new DbRtData()
            {
                ShopID = DB.Shop.ID,
                TillID = DB.Till.ID,
                RTType = SafeConvert.ToString(TRInfo.Substring(6, 1)),
                SerialNumber = MyInstance.SerialNumber,
                MainStatus = SafeConvert.ToString((MainStatus)int.Parse(TRInfo.Substring(7, 2))),
                SubStatus = SafeConvert.ToString((SubStatus)int.Parse(TRInfo.Substring(9, 2))),
                DailyOpen = int.Parse(TRInfo.Substring(11, 1)),
                NoWorkingPeriod = SafeConvert.ToInt32((NonWorkingPeriod)int.Parse(TRInfo.Substring(12, 1))),
                FileToSend = int.Parse(TRInfo.Substring(13, 4)),
                OldFileToSend = int.Parse(TRInfo.Substring(17, 4)),
                FileRejected = int.Parse(TRInfo.Substring(21, 4)),
                ExpiryCD = DateTime.ParseExact(ExpCDConvSubs, "ddMMyyyy", CultureInfo.InvariantCulture),
                ExpiryCA = DateTime.ParseExact(ExpCAConvSubs, "ddMMyyyy", CultureInfo.InvariantCulture),
                BuilNumber = int.Parse(TRInfo.Substring(37, 4)),
                DGFEFIleSystem = int.Parse(TRInfo.Substring(41, 1)),
                TrainingMode = int.Parse(TRInfo.Substring(42, 1)),
                LastFWUpdateResult = int.Parse(TRInfo.Substring(43, 1)),
                ArchivedRejFiles = int.Parse(TRInfo.Substring(44, 4)),
                OutOfService = int.Parse(TRInfo.Substring(48, 1)),
                RecoveryCertificate = int.Parse(TRInfo.Substring(49, 1)),
                RTTimestamp = DateTime.Now,
                GrandTotalAmount = GrandTotalAmount,
                NumberFiscalDailyClosure = NClosing,
                CreditNotesGrandTotalAmount = GrandTotalRefunds,
                DailyTotalAmount = dailyTotal,
                DailyRefundsAmount = dailyRefunds,
                DailyVoidsAmount = dailyVoids,
                GrandTotalVoids = GranTotalVoids,
                BookKeepingDate = bookkeepingDate,
                IpAddr = Ipaddr,
                IpNet = IpNet,
                IpGat = IpGateway,
                IpPro = IpProxy,
                IpDns1 = Dns1,
                IpDns2 = Dns2,
                Firmware = ValueOfCpuSwRelease,
                LotteryZrepNum = (String.IsNullOrEmpty(TRLottery)) ? 0 : int.Parse(TRLottery.Substring(14, 4)),
                LotteryRequestDate = (String.IsNullOrEmpty(TRLottery)) ? DateTime.ParseExact("010101", "ddMMyy", CultureInfo.InvariantCulture) : DateTime.ParseExact(TRLottery.Substring(18, 6), "ddMMyy", CultureInfo.InvariantCulture),
                LotteryFilesToSend = (String.IsNullOrEmpty(TRLottery)) ? 0 : int.Parse(TRLottery.Substring(26, 4)),
                LotteryOldFiles = (String.IsNullOrEmpty(TRLottery)) ? 0 : int.Parse(TRLottery.Substring(30, 4)),
                LotteryRejFiles = (String.IsNullOrEmpty(TRLottery)) ? 0 : int.Parse(TRLottery.Substring(34, 4)),
                LotteryReceiptInTheArray = (String.IsNullOrEmpty(TRLottery)) ? 0 : int.Parse(TRLottery.Substring(38, 4)),
                LotteryReceiptInTheFolderToSend = (String.IsNullOrEmpty(TRLottery)) ? 0 : int.Parse(TRLottery.Substring(42, 4)),
                LotteryReceiptOK = (String.IsNullOrEmpty(TRLottery)) ? 0 : int.Parse(TRLottery.Substring(46, 4)),
                LotteryReceiptRej = (String.IsNullOrEmpty(TRLottery)) ? 0 : int.Parse(TRLottery.Substring(50, 4)),
                RTFwAuthentication = (String.IsNullOrEmpty(RTAutenticationInfo)) ? "NA" : RTAutenticationInfo.Substring(8, 1),
                RTDailyPartialPayment = (dataXML != null) ? dataXML.Acconti : 0,
                RTDailyFreeOfCharge = (dataXML != null) ? dataXML.Omaggi : 0,
                RTDailyDisposableVouchers = (dataXML != null) ? dataXML.BuoniMonouso : 0,
                RTDailyNoPaidGoodsService = (dataXML != null) ? dataXML.NonRiscossoBeniServizi : 0,
                RTDailyNoPaidGoods = (dataXML != null) ? dataXML.NonRiscossoBeni : 0,
                RTDailyNoPaidService = (dataXML != null) ? dataXML.NonRiscossoServizi : 0,
                RTDailyNoPaidInvoice = (dataXML != null) ? dataXML.NonRiscossoSegueFattura : 0,
                RTDailyNoPaidSSN = (dataXML != null) ? dataXML.NonRiscossoSSN : 0,
                RTDailyDiscountOfPayment = (dataXML != null) ? dataXML.ScontoPagareGenerici : 0,
                RTDailyMultiDiscountOfPayment = (dataXML != null) ? dataXML.ScontoPagareMultiuso : 0,
                RTDailyRoundedUp = (dataXML != null) ? dataXML.ArrotondamentoUp : 0,
                RTDailyRoundedDown = (dataXML != null) ? dataXML.ArrotondamentoDown : 0,
                RTEReceiptDate = (String.IsNullOrEmpty(RTEReceiptInfo)) ? DateTime.ParseExact("010101", "ddMMyy", CultureInfo.InvariantCulture) : DateTime.ParseExact(RTEReceiptInfo.Substring(18, 6), "ddMMyy", CultureInfo.InvariantCulture),
                RTEReceiptZrepNum = (String.IsNullOrEmpty(RTEReceiptInfo)) ? 0 : int.Parse(RTEReceiptInfo.Substring(14, 4)),
                RTEReceiptFilesToSend = (String.IsNullOrEmpty(RTEReceiptInfo)) ? 0 : int.Parse(RTEReceiptInfo.Substring(26, 4)),
                RTEReceiptFilesSent = (String.IsNullOrEmpty(RTEReceiptInfo)) ? 0 : int.Parse(RTEReceiptInfo.Substring(30, 4)),
                RTEReceiptRejFiles = (String.IsNullOrEmpty(RTEReceiptInfo)) ? 0 : int.Parse(RTEReceiptInfo.Substring(34, 4)),
                RTEReceiptKind = (String.IsNullOrEmpty(RTEReceiptInfo)) ? 0 : int.Parse(RTEReceiptInfo.Substring(24, 2))
            };

            // Copies the rtData values column by column into a generic record for the rt_status
            // table. The column names here are the table schema, so renaming a property in
            // DbRtData does not change them.
            DbGenericRecord r = new DbGenericRecord();
            r.SetTableName("rt_status");
            r["shop_id"] = rtData.ShopID;
            r["till_id"] = rtData.TillID;
            r["rttype"] = rtData.RTType;
            r["serial_number"] = rtData.SerialNumber;
            r["main_status"] = rtData.MainStatus;
            r["sub_status"] = rtData.SubStatus;
            // Any non-zero daily-open digit is stored as 1, so the column only ever holds 0 or 1.
            // The same clamp is applied to TrainingMode further down.
            if (rtData.DailyOpen > 0) rtData.DailyOpen = 1;
            r["daily_open"] = rtData.DailyOpen;
            r["no_working_period"] = rtData.NoWorkingPeriod;
            r["file_to_send"] = rtData.FileToSend;
            r["old_file_to_send"] = rtData.OldFileToSend;
            r["file_rejected"] = rtData.FileRejected;
            r["expiry_cd"] = rtData.ExpiryCD;
            r["expiry_ca"] = rtData.ExpiryCA;
            r["rt_build_number"] = rtData.BuilNumber;
            if (rtData.TrainingMode > 0) rtData.TrainingMode = 1;
            r["training_mode"] = rtData.TrainingMode;
            r["rttimestamp"] = rtData.RTTimestamp;

            r["grand_total_amount"] = rtData.GrandTotalAmount;
            r["cn_grand_total_amount"] = rtData.CreditNotesGrandTotalAmount;
            r["number_fiscal_daily_closure"] = rtData.NumberFiscalDailyClosure;
            r["daily_total_amount"] = rtData.DailyTotalAmount;
            r["daily_refund_amount"] = rtData.DailyRefundsAmount;
            r["daily_void_amount"] = rtData.DailyVoidsAmount;
            r["grand_total_void"] = rtData.GrandTotalVoids;
            r["bookkeeping_date"] = rtData.BookKeepingDate;
            r["ip_address"] = rtData.IpAddr;
            r["ip_netmask"] = rtData.IpNet;
            r["ip_gateway"] = rtData.IpGat;
            r["ip_proxy"] = rtData.IpPro;
            r["ip_dns1"] = rtData.IpDns1;
            r["ip_dns2"] = rtData.IpDns2;
            r["Firmware"] = rtData.Firmware;
            r["DGFE_File_System"] = rtData.DGFEFIleSystem;
            r["Last_FW_Update_Result"] = rtData.LastFWUpdateResult;
            r["Archived_Rej_Files"] = rtData.ArchivedRejFiles;
            r["Out_Of_Service"] = rtData.OutOfService;
            r["Recovery_Certificate"] = rtData.RecoveryCertificate;

            r["Lottery_Request_Date"] = rtData.LotteryRequestDate;
            r["Lottery_Zrep_Num"] = rtData.LotteryZrepNum;
            r["Lottery_Files_To_Send"] = rtData.LotteryFilesToSend;
            r["Lottery_Old_Files"] = rtData.LotteryOldFiles;
            r["Lottery_Rej_Files"] = rtData.LotteryRejFiles;
            r["Lottery_Receipt_In_The_Array"] = rtData.LotteryReceiptInTheArray;
            r["Lottery_Receipt_In_FolderToSnd"] = rtData.LotteryReceiptInTheFolderToSend;
            r["Lottery_Receipt_OK"] = rtData.LotteryReceiptOK;
            r["Lottery_Receipt_Rej"] = rtData.LotteryReceiptRej;
            r["rt_firmware_authentication"] = rtData.RTFwAuthentication;
            r["rt_daily_partial_payment"] = rtData.RTDailyPartialPayment;
            r["rt_daily_free_of_charge"] = rtData.RTDailyFreeOfCharge;
            r["rt_daily_disposable_vouchers"] = rtData.RTDailyDisposableVouchers;
            r["rt_daily_no_paid_goods_service"] = rtData.RTDailyNoPaidGoodsService;
            r["rt_daily_no_paid_goods"] = rtData.RTDailyNoPaidGoods;
            r["rt_daily_no_paid_service"] = rtData.RTDailyNoPaidService;
            r["rt_daily_no_paid_invoice"] = rtData.RTDailyNoPaidInvoice;
            r["rt_daily_no_paid_ssn"] = rtData.RTDailyNoPaidSSN;
            r["rt_daily_discount_of_payment"] = rtData.RTDailyDiscountOfPayment;
            r["rt_daily_m_discount_of_payment"] = rtData.RTDailyMultiDiscountOfPayment;
            r["rt_daily_rounded_up"] = rtData.RTDailyRoundedUp;
            r["rt_daily_rounded_down"] = rtData.RTDailyRoundedDown;
            r["rt_ereceipt_date"] = rtData.RTEReceiptDate;
            r["rt_ereceipt_zrep_num"] = rtData.RTEReceiptZrepNum;
            r["rt_ereceipt_files_to_send"] = rtData.RTEReceiptFilesToSend;
            r["rt_ereceipt_sent"] = rtData.RTEReceiptFilesSent;
            r["rt_ereceipt_rej_files"] = rtData.RTEReceiptRejFiles;
            r["rt_ereceipt_kind"] = rtData.RTEReceiptKind;

            // This is reached only if every parse above succeeded. One failed Substring or Parse
            // throws before any row is inserted.
            DB.InsertPluginRecord(r);
        }
        #endregion

        /// <summary>
        /// Creates dataXML on first use. It then zeroes the three fields that are summed across
        /// departments, because they use += and would otherwise keep adding to the previous run's
        /// totals. The other ten fields are overwritten directly.
        /// </summary>
        public void GetDataXML()
        {
            if (dataXML == null) dataXML = new RTFIscalPrinterClosingDataXML7();

            dataXML.Acconti = 0;
            dataXML.Omaggi = 0;
            dataXML.BuoniMonouso = 0;
            // Loops over the ten departments 90 through 99, making three queries each. For
            // example, for department 90 the Acconti query sends cmdGetDailyData followed by "70"
            // and "90".
            for (int rep = 90; rep <= 99; rep++)
            {
                dataXML.Acconti += GetDailyAmount(70, rep, string.Format("Acconti reparto {0}", rep));
                dataXML.Omaggi += GetDailyAmount(71, rep, string.Format("Omaggi reparto {0}", rep));
                dataXML.BuoniMonouso += GetDailyAmount(72, rep, string.Format("BuonoMonouso reparto {0}", rep));
            }

            dataXML.NonRiscossoBeniServizi = GetDailyAmount(73, 0, "NonRiscossoBeniServizi");
            dataXML.NonRiscossoBeni = GetDailyAmount(74, 0, "NonRiscossoBeni");
            dataXML.NonRiscossoServizi = GetDailyAmount(75, 0, "NonRiscossoServizi");
            dataXML.NonRiscossoSegueFattura = GetDailyAmount(76, 0, "NonRiscossoSegueFattura");
            dataXML.NonRiscossoFattureDirette = GetDailyAmount(77, 0, "NonRiscossoFattureDirette");
            dataXML.NonRiscossoSSN = GetDailyAmount(78, 0, "NonRiscossoSSN");
            dataXML.ScontoPagareGenerici = GetDailyAmount(79, 0, "ScontoPagareGenerici");
            dataXML.ScontoPagareMultiuso = GetDailyAmount(80, 0, "ScontoPagareMultiuso");
            dataXML.ArrotondamentoDown = GetDailyAmount(81, 0, "ArrotondamentoDown");
            dataXML.ArrotondamentoUp = GetDailyAmount(82, 0, "ArrotondamentoUp");
        }

        /// <summary>
        /// rep 0 means there is no department suffix, and any other value is appended without
        /// padding. The reply must echo the full command and be at least 28 characters long.
        /// Otherwise the method returns 0, so a failed query looks the same as a genuine zero
        /// amount.
        /// </summary>
        public decimal GetDailyAmount(int index, int rep, string desc)
        {
            decimal amount = 0;
            string cmd = string.Empty;
            if (rep != 0)
            {
                cmd = string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", cmdGetDailyData, index, rep);
            }
            else
            {
                cmd = string.Format("{0}{1}", cmdGetDailyData, index);
            }
            string answer;
            // A fixed timeout of 10000 is used here instead of MyTimeOut. This affects all 40
            // calls made from GetDataXML.
            MyConnection.SendFrame(cmd, out answer, 10000, Translation.Trl.T(desc));
            if (answer != null && answer.Length >= 28 && answer.StartsWith(cmd))
            {
                // Ten digits at offset 18 hold cents. For example, "0000012345" becomes 123.45.
                amount = decimal.Parse(answer.Substring(18, 10)) / 100;
            }
            return amount;
        }

        /// <summary>
        /// Follows the same pattern as GetGrandTotalRefunds. Any non-empty reply makes ok true, and
        /// grandTotalVoids stays -1 unless the reply starts with "2051".
        /// </summary>
        public bool GetGrandTotalVoids(out decimal grandTotalVoids)
        {
            grandTotalVoids = -1;

            bool ok = false;
            string answer;

            MyConnection.SendFrame("205139", out answer, MyTimeOut, Translation.Trl.T("Querying grand totals voids"));

            if (!string.IsNullOrEmpty(answer))
            {
                if ((answer.Length >= 6) && (answer.Substring(0, 4) == "2051"))
                {
                    grandTotalVoids = decimal.Parse(answer.Substring(18, 14)) / 100;
                }

                ok = true;
            }

            return ok;
        }


        /// <summary>
        /// Unlike the grand-total queries, this one matches the full six-character echo "205037".
        /// The amount is nine cent digits from offset 19, divided by 100.
        /// </summary>
        public bool GetFiscalTotalVoids(out decimal fiscalTotalVoids)
        {
            fiscalTotalVoids = -1;

            bool ok = false;
            string answer = string.Empty;

            MyConnection.SendFrame("205037", out answer, MyTimeOut, Translation.Trl.T("Querying daily totals voids"));

            if (!string.IsNullOrEmpty(answer))
            {
                if ((answer.Length >= 6) && (answer.Substring(0, 6) == "205037"))
                {
                    fiscalTotalVoids = decimal.Parse(answer.Substring(19, 9)) / 100;
                }

                ok = true;
            }

            return ok;
        }

        /// <summary>
        /// The item number is formatted to two digits and appended to cmdGetDailyData, and "00" is
        /// added only to the frame that is sent. The reply is checked against the prefix without
        /// that "00".
        /// </summary>
        public bool GetPeriodicalData(PeriodicDataItems whichItem, out int number, out decimal amount)
        {
            number = 0;
            amount = 0;

            string cmd = cmdGetDailyData + Utils.FormatInteger((int)whichItem, 2);
            string fullCmd = cmd + "00";

            bool ok;
            string answer;


            // The conditions short-circuit, so IndexOf runs only on a non-empty reply. A reply
            // must both be sent successfully and start with cmd for ok to be true.
            ok = (MyConnection.SendFrame(fullCmd, out answer, MyTimeOut, Translation.Trl.T("Querying periodic data")) && !String.IsNullOrEmpty(answer) && (answer.IndexOf(cmd) == 0));


            if (ok)
            {
                // Only Invoices yield both a count and an amount. FiscalReceiptCreditNotes yield
                // only a count, reading a different slice of the reply. Any other item returns
                // true with number and amount left at 0.
                switch (whichItem)
                {
                    case PeriodicDataItems.Invoices:
                        number = Utils.ParseInteger(answer, 9, 9);
                        amount = Utils.ParseCents(answer, 18, 10);
                        break;
                    case PeriodicDataItems.FiscalReceiptCreditNotes:
                        number = Utils.ParseInteger(answer, 18, 10);
                        break;
                }
            }

            return ok;
        }

        /// <summary>
        /// Returns true without sending any frame. Because it is virtual, a derived class can
        /// supply the real behaviour.
        /// </summary>
        public virtual bool OpenFiscalReceipt(string comment)
        {
            return true;
        }

        /// <summary>
        /// Returns true without sending anything and ignores all of its arguments.
        /// </summary>
        public virtual bool OpenDirectInvoice(string invoiceNum, string[] customer, string[] header, string comment)
        {
            return true;
        }
    }
}
