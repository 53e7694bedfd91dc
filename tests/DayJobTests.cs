using System;
using System.Data;
using System.Linq;
using FiscalPrinterEpsonFP90III.Tests.Support;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using Xunit;

namespace FiscalPrinterEpsonFP90III.Tests
{
	/// <summary>Day jobs: open day, Z closing, journal and fiscal reports, firmware update, VAT table, RT status, totals.</summary>
	public class DayJobTests
	{
		/// <summary>
		/// One sample receipt, read once and printed by every test that needs sales in the day.
		/// </summary>
		private static readonly string Receipt = Host.Sample("receipt.xml");

		/// <summary>The commands the stand-in received from <paramref name="start"/> on.</summary>
		private static string[] Since(PrinterStandIn printer, int start)
		{
			// Drops the commands sent before start, so start-up traffic never enters the
			// comparison.
			return printer.Commands.Skip(start).ToArray();
		}

		[Fact]
		public void OpenDayReadsTheClosingCountAndUnlocksThePrinter()
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				int start = printer.Commands.Length;
				Assert.True(device.OpenFiscalDay(null));
				// Exactly these two commands are expected; any extra command sent on opening fails
				// the test.
				Assert.Equal(new[] { "2050 2700", "4014 430" }, Since(printer, start));
			}
		}

		[Fact]
		public void ClosingAfterTwoReceiptsReturnsTheDayAndSetsClockAndHeader()
		{
			// the first write of the clock is refused: written again after 35 s, then read back
			using (var printer = new PrinterStandIn("--z 5 --drift 30 --fail 4001:17:1"))
			using (var host = new Host(printer))
			{
				// The financial report on closing is switched on for this test only.
				host.DB.Execute("UPDATE rt_setup SET rt_financial_report_on_closing = @p0", 1);
				// The "&2" prefix of the first header line is not expected in the header command
				// checked below, which starts with the plain text.
				host.Owner.TillData.BillHeader = "&2PIZZERIA\nVia Roma 1";
				FiscalDevice device = host.StartDevice();
				for (int i = 0; i < 2; i++)
				{
					device.PrintFiscal(Receipt, null);
					// A fresh transaction, so the second receipt does not carry the first one's
					// lines.
					host.BL.CurrentTransaction = new Transaction();
				}
				// Worked totals: 2 × 25.50 = 51 turnover, 2 × 1.50 = 3 discounts, and 51 − 3 = 48
				// collected, which matches 2 × (4.00 + 20.00). ClosingNum is 6, one past the 5
				// given by --z.
				FiscalPrinterClosingData z = device.EndOfDayClosing();
				// each receipt: 25.50 of articles, 1.50 of discounts, paid 4.00 by card and 20.00 in cash
				Assert.Equal(new object[] { 6, 2, 51m, 48m, 3m }, new object[] { z.ClosingNum, z.FiscalBillsPrinted, z.TurnoverAmount, z.CollectedAmount, z.DiscountsAmount });
				// Only the commands from the one starting "3002 01" onward are checked.
				string[] after = printer.Commands.SkipWhile(c => c != "3002 01").ToArray();
				Assert.Contains(after, c => c.StartsWith("4001 " + DateTime.Now.ToString("ddMMyy")));
				// The two 4001 commands match the single refusal that --fail 4001:17:1 requests,
				// followed by the second write.
				Assert.Equal(new[] { "4201", "4001", "4001", "4201" }, after.Select(c => c.Substring(0, 4)).Where(c => c == "4001" || c == "4201"));
				Assert.Contains(after, c => c.StartsWith("3016 01PIZZERIA "));
				Assert.Contains("4016 12", after);
			}
		}

		[Fact]
		public void ClosingThePrinterRefusesKeepsItsClosingCount()
		{
			using (var printer = new PrinterStandIn("--z 5 --fail 3001:17"))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				device.PrintFiscal(Receipt, null);
				FiscalPrinterClosingData z = null;
				// The refused closing still returns data: the count stays at the 5 given by --z,
				// and the turnover is that of the one receipt.
				Assert.Contains("Errore stampante #17", Host.Messages(() => z = device.EndOfDayClosing()));
				Assert.Equal(5, z.ClosingNum);
				Assert.Equal(25.5m, z.TurnoverAmount);
			}
		}

		[Fact]
		public void ClosingOnFPMateRewritesAVatTableThatDiffersFromTheDatabase()
		{
			using (var printer = new PrinterStandIn("", true))
			using (var host = new Host(printer))
			{
				// rt_vats: 22% goods in department 1 (as the RT has it), 5.5% services in 2 (the RT has 10% there)
				host.DB.Execute("UPDATE rt_vats SET vat_percent = @p0, rt_sale_types = @p1, rt_date = NULL WHERE id = @p2", 5.5m, 2, 2);
				FiscalDevice device = host.StartDevice();
				Assert.IsType<FPMateFiscalTelematicRecorder>(device);
				int start = printer.Commands.Length;
				Host.Messages(() => device.EndOfDayClosing());
				string[] rewrite = Since(printer, start).SkipWhile(c => !c.StartsWith("4205")).ToArray();
				// All nine departments are rewritten in order (01 to 09), and then the nine codes
				// 90 to 98 follow.
				Assert.Equal(Enumerable.Range(1, 9).Select(g => "4205 " + g.ToString("00")), rewrite.Take(9));
				Assert.Equal(Enumerable.Range(90, 9).Select(d => "4202 " + d), rewrite.Skip(9).Take(9));
				// Rates are written as four digits with two decimals: 22% becomes 2200 and 5.5%
				// becomes 0550. Only these two are not zero.
				Assert.Equal(new[] { "4005 012200", "4005 020550" }, rewrite.Where(c => c.StartsWith("4005") && !c.EndsWith("0000")));
				// the description is cut to its 20 characters
				Assert.Contains("4002 91Dep. VAT 5.5% Serviz" + new string('0', 28) + "02" + new string('0', 13) + "  10000", rewrite);
			}
		}

		[Fact]
		public void JournalByDateLogsIntoTheRtMemoryFirst()
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer))
			{
				host.DB.Execute("UPDATE rt_setup SET rt_wizard_passwd = @p0", "segreta");
				FiscalDevice device = host.StartDevice();
				int start = printer.Commands.Length;
				device.PrintEJByDate(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));
				// the RT does not know the stored password: the default one logs in, then the stored one is set
				Assert.Equal(new[] { "4238 20", "4038 02segreta", "4038 0212345", "4038 040", "4038 01segreta", "3099 01010326310326" },
					Since(printer, start).Select(c => c.TrimEnd()));
				// Printing the journal by closure number is not supported and only produces this
				// message.
				Assert.Contains("Funzione non supportata", Host.Messages(() => device.PrintEJByClosureNumber(1, 5)));
			}
		}

		[Fact]
		public void FiscalReportsByDateAndByClosure()
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				int start = printer.Commands.Length;
				device.PrintFiscalReportByDate(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));
				device.PrintFiscalReportByClosureNum(1, 12);
				Assert.Equal(new[] { "3013 01010326310326", "3012 0100010012" }, Since(printer, start));
			}
		}

		/// <summary>
		/// Only the case with the update flag set runs the update. Clearing the flag, or changing
		/// the start time in rt_tills_upd, leaves no 90xx command.
		/// </summary>
		[Theory]
		[InlineData("UPDATE tills SET rt_till_frmw_update = @p0", 1, true)]
		[InlineData("UPDATE tills SET rt_till_frmw_update = @p0", 0, false)]
		[InlineData("UPDATE rt_tills_upd SET upd_start = @p0", 1440, false)]
		public void FirmwareUpdateRunsOnlyWhenScheduledForNow(string sql, int value, bool runs)
		{
			// the example's database schedules 06.04 for today; the RT refuses to start the download
			using (var printer = new PrinterStandIn("--fw 06.03 --fail 9011:16"))
			using (var host = new Host(printer))
			{
				host.DB.Execute(sql, value);
				FiscalDevice device = host.StartDevice();
				int start = printer.Commands.Length;
				string messages = Host.Messages(() => device.UpdateFirmwareProcedure(host.BL));
				string[] codes = printer.Codes.Skip(start).Where(c => c.StartsWith("90")).ToArray();
				// When the update runs, 9010 is sent twice and then 9011. The refusal set by
				// --fail 9011:16 then produces the failure message.
				Assert.Equal(runs ? new[] { "9010", "9010", "9011" } : new string[0], codes);
				Assert.Equal(runs, messages.Contains("Printer update firmware NOT successful"));
			}
		}

		[Fact]
		public void SaveRTInfoWritesOneRtStatusRow()
		{
			using (var printer = new PrinterStandIn("--build 0007"))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				device.SaveRTInfo(host.DB, 25.5m, 3, 0, 25.5m, 0, 0, 0, DateTime.Today);
				DataRow row = host.DB.ExecuteDataTable("SELECT * FROM rt_status").Rows.Cast<DataRow>().Single();
				// SQLite returns integer columns as long, which is why the build number (7, from
				// --build 0007) and the closure count (3) are compared as 7L and 3L.
				Assert.Equal(new object[] { "I", "99IEY123456", "InService", 7L, 3L, "127.000.000.001" },
					new[] { "rttype", "serial_number", "main_status", "rt_build_number", "number_fiscal_daily_closure", "ip_address" }.Select(c => row[c]));
			}
		}

		[Fact]
		public void TotalsCountTheDaysReceipts()
		{
			using (var printer = new PrinterStandIn("--z 4"))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				device.PrintFiscal(Receipt, null);
				int closings, receipts;
				decimal grandTotal, amount;
				Assert.True(device.GetGrandTotal(out closings, out grandTotal));
				Assert.True(device.GetPeriodicalData(FiscalDevice.PeriodicDataItems.FiscalReceiptCreditNotes, out receipts, out amount));
				// After one receipt with --z 4, the expected values are 4 closings, 25.5 grand
				// total, 1 receipt, 25.5 turnover and a last bill number of 2.
				Assert.Equal(new object[] { 4, 25.5m, 1, 25.5m, 2 }, new object[] { closings, grandTotal, receipts, device.QueryFiscalTurnover(), device.GetLastBillNumber(true) });
			}
			// a printer that does not answer the grand total: asked 3 times and once more, then none
			using (var printer = new PrinterStandIn("--fail 2052:none"))
			using (var host = new Host(printer))
			{
				int closings = 0;
				decimal grandTotal;
				bool read = true;
				// The grand-total read has to give up within 60 seconds instead of waiting
				// forever.
				Assert.True(Host.EndsWithin(60, () => read = host.StartDevice().GetGrandTotal(out closings, out grandTotal)));
				Assert.False(read);
				// When the total cannot be read, closings is set to -1.
				Assert.Equal(-1, closings);
				Assert.Equal(4, printer.Codes.Count(c => c == "2052"));
			}
		}

		[Fact]
		public void FPMateLocksAndUnlocksTheSharedPrinter()
		{
			using (var printer = new PrinterStandIn("", true))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				int start = printer.Commands.Length;
				Assert.True(device.LockPrinterForFiscalReset());
				// held: not taken a second time
				Assert.False(device.LockPrinterForFiscalReset());
				Assert.True(device.UnlockPrinterForFiscalReset());
				Assert.True(device.LockPrinterForFiscalReset());
				// Each lock sends "4214 43" and then "4014 431". The refused second lock stops
				// after the first command, and the unlock sends only "4014 430".
				Assert.Equal(new[] { "4214 43", "4014 431", "4214 43", "4014 430", "4214 43", "4014 431" }, Since(printer, start));
				// the lock's polls stay silent when the printer does not answer
				printer.Dispose();
				Assert.DoesNotContain("non risponde", Host.Messages(() => { device.LockPrinterForFiscalReset(); device.UnlockPrinterForFiscalReset(); }));
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void FullJournalIsFormattedAtStartUpUnlessTheOperatorDeclines(bool answer)
		{
			using (var printer = new PrinterStandIn("--ej 2"))
			using (var host = new Host(printer))
			{
				host.Owner.QuestionAnswer = answer;
				if (answer)
					Assert.Contains("deve essere formattata", Host.Messages(() => host.StartDevice()));
				else
					Assert.Throws<UnrecoverableFiscalException>(() => host.StartDevice());
				// The formatting command is sent only when the operator agrees. Declining makes
				// start-up throw UnrecoverableFiscalException.
				Assert.Equal(answer, printer.Commands.Contains("1097 01"));
			}
		}
	}
}
