using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml;
using FiscalPrinterEpsonFP90III;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.Devices;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using QUAVORIX.FrontEnd.Devices.Interfaces;
using QUAVORIX.FrontEnd.Devices.SharedInterfaces;
using QUAVORIX.FrontEnd.LocalDatabase;
using QUAVORIX.Utilities;

namespace Example
{
	/// <summary>
	/// Does the host's part: reads one device's settings, opens the database, creates the device
	/// class as the host's device manager does, initialises it and runs the job named on the
	/// command line.
	/// </summary>
	public static class Program
	{
		private const string Usage = "usage: Example.exe SETTINGS.ini DATABASE VERB [ARGS...] [+ VERB [ARGS...]]...\n"
			+ "  verbs (see README): receipt, open-day, closing, ej-by-date, ej-by-closure, fiscal-report-by-date, fiscal-report-by-closure, firmware-update, save-rt-info, totals, lock, unlock, "
			+ "lottery, remote-lottery, ereceipt, remote-ereceipt, original-document, lottery-status, return, void, function, invoice, slip, non-fiscal, drawer, display, logos, escpos, department, reprint";

		public static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}
			IniValue settings = IniValue.Load(args[0]);
			BLogic bl = new BLogic(OpenDatabase(args[1]));
			// the operator's answer to the questions the jobs ask: yes, or no with ANSWER=no
			owner = new DevManager();
			owner.QuestionAnswer = bl.QuestionAnswer = Environment.GetEnvironmentVariable("ANSWER") != "no";
			FiscalDevice device = CreateDevice(owner, settings);
			if (device == null)
			{
				Console.WriteLine("No device class accepts these settings");
				return 1;
			}
			Console.WriteLine("Device class: {0}", device.GetType().Name);
			try
			{
				device.InitPrinter(bl);
				Console.WriteLine("Serial number: {0}", device.SerialNumber);
				bl.CurrentTransaction = new Transaction();
				for (int start = 2, end; start < args.Length; start = end + 1)
				{
					end = Array.IndexOf(args, "+", start);
					if (end < 0)
						end = args.Length;
					string[] job = new string[end - start - 1];
					Array.Copy(args, start + 1, job, 0, job.Length);
					int status = Run(device, bl, args[start], job);
					if (status != 0)
						return status;
				}
				return 0;
			}
			catch (UnrecoverableFiscalException e)
			{
				// the printer cannot go on: the host shows why and stops
				Console.WriteLine("[Error] {0}", e.Message);
				return 1;
			}
			finally
			{
				device.Dispose();
			}
		}

		/// <summary>The host's database with the example's own rows (example.sql beside the program).</summary>
		public static LocalDB OpenDatabase(string file)
		{
			LocalDB db = new LocalDB(file);
			db.ExecuteScalar(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example.sql")));
			return db;
		}

		/// <summary>
		/// Each device class in turn, as the host's device manager tries them: the first whose
		/// CanInstantiate accepts the settings. FPMateDevice never accepts, so it is created only
		/// when the settings name it (Device=FPMateDevice).
		/// </summary>
		public static FiscalDevice CreateDevice(DevManager owner, IniValue settings)
		{
			if (settings.ValueOf("Device", "") == typeof(FPMateDevice).Name)
				return new FPMateDevice(owner, settings);
			Func<FiscalDevice>[] classes =
			{
				() => new FPMateFiscalTelematicRecorder(owner, settings),
				() => new FiscalTelematicRecorder(owner, settings),
				() => new FiscalDevice(owner, settings),
			};
			foreach (Func<FiscalDevice> create in classes)
			{
				FiscalDevice device = create();
				if (device.CanInstantiate(settings))
					return device;
				device.Dispose();
			}
			return null;
		}

		/// <summary>Runs one job with its arguments; 0 when it ran.</summary>
		private static int Run(FiscalDevice device, BLogic bl, string verb, string[] args)
		{
			switch (verb)
			{
				case "receipt":
					FiscalDocumentId id = device.PrintFiscal(File.ReadAllText(args[0]), args.Length > 1 ? args[1] : null);
					Console.WriteLine("Receipt printed: number {0}, closing {1}", id.FiscalBillNumber, id.FiscalClosingNumber);
					// the sale is over: the host starts a new transaction
					bl.CurrentTransaction = new Transaction();
					return 0;
				case "open-day":
					Console.WriteLine("Fiscal day opened: {0}", device.OpenFiscalDay(bl.CurrentOperator));
					return 0;
				case "closing":
					return Closing(device, args);
				case "ej-by-date":
					device.PrintEJByDate(Date(args[0]), Date(args[1]));
					return 0;
				case "ej-by-closure":
					device.PrintEJByClosureNumber(int.Parse(args[0]), int.Parse(args[1]));
					return 0;
				case "fiscal-report-by-date":
					device.PrintFiscalReportByDate(Date(args[0]), Date(args[1]));
					return 0;
				case "fiscal-report-by-closure":
					device.PrintFiscalReportByClosureNum(int.Parse(args[0]), int.Parse(args[1]));
					return 0;
				case "firmware-update":
					device.UpdateFirmwareProcedure(bl);
					return 0;
				case "save-rt-info":
					return SaveRTInfo(device, bl);
				case "totals":
					return Totals(device);
				case "lock":
					Console.WriteLine("Printer locked: {0}", device.LockPrinterForFiscalReset());
					return 0;
				case "unlock":
					Console.WriteLine("Printer unlocked: {0}", device.UnlockPrinterForFiscalReset());
					return 0;
				case "lottery":
				case "remote-lottery":
				case "ereceipt":
				case "remote-ereceipt":
				case "original-document":
				case "lottery-status":
					return PluginForm(new PluginEpsonFP90III(bl, device), bl, verb);
				case "return":
					return Return(device, bl, args);
				case "void":
					return Void(device, bl, args);
				case "function":
					QUAVORIXFunctionsFiscalManagement function = new QUAVORIXFunctionsFiscalManagement { FunctionCode = int.Parse(args[0]), FunctionParameter = args.Length > 1 ? int.Parse(args[1]) : 0 };
					Console.WriteLine("Function {0}: {1}", function.FunctionCode, device.ManagesFunction(function) ? "supported" : "not supported " + function.ErrorMessageNotManaged);
					return 0;
				case "invoice":
					FiscalDocumentId invoice = device.PrintFiscal(File.ReadAllText(args[0]), null);
					Console.WriteLine("Invoice printed: number {0}, closing {1}", invoice.FiscalBillNumber, invoice.FiscalClosingNumber);
					bl.CurrentTransaction = new Transaction();
					return 0;
				case "slip":
					return Slip(args);
				case "non-fiscal":
					device.PrintNonFiscal(File.ReadAllText(args[0]).TrimEnd('\r', '\n'));
					return 0;
				case "drawer":
					IDrawer drawer = device;
					bool before = drawer.IsOpen();
					drawer.Open(args.Length > 0 ? int.Parse(args[0]) : 1);
					Console.WriteLine("Drawer opened: open before {0}, after {1}", before, drawer.IsOpen());
					return 0;
				case "display":
					device.Display(args[0], args.Length > 1 ? args[1] : "");
					Console.WriteLine(device.DisplayEnabled ? "Displayed" : "Display disabled");
					return 0;
				case "logos":
					Bitmap[] logos = args.Length > 0 ? Array.ConvertAll(args, f => new Bitmap(f)) : new[] { Logo(128, 32), Logo(60, 20) };
					Console.WriteLine("Logos stored: {0}", device.StoreBitmapsFiscal(logos));
					return 0;
				case "escpos":
					byte[] bytes = new byte[args[0].Length / 2];
					for (int i = 0; i < bytes.Length; i++)
						bytes[i] = byte.Parse(args[0].Substring(2 * i, 2), NumberStyles.HexNumber);
					Console.WriteLine("ESC/POS sent: {0}", device.PrintEscpCommand(bytes));
					return 0;
				case "department":
					foreach (string percent in args)
						Console.WriteLine("VAT {0}%: department {1}", percent, device.DeviceVatDepartmentizer.GetDepartment(decimal.Parse(percent, CultureInfo.InvariantCulture)));
					return 0;
				case "reprint":
					Console.WriteLine("Last receipt reprinted: {0}", device.ExecRePrint());
					return 0;
				default:
					Console.Error.WriteLine(Usage);
					return 2;
			}
		}

		/// <summary>The device's owner: the till data the closing reads (bill header).</summary>
		private static DevManager owner;

		private static DateTime Date(string text)
		{
			return DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
		}

		/// <summary>The Z closing; HEADER, when given, becomes the till's bill header (rows separated by |).</summary>
		private static int Closing(FiscalDevice device, string[] args)
		{
			if (args.Length > 0)
				owner.TillData.BillHeader = args[0].Replace('|', '\n');
			FiscalPrinterClosingData z = device.EndOfDayClosing();
			Console.WriteLine("Closing {0} of {1}: {2} receipts, turnover {3}, collected {4}, not collected {5}, discounts {6}, refunds {7}, returns {8} ({9}), journal closings available {10}",
				z.ClosingNum, z.SerialNumber, z.FiscalBillsPrinted, z.TurnoverAmount, z.CollectedAmount, z.NonCollectedAmount, z.DiscountsAmount,
				z.RefundsAmount, z.ReturnTransactions, z.ReturnTransactionsAmount, z.JournalClosingsAvailable);
			return 0;
		}

		/// <summary>The totals and counters the host reads from the printer.</summary>
		private static int Totals(FiscalDevice device)
		{
			int closings, receipts, invoices;
			decimal grandTotal, amount, invoicesAmount, voids, grandVoids, grandRefunds;
			device.GetGrandTotal(out closings, out grandTotal);
			device.GetPeriodicalData(FiscalDevice.PeriodicDataItems.FiscalReceiptCreditNotes, out receipts, out amount);
			device.GetPeriodicalData(FiscalDevice.PeriodicDataItems.Invoices, out invoices, out invoicesAmount);
			device.GetFiscalTotalVoids(out voids);
			device.GetGrandTotalVoids(out grandVoids);
			device.GetGrandTotalRefunds(out grandRefunds);
			Console.WriteLine("Grand total {0}, closings {1}, next receipt {2}; day: turnover {3}, receipts and credit notes {4}, invoices {5} ({6}), returns {7}, voids {8}; grand total refunds {9}, voids {10}",
				grandTotal, closings, device.GetLastBillNumber(true), device.QueryFiscalTurnover(), receipts, invoices, invoicesAmount,
				device.QueryReturnTransactionsAmount(), voids, grandRefunds, grandVoids);
			return 0;
		}

		/// <summary>Reads the totals as the host does and saves the RT's status in a new rt_status row.</summary>
		private static int SaveRTInfo(FiscalDevice device, BLogic bl)
		{
			int closings;
			decimal grandTotal, grandRefunds, grandVoids, voids;
			device.GetGrandTotal(out closings, out grandTotal);
			device.GetGrandTotalRefunds(out grandRefunds);
			device.GetGrandTotalVoids(out grandVoids);
			device.GetFiscalTotalVoids(out voids);
			device.SaveRTInfo(bl.DB, grandTotal, closings, grandRefunds, device.QueryFiscalTurnover(), device.QueryReturnTransactionsAmount(), voids, grandVoids, DateTime.Today);
			DataRow row = bl.DB.ExecuteDataTable("SELECT * FROM rt_status ORDER BY rowid DESC LIMIT 1").Rows[0];
			Console.WriteLine("rt_status row: type {0}, serial {1}, status {2}/{3}, day open {4}, build {5}, firmware {6}, closings {7}, grand total {8}, day total {9}, ip {10}",
				row["rttype"], row["serial_number"], row["main_status"], row["sub_status"], row["daily_open"], row["rt_build_number"], row["Firmware"],
				row["number_fiscal_daily_closure"], row["grand_total_amount"], row["daily_total_amount"], row["ip_address"]);
			return 0;
		}

		/// <summary>
		/// A POS function of the plug-in, as the host calls it: opens its form (the RemoteFrm* one
		/// for a remote-... verb) and shows what it left in the transaction.
		/// </summary>
		private static int PluginForm(PluginEpsonFP90III plugin, BLogic bl, string verb)
		{
			bool remote = verb.StartsWith("remote-");
			if (verb.EndsWith("lottery"))
				plugin.LotteryCode(remote);
			else if (verb.EndsWith("ereceipt"))
				plugin.EReceipt(remote);
			else if (verb == "original-document")
				plugin.OriginalDocument();
			else
				plugin.LotteryStatus();
			foreach (string field in new[] { "RT_LOTTERY_CODE", "RT_ERECEIPT", "RT_VOID_CODE" })
				if (bl.CurrentTransaction.GetCustomField(field) != null)
					Console.WriteLine("{0}: '{1}'", field, bl.CurrentTransaction.GetCustomField(field));
			return 0;
		}

		/// <summary>
		/// A return of articles (negative quantities and total): the host's transaction has the
		/// negative total, the plug-in's return flag (FlagArticleNegative) is on while it prints, and
		/// the host hands the original document (RT_VOID_CODE, see original-document) as the void code.
		/// </summary>
		public static int Return(FiscalDevice device, BLogic bl, string[] args)
		{
			string data = File.ReadAllText(args[0]);
			XmlDocument transaction = new XmlDocument();
			transaction.LoadXml(data);
			foreach (XmlNode amount in transaction.SelectNodes("/transaction/fiscal-bill/payment/amount"))
				bl.CurrentTransaction.Total += decimal.Parse(amount.InnerText, CultureInfo.InvariantCulture);
			FiscalDevice.FlagArticleNegative = true;
			try
			{
				FiscalDocumentId id = device.PrintFiscal(data, Convert.ToString(bl.CurrentTransaction.GetCustomField("RT_VOID_CODE")));
				Console.WriteLine("Return printed: number {0}, closing {1}", id.FiscalBillNumber, id.FiscalClosingNumber);
			}
			finally
			{
				// the return is over: the host starts a new transaction
				FiscalDevice.FlagArticleNegative = false;
				bl.CurrentTransaction = new Transaction();
			}
			return 0;
		}

		/// <summary>
		/// Voids (or refunds) receipt NUMBER of closing CLOSING, printed today by the printer SERIAL (default
		/// this one), with the transaction in FILE, as the host does: asks the device whether it handles the
		/// delete MODE (default DeleteTransaction), checks the receipt with checkVoidable, then prints FILE
		/// with the void code closing#number#mode#date. When trans_rt_fiscal_docs records the receipt
		/// ("closing-number") the host also hands it on as RT_DOCUMENT_NUMBER_PLUS.
		/// </summary>
		public static int Void(FiscalDevice device, BLogic bl, string[] args)
		{
			int closing = int.Parse(args[1]), number = int.Parse(args[2]);
			TransactionResumeData.DeleteTypes mode = args.Length > 3 ? (TransactionResumeData.DeleteTypes)Enum.Parse(typeof(TransactionResumeData.DeleteTypes), args[3], true)
				: TransactionResumeData.DeleteTypes.DeleteTransaction;
			string serial = args.Length > 4 ? args[4] : device.SerialNumber, message;
			DeleteOperationsFiscalManagement delete = new DeleteOperationsFiscalManagement(mode, "");
			if (!device.ManagesDeleteMode(delete))
			{
				Console.WriteLine("{0}: {1}", mode, delete.ErrorMessageNotManaged);
				return 0;
			}
			// kind of check: 1 refund, 2 void
			bool refund = mode == TransactionResumeData.DeleteTypes.ReplaceByReturn || mode == TransactionResumeData.DeleteTypes.RestoreTransaction || mode == TransactionResumeData.DeleteTypes.Refund;
			if (!device.checkVoidable(closing, number, DateTime.Today, refund ? 1 : 2, serial, out message))
			{
				Console.WriteLine("Receipt {0} of closing {1} not voidable: {2}", number, closing, message);
				return 0;
			}
			string document = string.Format("{0}-{1:0000}", closing, number);
			foreach (DataRow row in bl.DB.ExecuteDataTable("SELECT rt_document_number FROM trans_rt_fiscal_docs").Rows)
				if (row[0].ToString() == document)
					bl.CurrentTransaction.SetCustomField("RT_DOCUMENT_NUMBER_PLUS", document);
			FiscalTelematicRecorder.deleteSerialNumber = serial;
			FiscalTelematicRecorder.CurrentDeleteType = mode;
			try
			{
				FiscalDocumentId id = device.PrintFiscal(File.ReadAllText(args[0]), string.Format("{0}#{1}#{2}#{3:yyyyMMddHHmmss}", closing, number, (int)mode, DateTime.Now));
				Console.WriteLine("{0} printed: number {1}, closing {2}", mode, id.FiscalBillNumber, id.FiscalClosingNumber);
			}
			finally
			{
				// the delete is over: the host starts a new transaction
				FiscalTelematicRecorder.deleteSerialNumber = string.Empty;
				FiscalTelematicRecorder.CurrentDeleteType = null;
				bl.CurrentTransaction = new Transaction();
			}
			return 0;
		}

		/// <summary>Prints the slip text in FILE (TOTAL, TYPE Invoice or FiscalReceipt) on the slip printer registered at start-up (PrintInvoices=true).</summary>
		private static int Slip(string[] args)
		{
			if (owner.SlipPrinter == null)
			{
				Console.WriteLine("No slip printer (PrintInvoices=true)");
				return 1;
			}
			SlipPrinterPrinterData slip = new SlipPrinterPrinterData
			{
				Data = File.ReadAllText(args[0]).TrimEnd('\r', '\n'),
				Total = decimal.Parse(args[1], CultureInfo.InvariantCulture),
				Type = args.Length > 2 ? (SlipPrinterPrinterData.PrintType)Enum.Parse(typeof(SlipPrinterPrinterData.PrintType), args[2], true) : SlipPrinterPrinterData.PrintType.Invoice,
			};
			slip.TotalTaxableAmount = slip.Total;
			Console.WriteLine("Slip printed: {0}", owner.SlipPrinter.Print(slip));
			return 0;
		}

		/// <summary>A logo of the given size: a black ellipse on white.</summary>
		private static Bitmap Logo(int width, int height)
		{
			Bitmap logo = new Bitmap(width, height);
			using (Graphics g = Graphics.FromImage(logo))
			{
				g.Clear(Color.White);
				g.FillEllipse(Brushes.Black, 0, 0, width, height);
			}
			return logo;
		}
	}
}
