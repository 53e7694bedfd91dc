// Stand-in for the Epson FP-90III printer: its state and the answer it gives to each command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;

namespace EpsonPrinter
{
	/// <summary>
	/// A command code (prefix of the frame, or document element name) refused with an error code,
	/// left unanswered (code "none") or answered with other text (code "=TEXT").
	/// </summary>
	class Fail
	{
		public string Key;
		public string Code;
		/// <summary>Times still to refuse; -1 = always.</summary>
		public int Times;
	}

	/// <summary>
	/// Printer state kept between commands and the answers built from it. Amounts in cents; the
	/// day's total is the sum of the sold items (1080), discounts (1083) are counted apart. The
	/// returned items (1081) of a document opened by a VOID reference are the day's and grand
	/// total's voids, those of any other document refunds; a document opened by 1052 or 1089 is
	/// an invoice, counted apart from the receipts.
	/// </summary>
	class Printer
	{
		/// <summary>RT type of the 1138 answer; empty = not an RT (1138 refused).</summary>
		public string RtType = "I";
		/// <summary>Model letters of the 3217 answer (EY FP-90III, EX FP-81II, EM FP-90II, EO FP-81, ER FP-H6000, ...).</summary>
		public string ModelCode = "EY";
		public string SfRelease = "06.04";
		public string MfRelease = "4.000";
		/// <summary>Non-working period digit of the 1138 answer; the Z clears it.</summary>
		public int NonWorkingPeriod;
		public string Build = "0001";
		public string Serial = "123456";
		public char EjState = '0';
		public int Closings;
		public readonly List<Fail> Fails = new List<Fail>();

		int nextReceipt = 1, dayReceipts, dayInvoices, dayVoidDocs, invoiceNum;
		long docTotal, docReturns, dayTotal, dayRefunds, dayVoids, dayDiscounts, dayInvoiceTotal, grandTotal, grandRefunds, grandVoids;
		/// <summary>Document state as 1074 [19]: '1' none, '0' fiscal, '2' non-fiscal, '8' invoice.</summary>
		char doc = '1';
		bool dayOpen, drawerOpen;
		public TimeSpan ClockOffset;
		string invoiceRange = "99051" + new string(' ', 14);
		readonly Dictionary<string, string> rates = new Dictionary<string, string> { { "01", "2200" }, { "02", "1000" }, { "03", "0500" }, { "04", "0400" } };
		readonly Dictionary<string, string> departments = new Dictionary<string, string>();
		readonly Dictionary<string, string> flags = new Dictionary<string, string>();
		/// <summary>Day's payments by 2050 counter: 29NN cash, 17NN cheques, 18NN cards, 19NN tickets (type 0-3 + index of 1084); change comes off the cash.</summary>
		readonly Dictionary<string, long> payments = new Dictionary<string, long>();
		/// <summary>The open document's payments, its discounts (1083 types 0-4) and surcharges (types 5-8).</summary>
		long docPaid, docDiscount, docSurcharge;
		string docCash;
		/// <summary>RT memory (wizard) password and login state (4238 / 4038).</summary>
		string wizardPassword = "12345";
		bool wizardLogged;
		/// <summary>9205 state of documents by "closing-number": '4' voided, '3' refunded, '6' a void, '5' a refund.</summary>
		readonly Dictionary<string, char> voids = new Dictionary<string, char>();
		/// <summary>The VOID / REFUND reference line (1078) of the open document: closing, number, date, serial of the original.</summary>
		Match reference;
		static readonly Regex References = new Regex(@"(VOID|REFUND) (\d{4}) (\d{4}) \d{8} ?(\S*)");

		/// <summary>Printer, DGFE, drawer, document, mode: FPMate printerStatus and 1074 [16..20].</summary>
		public string Status
		{
			get { return "00" + (drawerOpen ? "0" : "1") + doc + "0"; }
		}

		/// <summary>
		/// The forced error for this key, or null; counts the refusal.
		/// </summary>
		public string FailCode(string key)
		{
			Fail f = Fails.Find(x => key.StartsWith(x.Key) && x.Times != 0);
			if (f == null)
			{
				return null;
			}
			if (f.Times > 0)
			{
				f.Times--;
			}
			return f.Code;
		}

		static string Get(Dictionary<string, string> d, string key, string def)
		{
			string v;
			return d.TryGetValue(key, out v) ? v : def;
		}

		static long Number(string s)
		{
			return long.Parse(s, CultureInfo.InvariantCulture);
		}

		static decimal Parse(XmlElement e, string attribute)
		{
			return decimal.Parse(e.GetAttribute(attribute), CultureInfo.InvariantCulture);
		}

		/// <summary>Opens a document ('0' fiscal, '2' non-fiscal, '8' invoice); false when one is open.</summary>
		bool Open(char state)
		{
			if (doc != '1')
			{
				return false;
			}
			doc = state;
			docTotal = docReturns = docPaid = docDiscount = docSurcharge = 0;
			docCash = null;
			reference = null;
			return true;
		}

		/// <summary>
		/// An FPMate document: a fiscal one (printerFiscalReceipt / printerFiscalDocument) is
		/// issued as a receipt of its printRecItem lines (an invoice after the 1052 directIO or as a
		/// direct invoice) and its number returned; others give 0.
		/// </summary>
		public int Document(XmlElement root)
		{
			if (!root.LocalName.StartsWith("printerFiscal"))
			{
				return 0;
			}
			long total = 0;
			foreach (XmlElement e in root.SelectNodes("*[local-name()='printRecItem' or local-name()='printRecRefund']"))
			{
				long amount = (long)Math.Round(Parse(e, "unitPrice") * Parse(e, "quantity") * 100);
				if (e.LocalName == "printRecItem")
				{
					total += amount;
				}
				else
				{
					docReturns += amount;
				}
			}
			foreach (XmlElement e in root.SelectNodes("*[local-name()='directIO'][@command='1078']"))
			{
				reference = References.Match(e.GetAttribute("data"));
			}
			// discounts (types 0-4) and surcharges as 1083 counts them
			foreach (XmlElement e in root.SelectNodes("*[local-name()='printRecItemAdjustment' or local-name()='printRecSubtotalAdjustment']"))
			{
				Adjust(int.Parse(e.GetAttribute("adjustmentType")), (long)Math.Round(Parse(e, "amount") * 100));
			}
			if (root.SelectSingleNode("*[local-name()='beginFiscalDocument'][@documentType='directInvoice']") != null)
			{
				doc = '8';
			}
			foreach (XmlElement e in root.SelectNodes("*[local-name()='printRecTotal']"))
			{
				Pay(int.Parse(e.GetAttribute("paymentType")), int.Parse(e.GetAttribute("index")).ToString("00"), (long)Math.Round(Parse(e, "payment") * 100));
			}
			return CloseReceipt(total);
		}

		/// <summary>A discount (types 0-4) or surcharge (types 5-8) of the open document.</summary>
		void Adjust(int type, long amount)
		{
			if (type < 5)
			{
				dayDiscounts += amount;
				docDiscount += amount;
			}
			else if (type <= 8)
			{
				docSurcharge += amount;
			}
		}

		/// <summary>A payment of the open receipt: type 0 cash, 1 cheque, 2 card, 3 ticket (others not counted), and its index.</summary>
		void Pay(int type, string index, long amount)
		{
			if (type > 3)
			{
				return;
			}
			string counter = new[] { "29", "17", "18", "19" }[type] + index;
			long sum;
			payments.TryGetValue(counter, out sum);
			payments[counter] = sum + amount;
			docPaid += amount;
			docCash = type == 0 ? counter : docCash;
		}

		/// <summary>Closes the fiscal document as a receipt (an invoice when one is open) of the given total and returns its number.</summary>
		int CloseReceipt(long total)
		{
			bool invoice = doc == '8';
			doc = '1';
			dayOpen = true;
			// the change: what is paid over the document's total (discounts off, surcharges on)
			long due = total - docDiscount + docSurcharge;
			if (docCash != null && docPaid > due)
			{
				payments[docCash] -= Math.Min(payments[docCash], docPaid - due);
			}
			docPaid = docDiscount = docSurcharge = 0;
			docCash = null;
			bool referenced = reference != null && reference.Success;
			bool voided = referenced && reference.Groups[1].Value == "VOID";
			if (voided)
			{
				dayVoids += docReturns;
				grandVoids += docReturns;
				dayVoidDocs++;
			}
			else
			{
				dayRefunds += docReturns;
				grandRefunds += docReturns;
			}
			docReturns = 0;
			if (referenced)
			{
				if (reference.Groups[4].Value.EndsWith(Serial))
				{
					voids[int.Parse(reference.Groups[2].Value) + "-" + int.Parse(reference.Groups[3].Value)] = voided ? '4' : '3';
				}
				voids[(Closings + 1) + "-" + nextReceipt] = voided ? '6' : '5';
				reference = null;
			}
			if (invoice)
			{
				dayInvoices++;
				dayInvoiceTotal += total;
			}
			else
			{
				dayReceipts++;
			}
			dayTotal += total;
			grandTotal += total;
			return nextReceipt++;
		}

		/// <summary>
		/// The answer to one frame (4-digit code + data): the code echoed with its data, or ERR; null for none.
		/// </summary>
		public string Answer(string f)
		{
			string fail = FailCode(f);
			if (fail != null)
			{
				return fail == "none" ? null : fail.StartsWith("=") ? fail.Substring(1) : "ERROR" + fail;
			}
			string code = f.Substring(0, 4);
			string op = f.Length >= 6 ? f.Substring(4, 2) : "";
			string echo = f.Substring(0, Math.Min(6, f.Length));
			string seq = "ERROR11";
			Match m;
			switch (code)
			{
				case "1074":
					string a = code + op + SfRelease + MfRelease + Status;
					drawerOpen = false;
					return a;
				case "3217":
					return code + op + Serial + ModelCode + "99";
				case "1138":
					if (RtType == "")
					{
						return "ERROR16";
					}
					return code + op + RtType + "02" + "08" + (dayOpen ? "1" : "0") + NonWorkingPeriod + "000000000000" + "311230311230" + Build + "000" + "0000" + "00";
				case "1077":
					return code + op + EjState + (EjState == '0' ? "10" : "95");
				case "1097":
					if (f.Length <= 6)
					{
						EjState = '0';
					}
					else if (doc == '8')
					{
						doc = '1';
						invoiceNum++;
					}
					return echo;
				case "1070":
					return code + op + nextReceipt.ToString("0000");
				case "1051":
					return doc == '0' ? code + op + Math.Max(0, docTotal).ToString("000000000") : seq;
				case "1063":
				case "1085":
				case "1095":
					return Open(code == "1085" ? '0' : code == "1063" ? '2' : '8') ? echo : seq;
				case "1089":
				case "1052":
					// 105201 + 5 digits numbers an RT document; 1052 + op + 4 digits opens an invoice.
					if (code == "1052" && f.Length != 10)
					{
						return echo;
					}
					if (!Open('8'))
					{
						return seq;
					}
					int n = int.Parse(f.Substring(6), CultureInfo.InvariantCulture);
					invoiceNum = code == "1052" && n <= invoiceNum ? invoiceNum + 1 : n;
					return code == "1052" ? code + op + "0000000000" + (invoiceNum % 10000).ToString("0000") : echo;
				case "1078":
					// A description row with no document open starts one (void / refund reference).
					if (f.Length > 6 && f[6] == '4')
					{
						Open('0');
					}
					if ((m = References.Match(f)).Success)
					{
						reference = m;
					}
					return echo;
				case "1080":
				case "1081":
				case "1083":
				case "1084":
				case "1090":
					if (doc != '0' && doc != '8')
					{
						return seq;
					}
					string tail = f.Length > 38 ? f.Substring(38) : "";
					if ((code == "1080" || code == "1081") && (m = Regex.Match(tail, @"^(-?\d{7})(-?\d{9})\d{3}$")).Success)
					{
						long amount = Number(m.Groups[2].Value) * Number(m.Groups[1].Value) / 1000;
						if (code == "1080")
						{
							docTotal += amount;
						}
						else
						{
							docReturns += amount;
						}
					}
					else if (code == "1083" && (m = Regex.Match(tail, @"^(-?\d{9})(\d+)\d{3}$")).Success)
					{
						Adjust(int.Parse(m.Groups[2].Value), Number(m.Groups[1].Value));
					}
					else if (code == "1084" && (m = Regex.Match(tail, @"^(\d{9})([0-3])(\d\d)\d$")).Success)
					{
						Pay(m.Groups[2].Value[0] - '0', m.Groups[3].Value, Number(m.Groups[1].Value));
					}
					return echo;
				case "1087":
					if (doc != '0' && doc != '8')
					{
						return seq;
					}
					CloseReceipt(docTotal);
					return echo;
				case "1028":
				case "1088":
					doc = '1';
					reference = null;
					docReturns = 0;
					return echo;
				case "1064":
					return doc == '2' || doc == '8' ? echo : seq;
				case "1065":
					if (doc != '2')
					{
						return seq;
					}
					doc = '1';
					return echo;
				case "1050":
					drawerOpen = true;
					return echo;
				case "3001":
				case "3002":
					if (doc != '1')
					{
						return seq;
					}
					Closings++;
					nextReceipt = 1;
					dayReceipts = dayInvoices = dayVoidDocs = 0;
					dayTotal = dayRefunds = dayVoids = dayDiscounts = dayInvoiceTotal = 0;
					payments.Clear();
					dayOpen = false;
					NonWorkingPeriod = 0;
					return echo;
				case "2052":
					return code + Math.Max(0, grandTotal).ToString("00000000000000") + (Closings % 10000).ToString("0000");
				case "2050":
					long count = 0, value = 0;
					switch (op)
					{
						case "24":
							count = value = dayReceipts;
							break;
						case "22":
							count = dayInvoices;
							value = dayInvoiceTotal;
							break;
						case "37":
							count = dayVoidDocs;
							value = dayVoids;
							break;
						case "27":
							value = Closings;
							break;
						case "28":
							count = dayReceipts;
							value = dayTotal;
							break;
						case "02":
						case "31":
							value = dayRefunds;
							break;
						case "06":
							value = dayDiscounts;
							break;
						default:
							// payments: 29NN, 17NN, 18NN, 19NN
							payments.TryGetValue(f.Substring(4), out value);
							break;
					}
					return f.PadRight(8, '0').Substring(0, 8) + Math.Max(0, count).ToString("0000000000") + Math.Max(0, value).ToString("0000000000");
				case "2051":
					// grand totals: 38 refunds, 39 voids (14 digits at [18])
					long grand = op == "38" ? grandRefunds : op == "39" ? grandVoids : 0;
					return f.PadRight(8, '0').Substring(0, 8) + new string('0', 10) + Math.Max(0, grand).ToString("00000000000000");
				case "4201":
					return code + (DateTime.Now + ClockOffset).ToString("ddMMyyHHmm", CultureInfo.InvariantCulture);
				case "4001":
					DateTime t;
					if (DateTime.TryParseExact(f.Substring(4), "ddMMyyHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
					{
						ClockOffset = t - DateTime.Now;
					}
					return echo;
				case "4005":
					rates[op] = f.Substring(6);
					return echo;
				case "4205":
					// 420598 (ventilazione) reads [6] of the same answer.
					return code + op + Get(rates, op, "0000");
				case "4002":
					departments[op] = f.Substring(6);
					return echo;
				case "4202":
					int dep = int.Parse(op);
					string group = dep >= 90 && dep <= 93 ? (dep - 89).ToString("00") : "00";
					// a department with no VAT group is described as the plug-in's VAT rebuild leaves it
					string record = Get(departments, op, (group == "00" ? "Dep. VAT 0%" : "REPARTO " + op).PadRight(20) + new string('0', 28) + group + new string('0', 13) + "  0");
					return (code + op + record).PadRight(72, '0');
				case "4014":
					flags[op] = f.Substring(6);
					return echo;
				case "4214":
					return code + op + Get(flags, op, "0");
				case "4225":
					return code + (invoiceNum % 10000).ToString("0000") + invoiceRange;
				case "4025":
					invoiceRange = f.Substring(8);
					return echo;
				case "4219":
					return f + (f.EndsWith("10") ? "127.000.000.001" : f.EndsWith("20") ? "255.000.000.000" : "000.000.000.000");
				case "4238":
					return "423820" + (wizardLogged ? "0" : "1");
				case "4038":
					// 403802 login, 403801 new password (logged in only), 403804 timeout
					string password = f.Substring(6).Trim();
					if (op == "02" && password != wizardPassword || op != "02" && !wizardLogged)
					{
						return "ERROR08";
					}
					wizardLogged = true;
					wizardPassword = op == "01" ? password : wizardPassword;
					return echo;
				case "3099":
				case "3013":
				case "3012":
					// journal / fiscal report from .. to: a range the wrong way round is refused
					string from = f.Substring(6, (f.Length - 6) / 2), to = f.Substring(6 + from.Length);
					bool dates = code != "3012";
					return (dates ? DateTime.ParseExact(from, "ddMMyy", CultureInfo.InvariantCulture) > DateTime.ParseExact(to, "ddMMyy", CultureInfo.InvariantCulture)
						: int.Parse(from) > int.Parse(to)) ? (dates ? "ERROR10" : "ERROR21") : echo;
				case "9205":
					// 9205 + kind (1 refund, 2 void) + serial(11) + ddMMyyyy + document(4) + closing(4): 1 another printer's, 2 not issued, else its void state
					int closing = int.Parse(f.Substring(28, 4)), number = int.Parse(f.Substring(24, 4));
					char state;
					if (!f.Substring(5, 11).Trim().EndsWith(Serial))
					{
						return "92051";
					}
					return "9205" + (voids.TryGetValue(closing + "-" + number, out state) ? state
						: number == 0 || closing > Closings + 1 || closing == Closings + 1 && number >= nextReceipt ? '2' : '0');
				case "1047":
					// reprint of the day's last receipt: none yet, no data
					return nextReceipt > 1 ? echo : "ERROR12";
				case "9218":
					// closing [12..15], document [16..19], date ddMMyy [20..25]: a document dated after the printer's
					// clock is rejected (result 03) with error 00307, date in the future; others are 00, sent
					DateTime day = DateTime.ParseExact(f.Substring(20, 6), "ddMMyy", CultureInfo.InvariantCulture);
					return f.Substring(0, 26) + (day > (DateTime.Now + ClockOffset).Date ? "0300307" : "0000000") + new string(' ', 50);
				case "1134":
				case "1131":
					// the request (closing [14..17], date [18..23], kind [24..25]) and its counters, all 0
					return f + new string('0', code == "1134" ? 28 : 12);
				case "9224":
					return "922400001";
				default:
					return echo;
			}
		}
	}
}
