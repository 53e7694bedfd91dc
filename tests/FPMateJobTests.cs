using System.Linq;
using FiscalPrinterEpsonFP90III.Tests.Support;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using Xunit;

namespace FiscalPrinterEpsonFP90III.Tests
{
	/// <summary>
	/// The start-up and the fiscal receipt over the printer's FPMate web service (HTTP), through the
	/// device class the example creates (probe and offline retry: ReceiptJobTests). The stand-in's
	/// defaults (RT type I, firmware 06.04) are an "RT2" printer.
	/// </summary>
	public class FPMateJobTests
	{
		[Fact]
		public void StartUpSetsUpTheTwelveOperators()
		{
			using (var printer = new PrinterStandIn(http: true))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				Assert.Equal("99IEY123456", device.SerialNumber);
				Assert.Contains("4014 041", printer.Commands);
				Assert.Contains("4014 050", printer.Commands);
				string[] operators = printer.Commands.Where(c => c.StartsWith("4013 ")).ToArray();
				Assert.Equal(Enumerable.Range(1, 12).Select(i => i.ToString("00")), operators.Select(c => c.Substring(5, 2)));
				Assert.Equal("4013 12Operator 12         00000000", operators.Last());
			}
		}

		[Fact]
		public void ReceiptIsOneDocumentWithTheLotteryCodeAndTakesItsNumberFromTheAnswer()
		{
			using (var printer = new PrinterStandIn(http: true))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				host.BL.CurrentTransaction.SetCustomField("RT_LOTTERY_CODE", "ABCDEFGH");
				int start = printer.Journal.Length;
				FiscalDocumentId id = device.PrintFiscal(Host.Sample("receipt.xml"), null);
				string[] journal = printer.Journal.Skip(start).ToArray();
				Assert.Single(journal, l => l == "> printerFiscalReceipt");
				Assert.DoesNotContain(journal, l => l.StartsWith("> 1080") || l.StartsWith("> 1085"));
				string[] elements = journal.Where(l => l.StartsWith(">   ")).Select(l => l.Substring(4).Split(' ')[0]).ToArray();
				Assert.Equal("beginFiscalReceipt", elements.First());
				Assert.Equal(4, elements.Count(e => e == "printRecItem"));
				Assert.Equal(new[] { "printRecTotal", "printLotteryCode", "endFiscalReceipt" }, elements.Skip(elements.Length - 3));
				Assert.Contains(journal, l => l.StartsWith(">   printLotteryCode") && l.Contains("code=\"ABCDEFGH\""));
				Assert.Contains("<fiscalReceiptNumber>" + id.FiscalBillNumber + "<", journal.Last(l => l.Contains("<fiscalReceiptNumber>")));
			}
		}

		[Fact]
		public void NonDirectInvoiceAfterAReceiptIsADocumentOfItsOwn()
		{
			using (var printer = new PrinterStandIn(http: true))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				device.PrintFiscal(Host.Sample("receipt.xml"), null);
				int start = printer.Journal.Length;
				FiscalDocumentId id = device.PrintFiscal(Host.Sample("invoice.xml"), null);
				string[] journal = printer.Journal.Skip(start).ToArray();
				Assert.Contains("> 1052 010007", journal);
				string[] document = journal.SkipWhile(l => l != "> printerFiscalReceipt").Skip(1).TakeWhile(l => l.StartsWith(">   ")).ToArray();
				Assert.Equal(new[] { "Menu pranzo", "Vino della casa" }, document.Where(l => l.StartsWith(">   printRecItem")).Select(l => l.Split('"')[3]));
				Assert.Single(document, l => l.StartsWith(">   printRecTotal"));
				Assert.Equal(2, id.FiscalBillNumber);
			}
		}
	}
}
