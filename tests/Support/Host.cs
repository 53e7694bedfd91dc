using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.Devices;
using QUAVORIX.FrontEnd.LocalDatabase;
using QUAVORIX.Utilities;

namespace FiscalPrinterEpsonFP90III.Tests.Support
{
	/// <summary>
	/// The host's part as the example does it: a device's settings pointing at the printer
	/// stand-in, the host's database in a new file with the example's rows, and the device class
	/// the example's CreateDevice picks.
	/// </summary>
	public sealed class Host : IDisposable
	{
		private readonly string directory = Path.Combine(Path.GetTempPath(), "fp90iii-" + Guid.NewGuid().ToString("N"));
		private FiscalDevice device;

		public DevManager Owner { get; } = new DevManager();
		public IniValue Settings { get; }
		public LocalDB DB { get; }
		public BLogic BL { get; }

		public Host(PrinterStandIn printer, params string[] settings)
		{
			Directory.CreateDirectory(directory);
			Settings = new IniValue(new[] { printer.Setting }.Concat(settings.Select(s => s.Split(new[] { '=' }, 2))
				.Select(p => new KeyValuePair<string, string>(p[0], p[1]))));
			DB = Example.Program.OpenDatabase(Path.Combine(directory, "host.db"));
			BL = new BLogic(DB) { CurrentTransaction = new Transaction() };
		}

		/// <summary>The device class the example creates for these settings (null when none accepts); disposed with the host.</summary>
		public FiscalDevice CreateDevice()
		{
			return device = Example.Program.CreateDevice(Owner, Settings);
		}

		/// <summary>The device the example creates, initialised as the example does.</summary>
		public FiscalDevice StartDevice()
		{
			FiscalDevice device = CreateDevice();
			device.InitPrinter(BL);
			return device;
		}

		/// <summary>A sample file of example/, copied beside the tests.</summary>
		public static string Sample(string name)
		{
			return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name));
		}

		/// <summary>What a job shows the operator: the host's messages go to standard output.</summary>
		public static string Messages(Action job)
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				job();
			}
			finally
			{
				Console.SetOut(console);
			}
			return output.ToString();
		}

		/// <summary>
		/// Runs the job on a thread of its own: false when it has not ended within
		/// <paramref name="seconds"/> (a job that hangs); the job's exception is thrown again.
		/// </summary>
		public static bool EndsWithin(int seconds, Action job)
		{
			Exception failure = null;
			Thread thread = new Thread(() =>
			{
				try
				{
					job();
				}
				catch (Exception ex)
				{
					failure = ex;
				}
			}) { IsBackground = true };
			thread.Start();
			if (!thread.Join(seconds * 1000))
				return false;
			if (failure != null)
				throw failure;
			return true;
		}

		public void Dispose()
		{
			if (device != null)
				device.Dispose();
			try
			{
				Directory.Delete(directory, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
