using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FiscalPrinterEpsonFP90III.Tests.Support;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using Xunit;

namespace FiscalPrinterEpsonFP90III.Tests
{
	/// <summary>
	/// J1 probe, J2 start-up and J3 fiscal receipt over the printer's FPMate web service (HTTP),
	/// through the device class the example creates. The stand-in's defaults (RT type I, firmware
	/// 06.04) are an "RT2" printer.
	/// </summary>
	public class FPMateJobTests
	{
		private static FiscalDocumentId PrintReceipt(FiscalDevice device)
		{
			return device.PrintFiscal(Host.Sample("receipt.xml"), null);
		}

		/// <summary>The elements of the last document posted, by name.</summary>
		private static string[] LastDocument(PrinterStandIn printer)
		{
			return printer.Journal.Reverse().TakeWhile(l => l != "> printerFiscalReceipt").Reverse()
				.Where(l => l.StartsWith(">   ")).Select(l => l.Substring(4).Split(' ')[0]).ToArray();
		}

		private static int ReceiptNumberAnswered(PrinterStandIn printer)
		{
			string answer = printer.Journal.Last(l => l.Contains("<fiscalReceiptNumber>"));
			return int.Parse(Regex.Match(answer, "<fiscalReceiptNumber>(\\d+)<").Groups[1].Value);
		}

		[Theory]
		[InlineData("", "", typeof(FPMateFiscalTelematicRecorder), "1138 01")]
		[InlineData("--rt none", "Device=FPMateDevice", typeof(FPMateDevice), null)]
		public void TheFPMateClassIsChosenByProbeOrBySetting(string printerOptions, string setting, Type expected, string probe)
		{
			using (var printer = new PrinterStandIn(printerOptions, http: true))
			using (var host = setting == "" ? new Host(printer) : new Host(printer, setting))
			{
				FiscalDevice device = host.CreateDevice();
				Assert.IsType(expected, device);
				Assert.Equal(probe, printer.Commands.FirstOrDefault());
				device.Dispose();
			}
		}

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
				device.Dispose();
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
				int start = printer.Commands.Length;
				FiscalDocumentId id = PrintReceipt(device);
				Assert.Single(printer.Commands.Skip(start), c => c == "printerFiscalReceipt");
				Assert.DoesNotContain(printer.Codes.Skip(start), c => c == "1080" || c == "1085");
				string[] elements = LastDocument(printer);
				Assert.Equal("beginFiscalReceipt", elements.First());
				Assert.Equal(4, elements.Count(e => e == "printRecItem"));
				Assert.Equal(new[] { "printRecTotal", "printLotteryCode", "endFiscalReceipt" }, elements.Skip(elements.Length - 3));
				Assert.Contains(printer.Journal, l => l.StartsWith(">   printLotteryCode") && l.Contains("code=\"ABCDEFGH\""));
				Assert.Equal(ReceiptNumberAnswered(printer), id.FiscalBillNumber);
				device.Dispose();
			}
		}

		[Fact]
		public void AReceiptRefusedAsOfflineIsPostedAgain()
		{
			using (var printer = new PrinterStandIn("--fail printerFiscalReceipt:03:1", http: true))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				FiscalDocumentId id = PrintReceipt(device);
				Assert.Equal(2, printer.Commands.Count(c => c == "printerFiscalReceipt"));
				string[] answers = printer.Journal.Where(l => l.StartsWith("< success=")).ToArray();
				Assert.StartsWith("< success=false code=PRINTER_ERROR status=03", answers[0]);
				Assert.StartsWith("< success=true", answers[1]);
				Assert.Equal(ReceiptNumberAnswered(printer), id.FiscalBillNumber);
				device.Dispose();
			}
		}
	}
}
