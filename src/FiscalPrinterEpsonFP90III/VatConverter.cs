/*
 * Reads VAT rates and department settings from the fiscal device over its connection, reads the
 * rates stored per department in the local rt_vats table, and compares the two. It can also
 * rewrite the device's VAT groups and departments from that table. All results live in static
 * dictionaries keyed 0 to 9. The Load methods fill these dictionaries through AddVat, AddSaleType
 * and AddVatDate. CheckVatMap then compares them and sets or reads the shared rt_date_next flag.
 * Sale types are handled only when FiscalDevice reports TRType "M" with CpuSwRelease at least
 * 10.04, or TRType "I" with at least 6.04; this condition is repeated inline wherever it is
 * needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Data;
using System.IO.Ports;
using QUAVORIX.Debug;
using System.Xml.Serialization;
using System.Globalization;
using QUAVORIX.DbHelper;
using QUAVORIX.Translation;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.LocalDatabase;


namespace FiscalPrinterEpsonFP90III
{
    static class VatConverter
    {

        /// <summary>
        /// Device rate per VAT group, with keys 0 to 9; key 0 is never queried, so it holds 0.
        /// LoadRTVats sets this to null when no group has a rate, and CheckVatMap then returns -1.
        /// </summary>
        public static Dictionary<int, decimal> vatsRTTable = new Dictionary<int, decimal>();
        /// <summary>
        /// Device rate for departments 90 to 98, stored at keys 1 to 9, found through each
        /// department's VAT group.
        /// </summary>
        public static Dictionary<int, decimal> vatsRTDepTable = new Dictionary<int, decimal>();
        /// <summary>
        /// Device sale type per department key after LoadRTDepVats remaps it (1 becomes 2, any
        /// other value becomes 1); filled only under the TRType/CpuSwRelease condition.
        /// </summary>
        public static Dictionary<int, int> vatsRTDepSaleType = new Dictionary<int, int>();
        /// <summary>
        /// Local rate per DEP slot 0 to 9 from rt_vats; slots with no row stay 0.
        /// </summary>
        public static Dictionary<int, decimal> vatsQuavorixRTTable = new Dictionary<int, decimal>();
        /// <summary>
        /// Local sale type per DEP slot; 0 for any slot without a rate, so AreSalesEqual skips it.
        /// </summary>
        public static Dictionary<int, int> vatsQuavorixRTTableSaleType = new Dictionary<int, int>();
        /// <summary>
        /// Local date per DEP slot, null when the row's date is DateTime.MinValue; a slot with a
        /// date lets a rate mismatch pass and sets rt_date_next.
        /// </summary>
        public static Dictionary<int, DateTime?> vatsQuavorixRTTableDate = new Dictionary<int, DateTime?>();
        /// <summary>
        /// Maps each rt_vats row ID to device department DEP + 89 (DEP 1 gives 90). Entries are
        /// only added or overwritten, never removed.
        /// </summary>
        public static Dictionary<int, int> vatsRTIDDep = new Dictionary<int, int>();
        /// <summary>
        /// Set by AreDictionariesEqual when a mismatch is excused by a dated slot; CheckVatMap
        /// resets it first and turns it into -3.
        /// </summary>
        public static bool rt_date_next = false;

        /// <summary>
        /// Command prefixes that start the frames sent by the service and parse methods.
        /// </summary>
        public const string cmdTRReadService = "9202";
        public const string cmdTRparse = "2050";
        public const string cmdTRSetService = "9002";


        /// <summary>
        /// Queries groups 1 to 9 one by one. A group that reads 0, including one whose reply was
        /// rejected, leaves its slot at 0. If any slot is non-zero, all ten slots are written into
        /// vatsRTTable, so stale keys are overwritten.
        /// </summary>
        public static void LoadRTVats(BLogic _BL)
        {
            decimal[] rtvats = new decimal[10];
            bool anyVatSet = false;
            for (int rtIndex = 1; rtIndex < 10; rtIndex++)
            {
                decimal vatPercent = new decimal();
                vatPercent = GetVatValues(rtIndex);
                if (vatPercent != 0)
                {
                    rtvats[rtIndex] = vatPercent;
                    anyVatSet = true;
                }
            }
            if (anyVatSet)
            {
                // Needed because a previous call may have left the table null.
                if (vatsRTTable == null)
                {
                    vatsRTTable = new Dictionary<int, decimal>();
                }
                AddVat(rtvats, vatsRTTable);
            }
            else
            {
                vatsRTTable = null;
            }
        }

        /// <summary>
        /// Asks departments 90 to 98 (rtIndex + 89) for their VAT group and sale type, then takes
        /// the group's rate from vatsRTTable. This requires vatsRTTable to be non-null and to
        /// contain the reported group. A group outside 0 to 9 throws KeyNotFoundException. vatGroup
        /// and saleTypes are not reset per loop, so an empty reply reuses the previous department's
        /// values.
        /// </summary>
        public static void LoadRTDepVats(BLogic _BL)
        {
            decimal[] rtvats = new decimal[10];
            decimal[] rttypes = new decimal[10];
            int vatGroup = 0;
            int saleTypes = 0;
            for (int rtIndex = 1; rtIndex < 10; rtIndex++)
            {
                VatConverter.GetDepVatValues(rtIndex + 90 - 1, ref vatGroup, ref saleTypes);
                rtvats[rtIndex] = vatsRTTable[vatGroup];
                if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && ((FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)10.04) || (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)6.04)))
                {
                    // Example: a device sale type of 1 is stored as 2, and 0 or 2 is stored as 1.
                    if (saleTypes == 1)
                        saleTypes = 2;
                    else
                        saleTypes = 1;
                    rttypes[rtIndex] = saleTypes;
                }
            }
            // Slot 0 of rtvats is never set, so key 0 always gets 0, matching key 0 of the other
            // tables.
            VatConverter.AddVat(rtvats, vatsRTDepTable);
            if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && ((FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)10.04) || (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)6.04)))
            {
                VatConverter.AddSaleType(rttypes, vatsRTDepSaleType);
            }
        }

        /// <summary>
        /// Does nothing if rt_vats is missing, leaving the local tables as they were. Rows come in
        /// DEP order. Only rows flagged rt_snd_vat = 1 are read when that column exists; otherwise
        /// all rows are read and a warning is shown. Slot 0 of saleTypes starts at 0 and slots 1 to
        /// 9 at 1.
        /// </summary>
        public static void LoadQUAVORIXVats(BLogic _BL)
        {
            LocalDB db = _BL.DB;
            decimal[] vats = new decimal[10];
            DateTime?[] vatsDate = new DateTime?[10];
            decimal[] saleTypes = new decimal[] { 0, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
            if (db.TableExists("rt_vats"))
            {
                DbRtVat[] rtvats;
                var strSql = string.Format("SELECT * FROM rt_vats order by dep");

                DataTable dt = _BL.DB.ExecuteDataTable(strSql);
                DataColumnCollection columns = dt.Columns;
                if (columns.Contains("rt_snd_vat"))
                {
                    rtvats = _BL.DB.SelectObjectArray<DbRtVat>("SELECT * FROM rt_vats where rt_snd_vat = 1 order by dep");
                }
                else
                {
                    rtvats = _BL.DB.SelectObjectArray<DbRtVat>("SELECT * FROM rt_vats order by dep");
                    _BL.MsgWarning("Colonna mancante rt_snd_vat nella tabella rt_vats. Chiudere la cassa e lanciare script sul DB");
                }

                // i counts every row read, including rows whose DEP is outside 1 to 9.
                int i = 0;
                foreach (DbRtVat rtvat in rtvats)
                {
                    i++;
                    if (rtvat.DEP > 0 && rtvat.DEP < 10)
                    {
                        bool present = false;
                        // The duplicate check walks slots 0 to i-2 of the slot arrays, which are
                        // indexed by DEP. For example, the third row is checked against slots 0
                        // and 1.
                        for (int j = 0; j < i - 1; j++)
                        {
                            if (rtvat.RTDATE == DateTime.MinValue)
                            {
                                // An undated row matches only a slot with the same rate, no date
                                // and the same sale type.
                                if (rtvat.VatPercent == vats[j] && !vatsDate[j].HasValue && rtvat.RTSaleTypes == saleTypes[j])
                                {
                                    present = true;
                                    break;
                                }
                            }
                            else
                            {
                                if (rtvat.VatPercent == vats[j] && rtvat.RTDATE == vatsDate[j] && rtvat.RTSaleTypes == saleTypes[j])
                                {
                                    present = true;
                                    break;
                                }
                            }
                        }
                        // The ID-to-department mapping is recorded even for a row that is then
                        // skipped as a duplicate.
                        if (vatsRTIDDep.ContainsKey(rtvat.ID))
                            vatsRTIDDep[rtvat.ID] = rtvat.DEP + 90 - 1;
                        else
                            vatsRTIDDep.Add(rtvat.ID, rtvat.DEP + 90 - 1);
                        if (present)
                            continue;

                        // A later row with the same DEP overwrites the earlier one's values in
                        // every array.
                        vats[rtvat.DEP] = rtvat.VatPercent;

                        if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && ((FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)10.04) || (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)6.04)))
                        {
                            // A sale type of 0 keeps the slot's default of 1 and only shows a
                            // message.
                            if (rtvat.RTSaleTypes != 0)
                            {
                                saleTypes[rtvat.DEP] = rtvat.RTSaleTypes;
                            }
                            else
                            {
                                string msg = string.Format("Sales attribute null for department {0} in rt_vats, try to setting default GOOD", rtvat.DEP);
                                FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T(msg));
                            }
                        }

                        // DateTime.MinValue is read as no date.
                        if (rtvat.RTDATE == DateTime.MinValue)
                        {
                            vatsDate[rtvat.DEP] = null;
                        }
                        else
                        {
                            vatsDate[rtvat.DEP] = rtvat.RTDATE;
                        }
                    }
                }
                VatConverter.AddVat(vats, vatsQuavorixRTTable);
                VatConverter.AddVatDate(vatsDate, vatsQuavorixRTTableDate);

                if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && ((FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)10.04) || (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)6.04)))
                {
                    // Slots with no rate get sale type 0, so AreSalesEqual ignores them instead of
                    // comparing the default 1.
                    for (int z = 0; z < 10; z++)
                    {
                        if (vats[z] == 0)
                            saleTypes[z] = 0;

                    }
                    VatConverter.AddSaleType(saleTypes, vatsQuavorixRTTableSaleType);
                }
            }
        }

        /// <summary>
        /// Writes each array slot into the dictionary under the same index, adding or overwriting.
        /// Keys beyond the array length are left untouched.
        /// </summary>
        public static void AddVat(decimal[] vats, Dictionary<int, decimal> vatsTable)
        {
            for (int i = 0; i < vats.Length; i++)
            {
                decimal vat = vats[i];
                if (vatsTable.ContainsKey(i))
                {
                    vatsTable[i] = vat;
                }
                else
                {
                    vatsTable.Add(i, vat);
                }
            }
        }

        /// <summary>
        /// Same copy as AddVat, with each decimal sale type converted through SafeConvert.ToInt32.
        /// </summary>
        public static void AddSaleType(decimal[] saleTypes, Dictionary<int, int> vatsSaleType)
        {
            for (int i = 0; i < saleTypes.Length; i++)
            {
                int saleType = SafeConvert.ToInt32(saleTypes[i]);
                if (vatsSaleType.ContainsKey(i))
                {
                    vatsSaleType[i] = saleType;
                }
                else
                {
                    vatsSaleType.Add(i, saleType);
                }
            }
        }

        /// <summary>
        /// Same copy as AddVat for the nullable dates.
        /// </summary>
        public static void AddVatDate(DateTime?[] vatDates, Dictionary<int, DateTime?> vatsTableDate)
        {
            for (int i = 0; i < vatDates.Length; i++)
            {
                DateTime? vatDate = vatDates?[i];
                if (vatsTableDate.ContainsKey(i))
                {
                    vatsTableDate[i] = vatDate;
                }
                else
                {
                    vatsTableDate.Add(i, vatDate);
                }
            }
        }


        /// <summary>
        /// Sends "2050" followed by "0101". Success means a non-empty reply that does not start
        /// with "ERR". A null connection returns false without sending anything.
        /// </summary>
        public static bool SetTRParse(BaseDeviceConnection MyConnection)
        {
            string rx = string.Empty;
            if (MyConnection != null)
            {
                string strRTparse = cmdTRparse + "0101";

                MyConnection.SendFrame(strRTparse, out rx, FiscalDevice.MyTimeOut, Trl.T("Setting parse command"));
                if (!rx.StartsWith("ERR") && !string.IsNullOrEmpty(rx))
                {
                    Trace.Trc("OK set RT parse command");
                    return true;
                }
                else
                {
                    Trace.Trc("Error on set RT parse command");
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Frame: "9002" + "03", then the fiscal code padded to 16 characters and the two text
        /// fields padded to 30 each, with the date string appended as given. PadRight never
        /// truncates, so an overlong field shifts every later field.
        /// </summary>
        public static bool SetTRservice(BaseDeviceConnection MyConnection, string tecFiscalCode, string vatLab, string custVat, string rtservicedate)
        {
            string rx = string.Empty;
            if (MyConnection != null)
            {
                string tx = string.Empty;
                string txRT = string.Empty;
                tx = cmdTRSetService + "03";

                tx += tecFiscalCode.PadRight(16, ' ') + vatLab.PadRight(30, ' ') + custVat.PadRight(30, ' ');
                txRT = tx + rtservicedate;

                MyConnection.SendFrame(txRT, out rx, FiscalDevice.MyTimeOut, Trl.T("Setting service date command"));
                if (!rx.StartsWith("ERR") && !string.IsNullOrEmpty(rx))
                {
                    Trace.Trc("OK set RT service date command");
                    return true;
                }
                else
                {
                    Trace.Trc("Error on set RT service date");
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends "9202" + "03" + "000". From the reply, characters 10 to 21 are parsed as
        /// ddMMyyHHmmss and characters 68 to 97 are trimmed into custVat. Returns DateTime.MinValue
        /// when there is no connection or the reply is an error. A reply shorter than 98 characters
        /// makes Substring throw, and bad date text makes ParseExact throw.
        /// </summary>
        public static DateTime GetTRService(BaseDeviceConnection MyConnection, out string custVat)
        {
            DateTime rtDateService = DateTime.MinValue;
            custVat = string.Empty;
            if (MyConnection != null)
            {
                string txRT = cmdTRReadService + "03" + "000";
                string rx = string.Empty;
                MyConnection.SendFrame(txRT, out rx, FiscalDevice.MyTimeOut, Trl.T("Querying rt service reading"));
                if (!rx.StartsWith("ERR") && !string.IsNullOrEmpty(rx))
                {
                    string rtStr = SafeConvert.ToString(rx.Substring(10, 12));
                    rtDateService = DateTime.ParseExact(rtStr, "ddMMyyHHmmss", CultureInfo.InvariantCulture);
                    custVat = SafeConvert.ToString(rx.Substring(68, 30)).Trim();
                }
                else
                {
                    Trace.Trc("Error on get RT Date Service");
                }
            }
            return rtDateService;
        }

        /// <summary>
        /// Frame is "4205" plus the group as two digits; group 3 gives "420503".
        /// </summary>
        public static decimal GetVatValues(int group)
        {
            string cmdgetVats = "4205";
            string txRT = cmdgetVats + group.ToString("00");
            string rx;
            FiscalDevice.MyInstance.MyConnection.SendFrame(txRT, out rx, FiscalDevice.MyTimeOut, Trl.T("Reading VAT% currently assigned to VAT group ") + group.ToString());

            decimal vatPercent = new decimal();


            // Only a 10-character reply starting with "4205" is read. Its last four characters are
            // hundredths, so a reply ending in "2200" gives 22. Any other reply yields 0, which
            // LoadRTVats treats as an unset group.
            if (!string.IsNullOrEmpty(rx) && rx.IndexOf(cmdgetVats) == 0 && rx.Length == 10)
            {
                vatPercent = SafeConvert.ToDecimal(rx.Substring(6)) / 100;
            }
            Trace.Trc("IVA su RT {0} - {1}", group, vatPercent);
            return vatPercent;
        }

        /// <summary>
        /// Frame is "4202" plus the department as two digits. The VAT group is read from reply
        /// characters 54 and 55, and the sale type from character 71 under the TRType/CpuSwRelease
        /// condition. An empty reply leaves both ref values unchanged, and non-digit text makes
        /// int.Parse throw.
        /// </summary>
        public static void GetDepVatValues(int department, ref int VATGroup, ref int saleType)
        {
            string cmdgetVats = "4202";
            string txRT = cmdgetVats + department.ToString("00");
            string rx = string.Empty;
            FiscalDevice.MyInstance.MyConnection.SendFrame(txRT, out rx, FiscalDevice.MyTimeOut, Trl.T("Querying information for department ") + department.ToString());
            if (!string.IsNullOrEmpty(rx))
            {
                VATGroup = int.Parse(rx.Substring(54, 2));
                if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && ((FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)10.04) || (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)6.04)))
                    saleType = int.Parse(rx.Substring(71, 1));
            }

            Trace.Trc("IVA su RT Dep. {0} - {1} - {2}", department, VATGroup, saleType);
        }

        /// <summary>
        /// Frame is "4005", then the group as two digits, then the percent times 100 as four
        /// digits. For example, group 3 at 22% gives "400503" + "2200", and 10.5% gives "1050".
        /// Math.Round with no mode rounds midpoints to even. A reply starting with "ERR" gets one
        /// resend; a second error shows a message to the user.
        /// </summary>
        public static void SetIVAs(int index, decimal vatPercent)
        {
            string cmdSetIVA = "4005";
            string rx = string.Empty;
            string tx = string.Empty;
            string trace = string.Format(Trl.T("Setting vat group ") + index.ToString() + Trl.T(" to ") + vatPercent.ToString() + " % ");

            tx = cmdSetIVA + index.ToString("00") +
                Convert.ToInt32(Math.Round(vatPercent * 100, 0)).ToString("0000");

            FiscalDevice.MyInstance.MyConnection.SendFrame(tx, out rx, FiscalDevice.MyTimeOut, trace);
            if (rx != null && rx.StartsWith("ERR"))
            {
                rx = string.Empty;
                FiscalDevice.MyInstance.MyConnection.SendFrame(tx, out rx, FiscalDevice.MyTimeOut, trace);
                if (rx != null && rx.StartsWith("ERR"))
                {
                    FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("Error on " + trace));
                }
            }
            Trace.Trc("Set IVA: {0} ", tx);

        }

        /// <summary>
        /// Builds a department frame: "4002", the department as two digits, a 20-character
        /// description, four zero prices, a "0" flag, the VAT group as two digits, two zero group
        /// fields and two spaces. Under the TRType/CpuSwRelease condition and a non-zero sale type,
        /// "10000" is appended for sale type 2 and "00000" otherwise. Errors get one resend, as in
        /// SetIVAs.
        /// </summary>
        public static void SetDepsIVA(int index, int vatIndex, decimal VatPercent, int saleTypes)
        {
            string cmdSetDEP = "4002";
            string rx = string.Empty;
            string tx = string.Empty;
            decimal DepPLU = 0;
            int DepDept = 0;
            string depDescription = Trl.T("Dep. VAT ") + VatPercent.ToString() + "%";
            // Example: 22% with sale type 2 gives "Dep. VAT 22% Servizi", which is cut to 20
            // characters in the frame.
            if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && ((FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)10.04) || (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)6.04)) && saleTypes != 0)
            {
                if (saleTypes == 2)
                    depDescription += " Servizi";
                else
                    depDescription += " Beni";
            }
            string trace = string.Format(Trl.T("Setting department ") + index.ToString() + ": " + depDescription);


            tx = cmdSetDEP +    //  Command
                index.ToString("00") + //  Department No
                depDescription.PadRight(20).Substring(0, 20) +  // Dep Description
                FiscalDevice.MyInstance.Utils.FormatPrice(DepPLU) +
                FiscalDevice.MyInstance.Utils.FormatPrice(DepPLU) +
                FiscalDevice.MyInstance.Utils.FormatPrice(DepPLU) + // Dep Price
                "0" + // IVA Enabled (1 byte)
                vatIndex.ToString("00") +   // IVA Group
                FiscalDevice.MyInstance.Utils.FormatPrice(DepPLU) + // Max Price
                DepDept.ToString("00") +    //  Superdepartment (Fixed to 0)
                DepDept.ToString("00") +    // Department Total Group (Fixed to 0)
                "  ";

            if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && ((FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)10.04) || (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)6.04)) && saleTypes != 0)
            {
                if (saleTypes == 2)
                    tx += "10000";
                else
                    tx += "00000";
            }
            FiscalDevice.MyInstance.MyConnection.SendFrame(tx, out rx, FiscalDevice.MyTimeOut, trace);
            if (rx != null && rx.StartsWith("ERR"))
            {
                rx = string.Empty;
                FiscalDevice.MyInstance.MyConnection.SendFrame(tx, out rx, FiscalDevice.MyTimeOut, trace);
                if (rx != null && rx.StartsWith("ERR"))
                {
                    FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("Error on " + trace));
                }
            }
            Trace.Trc("Set DEP: {0} ", tx);
        }

        /// <summary>
        /// Reads rows with a non-zero rate (limited to rt_snd_vat = 1 when that column exists) plus
        /// a default sale type from rt_setup. It then resets the device and rewrites groups and
        /// departments from the first ten rows.
        /// </summary>
        public static void RebuilIVAs(BLogic _BL)
        {

            Trace.Trc("-------------------Start Rebuild IVAs/Deps------------------");
            DbRtVat[] vats = new DbRtVat[20];
            DbRtVat[] rtvats;
            var strSql = string.Format("SELECT * FROM rt_vats order by dep");

            DataTable dt = _BL.DB.ExecuteDataTable(strSql);
            DataColumnCollection columns = dt.Columns;
            if (columns.Contains("rt_snd_vat"))
            {
                rtvats = _BL.DB.SelectObjectArray<DbRtVat>("SELECT * FROM rt_vats where rt_snd_vat = 1 and VAT_Percent != 0 order by dep");
            }
            else
            {
                rtvats = _BL.DB.SelectObjectArray<DbRtVat>("SELECT * FROM rt_vats where VAT_Percent != 0  order by dep");
                _BL.MsgWarning("Colonna mancante rt_snd_vat nella tabella rt_vats. Chiudere la cassa e lanciare script sul DB ");
            }


            strSql = string.Format("select rt_sale_types from rt_setup where id = 1");
            int depType = 0;
            depType = SafeConvert.ToInt32(_BL.DB.ExecuteScalar(strSql));


            // At most 20 rows are kept; only the first 10 are used below. Slots beyond the rows
            // read stay null.
            for (int i = 0; i < vats.Length && i < rtvats.Length; i++)
            {
                vats[i] = rtvats[i];
            }


            // Resets departments 10 to 14 to the group with their own number and departments 90 to
            // 99 to group 0. It then zeroes groups 1 to 9 before any rate is written.
            SetDepsIVA(10, 10, 0, 0);
            SetDepsIVA(11, 11, 0, 0);
            SetDepsIVA(12, 12, 0, 0);
            SetDepsIVA(13, 13, 0, 0);
            SetDepsIVA(14, 14, 0, 0);
            for (int i = 90; i < 100; i++)
            {
                SetDepsIVA(i, 0, 0, 0);
            }


            for (int i = 1; i < 10; i++)
            {
                SetIVAs(i, 0);
            }


            for (int i = 0; i < 10; i++)
            {
                DbRtVat vat = vats[i];
                // A null slot compares as false through the lifted comparison, so empty slots are
                // skipped. Rows with DEP of 10 or more are skipped too.
                if (vat?.DEP < 10)
                {
                    bool present = false;
                    int numDep = 0;
                    // Earlier slots are non-null here because rows fill vats from index 0 without
                    // gaps.
                    for (int j = 0; j < i; j++)
                    {
                        if (vats[j].VatPercent == vat.VatPercent)
                        {
                            present = true;
                            numDep = vats[j].DEP;
                            break;

                        }
                    }
                    if (!present)
                        SetIVAs(vat.DEP, vat.VatPercent);

                    // The department number comes from the row's own DEP before DEP may be
                    // replaced by an earlier row's group. Example: rows DEP1 22%, DEP2 10%, DEP3
                    // 22% set group 1 to 22 and group 2 to 10, and leave group 3 at 0%.
                    // Departments 91 and 93 then use group 1, and 92 uses group 2.
                    int rt_dep = vat.DEP + 90 - 1;
                    // This changes DEP on the row object itself, not only a local copy.
                    if (present)
                        vat.DEP = numDep;

                    // Any sale type other than 1 or 2 falls back to the rt_setup value.
                    if (vat.RTSaleTypes == 1 || vat.RTSaleTypes == 2)
                    {
                        SetDepsIVA(rt_dep, vat.DEP, vat.VatPercent, vat.RTSaleTypes);
                    }
                    else
                    {
                        Trace.Trc("Manca rt_sale_type in rt_vats, metto default: {0} ({1})", depType, depType == 1 ? "Beni" : "Servizi");
                        SetDepsIVA(rt_dep, vat.DEP, vat.VatPercent, depType);
                    }
                }
            }

            Trace.Trc("-------------------Stop Rebuild IVAs/Deps------------");
        }

        /// <summary>
        /// Returns -1 when the device has no group rates, -2 when the tables differ, -3 when the
        /// only differences are on dated slots, and 0 otherwise. LoadRTDepVats runs only after the
        /// null check because it indexes vatsRTTable.
        /// </summary>
        public static int CheckVatMap(BLogic _BL)
        {
            rt_date_next = false;

            Trace.Trc("Loading RT Vats");
            VatConverter.LoadRTVats(_BL);

            Trace.Trc("Loading RT vats on quavorix");
            VatConverter.LoadQUAVORIXVats(_BL);

            if (vatsRTTable == null || vatsRTTable.Count == 0)
            {
                Trace.Trc("----------------------RT vats table is null or empty------------------");
                return -1;
            }
            else
            {
                Trace.Trc("Loading RT Deps");
                VatConverter.LoadRTDepVats(_BL);

                bool resultTable = false;
                // Tolerant mode: local per-department rates against device group rates, where a
                // repeated local rate may sit in another group.
                resultTable = AreDictionariesEqual(vatsQuavorixRTTable, vatsRTTable, vatsQuavorixRTTableDate, 0);

                bool resultVats = false;
                // Strict mode: local per-department rates against the rates the device departments
                // actually point to.
                resultVats = AreDictionariesEqual(vatsQuavorixRTTable, vatsRTDepTable, vatsQuavorixRTTableDate, 1);

                // Distinct rates are compared in the order the dictionaries enumerate them. {0,
                // 22, 10} against {0, 10, 22} therefore counts as different.
                List<decimal> Rtvats = vatsRTTable.Values.Distinct().ToList();
                List<decimal> DepVats = vatsRTDepTable.Values.Distinct().ToList();

                bool vatsEqual = false;
                vatsEqual = AreListsEqual(Rtvats, DepVats);
                if (!vatsEqual)
                {
                    Trace.Trc("Check RT Table - RT Dep Table");
                }
                if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && ((FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)10.04) || (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= (decimal)6.04)))
                {
                    bool salesEqual = false;
                    salesEqual = VatConverter.AreSalesEqual(vatsQuavorixRTTableSaleType, vatsRTDepSaleType);
                    foreach (KeyValuePair<int, int> pair in vatsQuavorixRTTableSaleType)
                    {
                        Trace.Trc("quavorix dep: index {0} - value {1}", SafeConvert.ToInt32(pair.Key), SafeConvert.ToInt32(pair.Value));
                    }
                    foreach (KeyValuePair<int, int> pair in vatsRTDepSaleType)
                    {
                        Trace.Trc("RT dep: index {0} - value {1}", SafeConvert.ToInt32(pair.Key), SafeConvert.ToInt32(pair.Value));
                    }
                    // The -2 checks come before the rt_date_next check, so a real mismatch wins
                    // over a dated one.
                    if (!(resultTable && resultVats != false && vatsEqual != false && salesEqual))
                    {
                        Trace.Trc("------------------------------ Wrong Table vats, but login allowed ---------------------------------");
                        return -2;
                    }
                }
                else
                {
                    if (!(resultTable && resultVats != false && vatsEqual != false))
                    {
                        Trace.Trc("------------------------------ Wrong Table vats, but login allowed ---------------------------------");
                        return -2;
                    }
                }

                if (rt_date_next)
                {
                    Trace.Trc("quavorix have to insert a vat in rt on next closing");
                    return -3;
                }
                return 0;
            }
        }

        /// <summary>
        /// Order-sensitive comparison of equal-length sequences, via SequenceEqual.
        /// </summary>
        public static bool AreListsEqual(List<decimal> listValue1, List<decimal> listValue2)
        {
            return listValue1.SequenceEqual(listValue2);
        }

        /// <summary>
        /// Zero values in dict1 and keys missing from dict2 are ignored. The loop stops at the
        /// first differing value.
        /// </summary>
        public static bool AreSalesEqual(Dictionary<int, int> dict1, Dictionary<int, int> dict2)
        {
            bool areEqual = true;
            foreach (var pair in dict1)
            {
                if (pair.Value == 0)
                    continue;

                if (dict2.TryGetValue(pair.Key, out int dict2Value))
                {
                    if (dict2Value != pair.Value)
                    {
                        areEqual = false;
                        break;
                    }
                }
            }
            return areEqual;
        }

        /// <summary>
        /// strictMode picks the comparison. With 1, any rate difference fails. With 0, a difference
        /// fails only if dict1 holds that rate once, because a repeated rate can sit in another
        /// group. A key whose date in dict3 is set is skipped and sets rt_date_next instead. The
        /// loop stops at the first undated difference that is not tolerated, so later keys are not
        /// checked.
        /// </summary>
        public static bool AreDictionariesEqual(Dictionary<int, decimal> dict1, Dictionary<int, decimal> dict2, Dictionary<int, DateTime?> dict3, int strictMode)
        {
            bool areEqual = true;
            foreach (var pair in dict1)
            {
                decimal dict2Value;
                // A key of dict1 missing from dict2 fails the comparison at once. An empty dict1
                // returns true.
                if (dict2.TryGetValue(pair.Key, out dict2Value))
                {
                    if (dict2Value != pair.Value)
                    {
                        DateTime? dict3Value;
                        // A differing key with no entry in dict3 also fails.
                        if (dict3.TryGetValue(pair.Key, out dict3Value))
                        {
                            if (dict3Value.HasValue)
                            {
                                // Skips every check for this key, so even strict mode lets a dated
                                // difference pass.
                                rt_date_next = true;
                                continue;
                            }
                            if (strictMode == 1)
                            {
                                areEqual = false;
                            }
                            else
                            {
                                // Example in mode 0: dict1 {1:22, 2:22, 3:10} and dict2 {1:22,
                                // 2:10, 3:10}. At key 2, 22 differs from 10, but 22 occurs twice
                                // in dict1, so the result stays true.
                                int count = dict1.Values.ToList().Where(k => k == pair.Value).Count();
                                if (count == 1)
                                    areEqual = false;

                            }
                            // A tolerated difference goes on to the next keys.
                            if (!areEqual)
                                break;
                        }
                        else
                        {
                            areEqual = false;
                            break;
                        }

                    }
                }
                else
                {
                    areEqual = false;
                    break;
                }

            }

            return areEqual;
        }

    }
}
