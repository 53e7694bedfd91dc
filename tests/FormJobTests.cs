/*
 * Drives the plug-in's dialogs end to end. Each test opens a form through PluginEpsonFP90III
 * inside Drive, where a WinForms timer ticking in the dialog's modal loop finds the visible form
 * by name and runs the steps against its controls. Set, Press and Type build those steps; on a
 * remote form Type queues a keypad answer and presses the manual-entry button instead of writing a
 * text box. Most tests then print the sample receipt or run the example's return and check the
 * frames the typed values produced, together with the validation messages Host.Messages collected.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FiscalPrinterEpsonFP90III.Tests.Support;
using QUAVORIX.FrontEnd.Devices.SharedInterfaces;
using QUAVORIX.FrontEnd.UserInterface.Interfaces;
using Xunit;

namespace FiscalPrinterEpsonFP90III.Tests
{
	/// <summary>
	/// The lottery code, e-receipt and original document jobs: the plug-in's forms opened through
	/// PluginEpsonFP90III as the example does, driven here (fields set, buttons pressed) from the
	/// modal loop that shows them, then the receipt.
	/// </summary>
	public class FormJobTests
	{
		/// <summary>Runs the steps on the form named <paramref name="name"/> once it shows (a timer of the dialog's loop); the messages shown meanwhile are returned.</summary>
		private static string Drive(string name, Action open, params Action<Form>[] steps)
		{
			Exception failure = null;
			// The timer ticks every 50 ms until the named form is visible; disposing it on the
			// first hit makes the steps run only once.
			Timer timer = new Timer { Interval = 50 };
			timer.Tick += (s, e) =>
			{
				Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == name && f.Visible);
				if (form == null)
					return;
				timer.Dispose();
				try
				{
					foreach (Action<Form> step in steps)
						step(form);
				}
				catch (Exception ex)
				{
					// A failing step is stored and the form closed, so the modal call returns and
					// the exception is thrown again on the test thread rather than leaving the
					// dialog open.
					failure = ex;
					form.Close();
				}
			};
			// The timer must start before open, because open does not return until the form
			// closes.
			string messages = Host.Messages(() => { timer.Start(); open(); });
			if (failure != null)
				throw failure;
			return messages;
		}

		private static Action<Form> Set(string control, string text)
		{
			// Find with true also searches nested containers; [0] throws when no control has that
			// name, and Drive turns that into a test failure.
			return f => f.Controls.Find(control, true)[0].Text = text;
		}

		private static Action<Form> Press(string button)
		{
			return f => ((Button)f.Controls.Find(button, true)[0]).PerformClick();
		}

		/// <summary>Types <paramref name="text"/> in text box <paramref name="box"/>, or on a remote form (no text box) through its keypad ("Immissione manuale").</summary>
		private static Action<Form> Type(Host host, bool remote, string box, string text)
		{
			// The answer is queued before the press, so the keypad that btnManual shows can take
			// it from KeypadAnswers.
			return remote ? f => { host.BL.KeypadAnswers.Enqueue(new KeypadResult { StringValue = text }); Press("btnManual")(f); } : Set(box, text);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void LotteryCodeTypedInTheFormReachesTheReceipt(bool remote)
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				string ok = remote ? "btnOK" : "btnConfirm";
				string messages = Drive(remote ? "RemoteFrmLotteryCodeForm" : "LotteryCode", () => new PluginEpsonFP90III(host.BL, device).LotteryCode(remote),
					Type(host, remote, "tbLotteryCode", "A"), Press(ok), Type(host, remote, "tbLotteryCode", "AB12CD34"), Press(ok));
				Assert.Contains("Il Codice Lotteria deve avere lunghezza compresa tra 2 e 15", messages);
				Assert.IsType<LotteryClass.TransLotteryCode>(host.BL.CurrentTransaction.Items.Single());
				device.PrintFiscal(Host.Sample("receipt.xml"), null);
				// The code is padded with spaces to 16 characters, so "AB12CD34" is followed by
				// eight spaces before "0000".
				Assert.Equal("1135 01AB12CD34        0000", printer.Commands.Single(c => c.StartsWith("1135")));
			}
		}

		[Fact]
		public void CancellaCodiceClearsTheLotteryCode()
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				PluginEpsonFP90III plugin = new PluginEpsonFP90III(host.BL, device);
				host.BL.CurrentTransaction.SetCustomField("RT_LOTTERY_CODE", "AB12CD34");
				Drive("RemoteFrmLotteryCodeForm", () => plugin.LotteryCode(true), Press("btnCancelCode"));
				// Cancelling clears the field to an empty string, and no 1135 frame is then sent
				// with the receipt.
				Assert.Equal("", host.BL.CurrentTransaction.GetCustomField("RT_LOTTERY_CODE"));
				device.PrintFiscal(Host.Sample("receipt.xml"), null);
				Assert.DoesNotContain("1135", printer.Codes);
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void EMailTypedInTheFormReachesTheEReceiptFrames(bool remote)
		{
			// e-receipts need an RT of type I with firmware 8.00 or later
			using (var printer = new PrinterStandIn("--fw 08.00"))
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				string ok = remote ? "btnOK" : "btnConfirm";
				string messages = Drive(remote ? "RemoteFrmEReceiptForm" : "EReceiptForm", () => new PluginEpsonFP90III(host.BL, device).EReceipt(remote),
					Press(ok), Type(host, remote, "tbEReceipt", "mario.rossi@example.it"), Press(ok));
				Assert.Contains("E-Receipt vuoto", messages);
				device.PrintFiscal(Host.Sample("receipt.xml"), null);
				string[] frames = printer.Commands.Where(c => c.StartsWith("1133") || c.StartsWith("1132")).Select(c => c.TrimEnd()).ToArray();
				Assert.Equal(new[] { "1133 010102", "1132 0101mario.rossi@example.it" }, frames);
			}
		}

		[Fact]
		public void OriginalDocumentIsTheReferenceOfTheNextReturn()
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				string messages = Drive("LotteryRetryOrigTrans", () => new PluginEpsonFP90III(host.BL, device).OriginalDocument(),
					Set("tbNumChiusura", "12"), Set("tbNumDoc", "34"), Set("tbDocDate", "05032024"), Press("btnFind"),
					Set("tbSerialNumber", "99IEY654321"), Press("btnFind"));
				Assert.Contains("Dati Mancanti", messages);
				Example.Program.Return(device, host.BL, new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "return.xml") });
				// The stored document becomes the return's reference: 12 and 34 padded to 0012 and
				// 0034, then the typed date and serial.
				Assert.Contains("1078 0140101REFUND 0012 0034 05032024 99IEY654321", printer.Commands);
				Assert.Contains("1081", printer.Codes);
			}
		}

		/// <summary>A scanned transaction fills in its closing and document; one whose document number has no closing part is refused.</summary>
		[Fact]
		public void LotteryStatusTakesTheDocumentOfAScannedTransaction()
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				// transaction number, till 1, days since 1 January 2009
				string tillDay = "0001" + (DateTime.Today - new DateTime(2009, 1, 1)).Days.ToString("0000");
				// "12-0034" splits into closing 12 and document 0034; transaction 16 has an empty
				// number, so its scan returns false.
				host.DB.Execute("INSERT INTO transactions (till_id, trans_num, bookkeeping_date, rt_document_number) VALUES (@p0, @p1, @p2, @p3)", 1, 15, DateTime.Today, "12-0034");
				host.DB.Execute("INSERT INTO transactions (till_id, trans_num, bookkeeping_date, rt_document_number) VALUES (@p0, @p1, @p2, @p3)", 1, 16, DateTime.Today, "");
				bool[] scanned = null;
				string[] fields = null;
				Drive("LotterySingleStatus", () => new PluginEpsonFP90III(host.BL, device).LotteryStatus(),
					f => scanned = new[] { "00015", "00016" }.Select(n => ((LotterySingleStatus)f).ProcessBarcode(new BarcodeInfo(n + tillDay))).ToArray(),
					f => fields = new[] { "tbNumChiusura", "tbNumDoc" }.Select(c => f.Controls.Find(c, true)[0].Text).ToArray(),
					Press("posButton2"));
				Assert.Equal(new[] { true, false }, scanned);
				Assert.Equal(new[] { "12", "0034" }, fields);
			}
		}

		[Fact]
		public void LotteryStatusShowsThePrintersAnswer()
		{
			using (var printer = new PrinterStandIn())
			using (var host = new Host(printer))
			{
				FiscalDevice device = host.StartDevice();
				// The date is one month after today, written as ddMMyy.
				string result = null, error = null, type = null, date = DateTime.Today.AddMonths(1).ToString("ddMMyy");
				// a document dated in the future: the stand-in rejects it with error 00307
				Drive("LotterySingleStatus", () => new PluginEpsonFP90III(host.BL, device).LotteryStatus(),
					Set("tbNumChiusura", "3"), Set("tbNumDoc", "15"), Set("tbDocDate", date), Press("posButton1"),
					f => { result = f.Controls.Find("tbResult", true)[0].Text; error = f.Controls.Find("tbErrCode", true)[0].Text; type = f.Controls.Find("tbTypeErr", true)[0].Text; },
					Press("posButton2"));
				// Closing 3 and document 15 go out zero-padded as 0003 and 0015, followed by the
				// date.
				Assert.Contains("9218 0000000000030015" + date + "00", printer.Commands);
				// The answer fills three boxes: the result text, the error description and its
				// type.
				Assert.Equal("Rejected with code", result);
				Assert.Equal("La data del documento commerciale è nel futuro", error);
				Assert.StartsWith("Error Warning.", type);
			}
		}
	}
}
