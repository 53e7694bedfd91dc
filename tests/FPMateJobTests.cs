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

		/// <summary>
		/// A printer that stops answering: the close of a non-fiscal receipt left open at the start
		/// (1065), a non-fiscal document, the bill number read around a receipt (1070); each is asked
		/// 3 times at most and the job ends.
		/// </summary>
		[Theory]
		[InlineData("--fail 1065:none", "start", "> 1065 01")]
		[InlineData("--fail printerNonFiscal:none", "non-fiscal", "> printerNonFiscal")]
		[InlineData("--fail 1070:none", "receipt", "> printerFiscalReceipt")]
		public void JobsEndWhenThePrinterStopsAnswering(string fail, string job, string asked)
		{
			using (var printer = new PrinterStandIn(fail, true))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.CreateDevice();
				// no fiscal document done yet (the host clears the flag as a sale begins)
				FiscalDevice.flagDocFiscalOK = false;
				string answer;
				if (job == "start")
					device.MyConnection.SendFrame("106301", out answer, 5000, "open");
				Assert.True(Host.EndsWithin(90, () => Host.Messages(() =>
				{
					device.InitPrinter(host.BL);
					if (job == "non-fiscal")
						device.PrintNonFiscal("Buono");
					else if (job == "receipt")
						device.PrintFiscal(Host.Sample("receipt.xml"), null);
				})));
				Assert.InRange(printer.Journal.Count(l => l == asked), 1, 3);
			}
		}

		/// <summary>The invoice also goes on when the printer refuses its opening frame (1052).</summary>
		[Theory]
		[InlineData("")]
		[InlineData("--fail 1052:13:1")]
		public void NonDirectInvoiceAfterAReceiptIsADocumentOfItsOwn(string printerOptions)
		{
			using (var printer = new PrinterStandIn(printerOptions, true))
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
