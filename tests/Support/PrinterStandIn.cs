using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FiscalPrinterEpsonFP90III.Tests.Support
{
	/// <summary>
	/// The printer stand-in (stubs/EpsonPrinter) run as its own process on a free loopback port,
	/// raw TCP frames or FPMate HTTP; its journal lines are collected.
	/// </summary>
	public sealed class PrinterStandIn : IDisposable
	{
		private readonly Process process;
		private readonly List<string> journal = new List<string>();
		private readonly ManualResetEvent ready = new ManualResetEvent(false);
		private DateTime lastLine = DateTime.UtcNow;

		public int Port { get; }
		public bool Http { get; }

		public PrinterStandIn(string options = "", bool http = false)
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Http = http;
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EpsonPrinter.exe");
			process = new Process
			{
				StartInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} {2} {3}", exe, http ? "--http" : "--raw", Port, options))
				{
					UseShellExecute = false,
					RedirectStandardOutput = true,
				},
			};
			process.Start();
			// a thread of its own: the pool's asynchronous reads can lag behind for longer than Journal waits
			new Thread(() =>
			{
				for (string line; (line = process.StandardOutput.ReadLine()) != null; )
				{
					lock (journal)
					{
						journal.Add(line);
						lastLine = DateTime.UtcNow;
					}
					if (line.StartsWith("# printer ready"))
						ready.Set();
				}
			}) { IsBackground = true }.Start();
			if (!ready.WaitOne(20000))
				throw new InvalidOperationException("printer stand-in did not start");
		}

		/// <summary>The device setting that points the plug-in at this stand-in.</summary>
		public KeyValuePair<string, string> Setting
		{
			get
			{
				return Http ? new KeyValuePair<string, string>("ADDRESS", "127.0.0.1:" + Port)
					: new KeyValuePair<string, string>("PORT", "raw://127.0.0.1:" + Port);
			}
		}

		/// <summary>
		/// The journal, once it has caught up: the stand-in writes each line before it answers, but
		/// its output is read apart, so this waits until no line has come for a moment.
		/// </summary>
		public string[] Journal
		{
			get
			{
				for (int i = 0; i < 40; i++)
				{
					lock (journal)
						if (DateTime.UtcNow - lastLine > TimeSpan.FromMilliseconds(150))
							break;
					Thread.Sleep(25);
				}
				lock (journal)
					return journal.ToArray();
			}
		}

		/// <summary>The commands received, as the journal writes them ("1085 01", ...).</summary>
		public string[] Commands
		{
			get { return Journal.Where(l => l.StartsWith("> ")).Select(l => l.Substring(2)).ToArray(); }
		}

		/// <summary>The command codes received, in order ("1085", "1080", ...).</summary>
		public string[] Codes
		{
			get { return Commands.Select(c => c.Length > 4 ? c.Substring(0, 4) : c).ToArray(); }
		}

		public void Dispose()
		{
			if (!process.HasExited)
				process.Kill();
			process.WaitForExit();
		}
	}
}
