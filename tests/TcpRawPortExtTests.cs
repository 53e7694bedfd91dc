using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FiscalPrinterEpsonFP90III.IO;
using Xunit;

namespace FiscalPrinterEpsonFP90III.Tests
{
	/// <summary>The raw TCP port the printer frames travel on, against a listener on loopback.</summary>
	public class TcpRawPortExtTests
	{
		/// <summary>Runs <paramref name="use"/> on a port connected to a listener on loopback, with the listener's end of the connection.</summary>
		private static void Connected(Action<TcpRawPortExt, Socket> use)
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				var port = new TcpRawPortExt("raw://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, 2000, "test");
				Assert.True(port.OpenPort());
				using (Socket peer = listener.AcceptSocket())
				{
					use(port, peer);
					port.ClosePort();
				}
			}
			finally
			{
				listener.Stop();
			}
		}

		[Theory]
		[InlineData("\u0003")]
		[InlineData("\u0015\u0003")]
		public void ReadDropsTheTerminator(string terminators)
		{
			Connected((port, peer) =>
			{
				peer.Send(Encoding.ASCII.GetBytes("1074OK\u0003"));
				string frame;
				Assert.True(port.Read(out frame, 2000, terminators.ToCharArray()));
				Assert.Equal("1074OK", frame);
			});
		}

		[Fact]
		public void ReadAllReturnsEveryByteReceived()
		{
			Connected((port, peer) =>
			{
				peer.Send(Encoding.ASCII.GetBytes("\u0006"));
				byte[] bytes;
				Assert.True(port.ReadAll(out bytes, 2000));
				Assert.Equal(new byte[] { 6 }, bytes);
			});
		}

		[Fact]
		public void ReadWithNothingSentTimesOut()
		{
			Connected((port, peer) =>
			{
				string frame;
				Assert.False(port.Read(out frame, 300, '\u0003'));
				Assert.Equal("", frame);
			});
		}
	}
}
