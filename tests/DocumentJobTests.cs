using System;
using System.Drawing;
using System.IO;
using System.Linq;
using FiscalPrinterEpsonFP90III.Tests.Support;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using QUAVORIX.FrontEnd.Devices.SharedInterfaces;
using Xunit;
using DeleteTypes = QUAVORIX.FrontEnd.BusinessLogic.TransactionResumeData.DeleteTypes;

namespace FiscalPrinterEpsonFP90III.Tests
{
	/// <summary>Document and device jobs: void/refund, invoice, slip, non-fiscal, drawer, display, logos, ESC/POS, departments, reprint.</summary>
	public class DocumentJobTests
	{
		/// <summary>The journal from <paramref name="start"/> on.</summary>
		private static string[] Since(PrinterStandIn printer, int start)
		{
			// Skip keeps journal order, so index 0 is the first line written after start; a start
			// at or past the end gives an empty array, not an exception.
			return printer.Journal.Skip(start).ToArray();
		}

		/// <summary>The example's void job on receipt 1 of closing 1 with the sample receipt: MODE and SERIAL, when given, after them.</summary>
		private static string Void(FiscalDevice device, Host host, params string[] modeAndSerial)
		{
			// The receipt file is looked up beside the test assembly; the two fixed "1" arguments
			// come back zero-padded as "0001 0001" in the reference frame.
			string receipt = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "receipt.xml");
			// Extra arguments go after the three fixed ones, so no extras gives the default void,
			// while ("Refund", serial) gives a refund against that serial instead of the printer's
			// own.
			return Host.Messages(() => Example.Program.Void(device, host.BL, new[] { receipt, "1", "1" }.Concat(modeAndSerial).ToArray()));
		}

		[Fact]
		public void VoidSendsTheReferenceThenReturnsAndIsRefusedTheSecondTime()
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				device.PrintFiscal(Host.Sample("receipt.xml"), null);
				// Function 2001 is claimed only with no parameter; with parameter 1, function 23
				// and the emergency-exit delete mode are all left to the host.
				Assert.False(device.ManagesDeleteMode(new DeleteOperationsFiscalManagement(DeleteTypes.EmergencyExit, "")));
				Assert.False(device.ManagesFunction(new QUAVORIXFunctionsFiscalManagement { FunctionCode = 23 }));
				Assert.False(device.ManagesFunction(new QUAVORIXFunctionsFiscalManagement { FunctionCode = 2001, FunctionParameter = 1 }));
				Assert.True(device.ManagesFunction(new QUAVORIXFunctionsFiscalManagement { FunctionCode = 2001 }));
				// "void plus": the receipt is among the transaction's fiscal documents
				host.DB.ExecuteScalar("INSERT INTO trans_rt_fiscal_docs (rt_document_number) VALUES ('1-0001')");
				// Taking the length after the sale keeps the sample receipt's frames out of the
				// checks below.
				int start = printer.Journal.Length;
				Assert.Contains("DeleteTransaction printed", Void(device, host));
				string[] journal = Since(printer, start);
				Assert.Contains("> 1078 0140101VOID 0001 0001 " + DateTime.Today.ToString("ddMMyyyy") + " 99IEY123456", journal);
				Assert.Equal(4, journal.Count(l => l.StartsWith("> 1081")));
				Assert.DoesNotContain(journal, l => l.StartsWith("> 1080"));
				// The row inserted above now holds the void's closing number, 1, read back as a
				// long; repeating the same void then yields the refusal text instead of a print.
				Assert.Equal(1L, host.DB.ExecuteScalar("SELECT rt_void_fiscal_closing_num FROM trans_rt_fiscal_docs"));
				Assert.Contains("not voidable: receipt already void", Void(device, host));
			}
		}

		/// <summary>A return handed a void code while its own original document (RT_VOID_CODE) is empty prints with no reference.</summary>
		[Fact]
		public void ReturnOnFPMateWithNoOriginalDocumentHasNoReference()
		{
			using (var printer = new PrinterStandIn(http: true))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				// FlagArticleNegative is static, so the finally block resets it even if printing
				// throws; otherwise it would stay set for later tests in the same process.
				FiscalDevice.FlagArticleNegative = true;
				try
				{
					device.PrintFiscal(Host.Sample("return.xml"), "1#1#0#" + DateTime.Now.ToString("yyyyMMddHHmmss"));
				}
				finally
				{
					FiscalDevice.FlagArticleNegative = false;
				}
				// SkipWhile drops the start-up lines, so only the document and what follows it are
				// checked: one refund element and no REFUND reference text anywhere.
				string[] document = printer.Journal.SkipWhile(l => l != "> printerFiscalReceipt").ToArray();
				Assert.Single(document, l => l.StartsWith(">   printRecRefund"));
				Assert.DoesNotContain(document, l => l.Contains("REFUND "));
			}
		}

		[Fact]
		public void RefundOnFPMateGoesInTheDocument()
		{
			using (var printer = new PrinterStandIn(http: true))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				Assert.Contains("Refund printed", Void(device, host, "Refund", "99IEY654321"));
				string[] document = printer.Journal.SkipWhile(l => l != "> printerFiscalReceipt").ToArray();
				// document[1] is the first element after printerFiscalReceipt, so the 1078
				// reference must come as a directIO before any refund line, carrying the serial
				// given on the command line.
				Assert.StartsWith(">   directIO command=\"1078\" data=\"0140101REFUND 0001 0001 " + DateTime.Today.ToString("ddMMyyyy") + " 99IEY654321\"", document[1]);
				Assert.Equal(4, document.Count(l => l.StartsWith(">   printRecRefund")));
			}
		}

		/// <summary>The invoice also goes on when the printer refuses to tell its invoice numbering (4225).</summary>
		[Theory]
		[InlineData("DirectInvoices=false", "> 1052 010007", "")]
		[InlineData("DirectInvoices=true", "> 1089 0100007", "")]
		[InlineData("DirectInvoices=true", "> 1089 0100007", "--fail 4225:13:1")]
		public void InvoiceSendsLenderAndCustomerLinesAndItsNumber(string direct, string open, string printerOptions)
		{
			using (var printer = new PrinterStandIn(printerOptions))
			using (var host = new Host(printer, "PrintInvoices=true", direct))
			{
				FiscalDevice device = host.StartDevice();
				// A receipt is printed first, so the checks after start can show the invoice does
				// not carry over that sale's payments and discounts.
				device.PrintFiscal(Host.Sample("receipt.xml"), null);
				int start = printer.Journal.Length;
				device.PrintFiscal(Host.Sample("invoice.xml"), null);
				string[] journal = Since(printer, start);
				Assert.Contains("> 1078 0150101Ristorante Da Mario s.r.l.              ", journal);
				Assert.Contains("> 1078 0160501RSSPLA80A01F205X                        ", journal);
				// DirectInvoices picks the opening frame: 1052 when false, 1089 when true, with
				// the invoice number 7 from the sample inside it.
				Assert.Contains(open, journal);
				// only the invoice's own payment, not the receipt's payments and discounts
				Assert.Single(journal, l => l.StartsWith("> 1084"));
				Assert.DoesNotContain(journal, l => l.StartsWith("> 1083"));
				// a number below the printer's: the numbering range is set again (and a non-direct one gets the printer's next)
				start = printer.Journal.Length;
				// Changing invoice-num 7 to 5 asks for a number below the printer's, which must
				// cause a 4025 frame resetting the range.
				device.PrintFiscal(Host.Sample("invoice.xml").Replace("<invoice-num>7", "<invoice-num>5"), null);
				Assert.Contains("> 4025 000199051              ", Since(printer, start));
			}
		}

		[Fact]
		public void SlipInvoicePrintsTwoCopiesAndRefusesAReceipt()
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer, "PrintInvoices=true"))
			{
				host.StartDevice();
				host.DB.ExecuteScalar("UPDATE rt_setup SET rt_enable_double_invoice = 1 WHERE id = 1");
				var slip = new SlipPrinterPrinterData { Type = SlipPrinterPrinterData.PrintType.Invoice, Data = Host.Sample("slip.txt").TrimEnd('\n'), Total = 32 };
				int start = printer.Journal.Length;
				Assert.True(host.Owner.SlipPrinter.Print(slip));
				string[] journal = Since(printer, start);
				// With double invoices on, the slip prints twice: two 1063 opens, two 1065 closes
				// and 18 1064 lines, nine per copy if both copies match.
				Assert.Equal(new[] { 2, 18, 2 }, new[] { "> 1063 01", "> 1064 011", "> 1065 01" }.Select(c => journal.Count(l => l.StartsWith(c))));
				slip.Type = SlipPrinterPrinterData.PrintType.FiscalReceipt;
				start = printer.Journal.Length;
				// The same data sent as a fiscal receipt is refused, and no frame starting 106
				// goes out.
				Assert.False(host.Owner.SlipPrinter.Print(slip));
				Assert.DoesNotContain(Since(printer, start), l => l.StartsWith("> 106"));
			}
		}

		[Fact]
		public void NonFiscalPrintsLinesThenTheBarcodesBeforeClosing()
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				int start = printer.Journal.Length;
				// the last line is not a whole barcode element: it is printed as text
				device.PrintNonFiscal("Buono\n<barcode type=\"ean\">8001234567890</barcode>\n<barcode type=\"ean\">8001234567890");
				// Only sent frames and raw blocks are kept, so answers do not disturb the exact
				// sequence below.
				string[] journal = Since(printer, start).Where(l => l.StartsWith(">") || l.StartsWith("# raw")).ToArray();
				// Expected order: 1074, open, the text line, the unclosed barcode line as plain
				// text, one 1099 announcing the collected barcode and its 40 raw bytes, then the
				// close.
				Assert.Equal(new[] { "> 1074 01", "> 1063 01", "> 1064 011Buono", "> 1064 011<barcode type=\"ean\">8001234567890", "> 1099 0100004000000",
					"# raw 40 bytes of 40 announced", "> 1065 01" }, journal.Select(l => l.TrimEnd()));
			}
		}

		[Fact]
		public void NonFiscalEndsWhenItsCloseGetsNoAnswer()
		{
			using (var printer = new PrinterStandIn("--fail 1065:none"))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				// no fiscal document done yet (the host clears the flag as a sale begins)
				FiscalDevice.flagDocFiscalOK = false;
				// The 60-second bound catches a hang when 1065 never answers; three 1065 frames
				// show the close is tried three times and then dropped.
				Assert.True(Host.EndsWithin(60, () => device.PrintNonFiscal("Buono")));
				Assert.Equal(3, printer.Codes.Count(c => c == "1065"));
			}
		}

		[Fact]
		public void ACodabarBarcodeIsPrintedAloneWhenBarcodesAreNotCollected()
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer, "MultipleBarcodes=false"))
			{
				FiscalDevice device = host.StartDevice();
				device.PrintNonFiscal("<barcode type=\"codabar\">A40156B</barcode>");
				// With MultipleBarcodes off, the codabar goes out alone as a 1071 frame instead of
				// inside a raw block.
				Assert.Contains("1071 016A40156B", printer.Commands);
			}
		}

		[Fact]
		public void DrawerOpensAndReportsItsState()
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				Assert.False(device.IsOpen());
				device.Open(2);
				Assert.True(device.IsOpen());
				// Reverse, Take(3), Reverse gives the last three sent frames in order: 1050
				// between two 1074 frames, after which IsOpen reports true.
				Assert.Equal(new[] { "> 1074 01", "> 1050 01", "> 1074 01" }, printer.Journal.Where(l => l.StartsWith(">")).Reverse().Take(3).Reverse());
			}
		}

		[Theory]
		[InlineData("DisplayEnabled=true", "> 1062 011Totale 1,00Citta'00")]
		[InlineData("DisplayEnabled=false", null)]
		public void DisplayShowsTwoLinesUnlessDisabled(string setting, string frame)
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer, setting))
			{
				FiscalDevice device = host.StartDevice();
				device.Display("Totale 1,00", "Città");
				// Both lines go in one 1062 frame, with "à" sent as "a'"; when the display is
				// disabled no 1062 is sent and FirstOrDefault gives null.
				Assert.Equal(frame, printer.Journal.FirstOrDefault(l => l.StartsWith("> 1062")));
			}
		}

		private static Bitmap[] Logos()
		{
			// the second, black, is not a multiple of 8 dots: the code pads it with white
			Bitmap odd = new Bitmap(60, 20);
			using (Graphics g = Graphics.FromImage(odd))
				g.Clear(Color.Black);
			// 64 x 16 has both sides a multiple of 8, so only the 60 x 20 logo needs padding.
			return new[] { new Bitmap(64, 16), odd };
		}

		[Fact]
		public void LogosAreSentAsRasterBytesAndSetAsHeaderAndFooter()
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				int start = printer.Journal.Length;
				Bitmap[] logos = Logos();
				Assert.True(device.StoreBitmapsFiscal(logos));
				// padded to 64 x 24 with the logo in the middle: white border of 2 dots all round
				Assert.Equal(new[] { Color.White.ToArgb(), Color.Black.ToArgb(), Color.Black.ToArgb(), Color.White.ToArgb() },
					new[] { logos[1].GetPixel(1, 1), logos[1].GetPixel(2, 2), logos[1].GetPixel(61, 21), logos[1].GetPixel(62, 22) }.Select(c => c.ToArgb()));
				string[] journal = Since(printer, start);
				// 27 + 37 bytes of text around the logos, each logo 18 bytes of header and its dots (64 x 16, 64 x 24)
				Assert.Contains("> 1099 0100042000000", journal);
				// 420 = 27 + 37 text bytes, plus 18 + 64 x 16 / 8 = 146 for the first logo, plus
				// 18 + 64 x 24 / 8 = 210 for the second.
				Assert.Contains("# raw 420 bytes of 420 announced", journal);
				Assert.Equal(new[] { "> 4015 09001", "> 4015 10002", "> 4015 22001" }, journal.Where(l => l.StartsWith("> 4015")));
			}
		}

		[Fact]
		public void LogosOnFPMateAreSetLogoElements()
		{
			using (var printer = new PrinterStandIn(http: true))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				Assert.True(device.StoreBitmapsFiscal(Logos()));
				string[] logos = printer.Journal.Where(l => l.StartsWith(">   setLogo")).ToArray();
				Assert.Equal(3, logos.Length);
				Assert.Contains("index=\"1\" option=\"Set\"", logos[1]);
				Assert.Contains("index=\"2\" option=\"Upload\"", logos[2]);
			}
		}

		[Fact]
		public void EscPosBytesFollowTheirAnnouncementUnlessRefused()
		{
			using (var printer = new PrinterStandIn("--fail 1099:17:1"))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				byte[] bytes = { 0x1B, 0x61, 0x01 };
				Assert.False(device.PrintEscpCommand(bytes));
				int start = printer.Journal.Length;
				Assert.True(device.PrintEscpCommand(bytes));
				string[] journal = Since(printer, start);
				Assert.Contains("> 1099 0100000300000", journal);
				Assert.Contains("# raw 3 bytes of 3 announced", journal);
				Assert.Single(printer.Journal, l => l.StartsWith("# raw"));
			}
		}

		[Fact]
		public void DepartmentOfANewRateIsProgrammedOnceAndAKnownOneReused()
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				int start = printer.Journal.Length;
				// 5.5% is a new rate, so it is programmed with 4005 and department 94 is named
				// with 4002; later calls for 22% (90) and 5.5% send nothing.
				Assert.Equal(94, device.DeviceVatDepartmentizer.GetDepartment(5.5m));
				string[] journal = Since(printer, start);
				Assert.Contains("> 4005 050550", journal);
				Assert.Contains(journal, l => l.StartsWith("> 4002 94Dep. VAT 5.5%       "));
				start = printer.Journal.Length;
				Assert.Equal(90, device.DeviceVatDepartmentizer.GetDepartment(22m));
				Assert.Equal(94, device.DeviceVatDepartmentizer.GetDepartment(5.5m));
				Assert.Empty(Since(printer, start));
			}
		}

		[Fact]
		public void ReprintNeedsAReceiptOfTheDay()
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				Assert.False(device.ExecRePrint());
				device.PrintFiscal(Host.Sample("receipt.xml"), null);
				Assert.True(device.ExecRePrint());
				string[] journal = printer.Journal;
				// Each line is paired with the one before it: the first 1047, sent before any
				// receipt, gets ERROR12, and the second gets 104701.
				Assert.Equal(new[] { "< ERROR12", "< 104701" }, journal.Where((l, i) => i > 0 && journal[i - 1] == "> 1047 01"));
			}
		}
	}
}
