using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using QUAVORIX.FrontEnd.Devices;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using Xunit;

namespace FiscalPrinterEpsonFP90III.Tests
{
	/// <summary>
	/// SerialBaseDeviceConnection's frames (STX command ETX; ACK, then STX answer ETX) against a
	/// listener on loopback that answers from a list.
	/// </summary>
	public class ConnectionTests
	{
		/// <summary>Answers each frame received with the next of <paramref name="answers"/> (null: NAK) and keeps the frames.</summary>
		private static List<string> Exchange(Action<SerialBaseDeviceConnection> use, params string[] answers)
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var frames = new List<string>();
			var printer = new Thread(() =>
			{
				using (Socket peer = listener.AcceptSocket())
				{
					var frame = new StringBuilder();
					byte[] b = new byte[1];
					int next = 0;
					while (next < answers.Length && peer.Receive(b) == 1)
					{
						frame.Append((char)b[0]);
						if (b[0] != 0x03)
							continue;
						frames.Add(frame.ToString());
						frame.Clear();
						string answer = answers[next++];
						peer.Send(answer == null ? new byte[] { 0x15 } : Encoding.ASCII.GetBytes("\u0006\u0002" + answer + "\u0003"));
					}
				}
			});
			printer.Start();
			var connection = new SerialBaseDeviceConnection(new DevManager(), "test", "raw://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
			connection.Open();
			use(connection);
			connection.Close();
			printer.Join(5000);
			listener.Stop();
			return frames;
		}

		[Fact]
		public void AnErrAnswerIsDecodedAsThePrinterError()
		{
			string answer = null;
			bool ok = true;
			string messages = Support.Host.Messages(() => Exchange(c => ok = c.SendFrame("108001X", out answer, 2000, "article"), "ERROR13"));
			Assert.False(ok);
			Assert.Contains("Errore stampante #13\nValore errato", messages);
		}

		/// <summary>A wrong sequence stops the job, but on a close the caller checks the printer's status.</summary>
		[Fact]
		public void AWrongSequenceIsUnrecoverableButOnAnOpenOrClose()
		{
			bool closed = true;
			string answer;
			Support.Host.Messages(() => Exchange(c =>
			{
				Assert.Throws<UnrecoverableFiscalException>(() => c.SendFrame("108001X", out answer, 2000, "article"));
				closed = c.SendFrame("108701", out answer, 2000, "close");
			}, "ERROR11", "ERROR11"));
			Assert.False(closed);
		}

		[Fact]
		public void ARefusedFrameGivesNoAnswer()
		{
			string answer = "";
			Exchange(c => c.SendFrameNoCheck("1074", out answer, 2000, "status"), (string)null);
			Assert.Null(answer);
		}
	}
}
