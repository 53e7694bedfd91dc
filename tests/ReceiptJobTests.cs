using System;
using System.IO;
using System.Linq;
using System.Xml;
using FiscalPrinterEpsonFP90III.Tests.Support;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using Xunit;

namespace FiscalPrinterEpsonFP90III.Tests
{
	/// <summary>J1 probe, J2 start-up and J3 fiscal receipt over raw TCP, through the device class the example creates.</summary>
	public class ReceiptJobTests
	{
		[Theory]
		[InlineData("", typeof(FiscalTelematicRecorder))]
		[InlineData("--rt none", typeof(FiscalDevice))]
		public void ProbeChoosesTheClassOfThePrinter(string printerOptions, Type expected)
		{
			using (var printer = new PrinterStandIn(printerOptions))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.CreateDevice();
				Assert.IsType(expected, device);
				Assert.Equal("1138 01", printer.Commands.First());
				device.Dispose();
			}
		}

		[Fact]
		public void StartUpReadsThePrinterAndSendsTheSetup()
		{
			using (var printer = new PrinterStandIn("--serial 654321 --fw 06.05"))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				Assert.Equal("99IEY654321", device.SerialNumber);
				Assert.Equal("06.05", device.CpuSwRelease);
				// rt_setup of the example: paper saving 1, payments printed 1
				Assert.Contains("4015 1800100", printer.Commands);
				Assert.Contains("4014 57100", printer.Commands);
				device.Dispose();
			}
		}

		[Theory]
		[InlineData("", "1083 01Discount")]
		[InlineData("--rt none", "1083 01Sconto cliente")]
		public void ReceiptSendsItsLinesAndReturnsTheReceiptNumber(string printerOptions, string transactionDiscount)
		{
			using (var printer = new PrinterStandIn(printerOptions))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				int start = printer.Commands.Length;
				FiscalDocumentId id = device.PrintFiscal(Host.Sample("receipt.xml"), null);
				string[] codes = printer.Codes.Skip(start).Where(c => c.StartsWith("108")).ToArray();
				Assert.Equal(new[] { "1085", "1080", "1080", "1080", "1080" }, codes.Take(5));
				Assert.Equal(new[] { "1084", "1084", "1087" }, codes.Skip(codes.Length - 3));
				// the transaction discount goes before the payments (on an RT through DiscountsDepartimentizer)
				Assert.Contains(printer.Commands.Skip(start), c => c.StartsWith(transactionDiscount) && c.Contains("000000130"));
				string next = printer.Journal.Last(l => l.StartsWith("< 1070"));
				Assert.Equal(int.Parse(next.Substring(8, 4)) - 1, id.FiscalBillNumber);
				device.Dispose();
			}
		}

		[Fact]
		public void CashLinesThatCancelOutAreNotSent()
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				XmlDocument receipt = new XmlDocument();
				receipt.LoadXml(Host.Sample("receipt.xml"));
				XmlNode bill = receipt.SelectSingleNode("/transaction/fiscal-bill");
				foreach (string amount in new[] { "10.00", "-10.00" })
				{
					XmlElement cash = receipt.CreateElement("payment");
					cash.SetAttribute("type", "cash");
					cash.InnerXml = "<description>Contanti</description><amount>" + amount + "</amount>";
					bill.AppendChild(cash);
				}
				int start = printer.Commands.Length;
				device.PrintFiscal(receipt.OuterXml, null);
				string[] payments = printer.Commands.Skip(start).Where(c => c.StartsWith("1084")).ToArray();
				Assert.Equal(2, payments.Length);
				Assert.DoesNotContain(payments, p => p.Contains("0000001000"));
				device.Dispose();
			}
		}
	}
}
