using System;
using System.Linq;
using FiscalPrinterEpsonFP90III.Tests.Support;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using Xunit;

namespace FiscalPrinterEpsonFP90III.Tests
{
	/// <summary>The probe (both transports), the start-up and the fiscal receipt over raw TCP, through the device class the example creates.</summary>
	public class ReceiptJobTests
	{
		[Theory]
		[InlineData("", false, typeof(FiscalTelematicRecorder))]
		[InlineData("--rt none", false, typeof(FiscalDevice))]
		[InlineData("", true, typeof(FPMateFiscalTelematicRecorder))]
		public void ProbeChoosesTheClassOfThePrinter(string printerOptions, bool http, Type expected)
		{
			using (var printer = new PrinterStandIn(printerOptions, http))
			using (var host = new Host(printer))
			{
				Assert.IsType(expected, host.CreateDevice());
				Assert.Equal("1138 01", printer.Commands.FirstOrDefault());
			}
		}

		[Fact]
		public void StartUpReadsThePrinterAndSendsTheSetup()
		{
			// an MF release x.1xx is refused only below firmware 3
			using (var printer = new PrinterStandIn("--serial 654321 --fw 10.05 --mf 4.100"))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				Assert.Equal("99IEY654321", device.SerialNumber);
				Assert.Equal("10.05", device.CpuSwRelease);
				// rt_setup of the example: paper saving 1, payments printed 1
				Assert.Contains("4015 1800100", printer.Commands);
				Assert.Contains("4014 57100", printer.Commands);
			}
			using (var printer = new PrinterStandIn("--fw 02.01 --mf 4.100"))
			using (var host = new Host(printer))
				Assert.StartsWith("Versione firmware stampante non valida", Assert.Throws<Exception>(() => host.StartDevice()).Message);
		}

		/// <summary>A receipt left open is voided at the start, which goes on when the printer does not answer its close.</summary>
		[Fact]
		public void StartUpVoidsAReceiptLeftOpen()
		{
			using (var printer = new PrinterStandIn("--fail 1087:none"))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.CreateDevice();
				string answer;
				device.MyConnection.SendFrame("108501", out answer, 5000, "open");
				Assert.True(Host.EndsWithin(60, () => device.InitPrinter(host.BL)));
				Assert.Equal(new[] { "1028", "1087", "1087", "1087" }, printer.Codes.SkipWhile(c => c != "1028").Where(c => c == "1028" || c == "1087"));
				Assert.Equal("99IEY123456", device.SerialNumber);
			}
		}

		/// <summary>
		/// An open answered with another command's echo is sent again; a close refused twice then
		/// accepted keeps the receipt; a close never answered voids the receipt (1028) and the job ends.
		/// </summary>
		[Theory]
		[InlineData("--fail 1085:=107001:1", 2, 1, false)]
		[InlineData("--fail 1087:13:2", 1, 3, false)]
		[InlineData("--fail 1087:none", 1, 6, true)]
		public void ReceiptGetsThroughAnOpenOrCloseThatFails(string fail, int opens, int closes, bool voided)
		{
			using (var printer = new PrinterStandIn(fail))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				string messages = null;
				Assert.True(Host.EndsWithin(60, () => messages = Host.Messages(() => device.PrintFiscal(Host.Sample("receipt.xml"), null))));
				Assert.Equal(opens, printer.Codes.Count(c => c == "1085"));
				Assert.Equal(closes, printer.Codes.Count(c => c == "1087"));
				Assert.Equal(voided, printer.Codes.Contains("1028"));
				Assert.Equal(voided, messages.Contains("scontrino non valido"));
				Assert.DoesNotContain("< ERROR11", printer.Journal);
			}
		}

		/// <summary>Departments: rt_vats id 1 (22%) 90, id 2 (10%) 91, and id 4, a second row at 22%, its own 93; a printer that is not an RT gets 99.</summary>
		[Theory]
		[InlineData("", "1083 01Discount", "91 90 93 91")]
		[InlineData("--rt none", "1083 01Sconto cliente", "99 99 99 99")]
		public void ReceiptSendsItsLinesAndReturnsTheReceiptNumber(string printerOptions, string transactionDiscount, string departments)
		{
			using (var printer = new PrinterStandIn(printerOptions))
			using (var host = new Host(printer))
			{
				host.DB.Execute("INSERT INTO rt_vats (id, dep, vat_percent, rt_date, rt_sale_types, rt_snd_vat) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", 4, 4, 22, "2026-01-01 00:00:00", 1, 1);
				FiscalDevice device = host.StartDevice();
				int start = printer.Commands.Length;
				FiscalDocumentId id = device.PrintFiscal(Host.Sample("receipt.xml").Replace("<description>Birra</description>", "<description>Birra</description><rt-vat-id>4</rt-vat-id>")
					.Replace("<payment type=\"creditcard\">", "<text bold=\"true\" big=\"true\">Grazie</text><payment type=\"creditcard\">"), null);
				string[] codes = printer.Codes.Skip(start).Where(c => c.StartsWith("108")).ToArray();
				Assert.Equal(new[] { "1085", "1080", "1080", "1080", "1080" }, codes.Take(5));
				Assert.Equal(departments, string.Join(" ", printer.Commands.Skip(start).Where(c => c.StartsWith("1080")).Select(c => c.Substring(c.Length - 3, 2))));
				// bold and big: font 4, double height plus bold
				Assert.Contains(printer.Commands.Skip(start), c => c.StartsWith("1078 0140004Grazie"));
				Assert.Equal(new[] { "1084", "1084", "1087" }, codes.Skip(codes.Length - 3));
				// the transaction discount goes before the payments (on an RT through DiscountsDepartimentizer)
				Assert.Contains(printer.Commands.Skip(start), c => c.StartsWith(transactionDiscount) && c.Contains("000000130"));
				string next = printer.Journal.Last(l => l.StartsWith("< 1070"));
				Assert.Equal(int.Parse(next.Substring(8, 4)) - 1, id.FiscalBillNumber);
			}
		}

		[Fact]
		public void CashLinesThatCancelOutAreNotSent()
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				int start = printer.Commands.Length;
				device.PrintFiscal(Host.Sample("receipt.xml").Replace("</fiscal-bill>",
					"<payment type=\"cash\"><amount>10.00</amount></payment><payment type=\"cash\"><amount>-10.00</amount></payment></fiscal-bill>"), null);
				string[] payments = printer.Commands.Skip(start).Where(c => c.StartsWith("1084")).ToArray();
				Assert.Equal(2, payments.Length);
				Assert.DoesNotContain(payments, p => p.Contains("0000001000"));
			}
		}

		/// <summary>An offline printer: a raw frame is sent again (SendFrame), an FPMate document posted again.</summary>
		[Theory]
		[InlineData(false, "1084")]
		[InlineData(true, "printerFiscalReceipt")]
		public void ARefusalAsOfflineIsSentAgain(bool http, string refused)
		{
			using (var printer = new PrinterStandIn("--fail " + refused + ":03:1", http))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				FiscalDocumentId id = null;
				Assert.Contains("Stampante offline", Host.Messages(() => id = device.PrintFiscal(Host.Sample("receipt.xml"), null)));
				Assert.Equal(http ? 2 : 3, printer.Commands.Count(c => c.StartsWith(refused)));
				Assert.Equal(1, id.FiscalBillNumber);
			}
		}
	}
}
