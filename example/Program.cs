using System;
using System.IO;
using FiscalPrinterEpsonFP90III;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.Devices;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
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
			+ "  jobs given one after another, separated by +, run in turn on the same device and transaction\n"
			+ "  receipt FILE [VOIDCODE]   print the transaction XML in FILE as a fiscal receipt";

		public static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}
			IniValue settings = IniValue.Load(args[0]);
			BLogic bl = new BLogic(OpenDatabase(args[1]));
			FiscalDevice device = CreateDevice(new DevManager(), settings);
			if (device == null)
			{
				Console.WriteLine("No device class accepts these settings");
				return 1;
			}
			Console.WriteLine("Device class: {0}", device.GetType().Name);
			device.InitPrinter(bl);
			Console.WriteLine("Serial number: {0}", device.SerialNumber);
			bl.CurrentTransaction = new Transaction();
			try
			{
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
				default:
					Console.Error.WriteLine(Usage);
					return 2;
			}
		}
	}
}
