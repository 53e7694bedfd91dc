using System;
using System.Linq;
using System.Net.Sockets;
using System.IO;

using QUAVORIX.Debug;
using QUAVORIX.Translation;


namespace QUAVORIX.FrontEnd.IO.PortsRT
{
	public class TcpRawPort
	{
		private TcpClient socket;
		private NetworkStream stream;
		private readonly string ipAddress;
		private readonly int tcpPort;
		public readonly int JobTimeout;
		public readonly string DeviceName;
		/// <summary>
		/// Reports open only once a connect has finished and no Close has come since.
		/// </summary>
		public bool PortIsOpen { get { return !this.portClosed && !this.openInProgress; } }
		private volatile bool portClosed = true;
		private volatile bool openInProgress;
		/// <summary>
		/// Moved on by each Close: a connect keeps its socket only while no Close, nor another
		/// Open, has come since the Open that started it.
		/// </summary>
		private int openCount;
		private readonly object openLock = new object();

		public TcpRawPort(string portName, int jobTimeout, string deviceName)
		{
			if (!portName.ToLower().StartsWith("raw://"))
			{
				throw new ArgumentException("Port name {0} does not start with raw://".T(portName));
			}
			string[] p = portName.Substring(6).Split(':');
			this.ipAddress = p[0];
			this.tcpPort = 9100;
			if (p.Length > 1)
			{
				this.tcpPort = int.Parse(p[1]);
			}
			this.JobTimeout = jobTimeout;
			this.DeviceName = deviceName;
		}

		/// <summary>
		/// The finalizer closes the socket when the object is collected without Close.
		/// </summary>
		~TcpRawPort()
		{
			this.Close();
		}
		/// <summary>
		/// Opens port - attempts for timeout (default 5 sec) to open it. Closes previous open port, if any
		/// </summary>
		/// <returns>true if port was actually opened programmatically, false when not opened in time or other error</returns>
		public bool Open()
		{
			this.Close();
			int open = this.openCount;
			this.openInProgress = true;
			this.portClosed = false;
			// this job could take a while. Use a thread so that operator can abort the console, in case it is just hanging.
			Exception openException = null;
			// The connect runs on a pool thread so the wait below can give up after JobTimeout
			// while the connect keeps going.
			System.Threading.ThreadPool.QueueUserWorkItem(status => 
			{
				TcpClient newSocket = null;
				try
				{
					newSocket = new TcpClient();
					newSocket.Connect(this.ipAddress, this.tcpPort);
					// A Close or another Open during the connect moves openCount on, so the new
					// socket is dropped rather than kept.
					lock (this.openLock)
					{
						if (this.portClosed || open != this.openCount) // user closed the connection when connection just happened
						{
							newSocket.Close();
						}
						else
						{
							this.socket = newSocket;
							this.stream = this.socket.GetStream();
						}
						// On connect failure this stays true and the exception is passed back instead.
						if (open == this.openCount)
						{
							this.openInProgress = false;
						}
					}
				}
				catch (Exception ex)
				{
					if (newSocket != null)
					{
						newSocket.Close();
					}
					openException = ex;
				}
			});
			// Wait till timed out or is open. 
			DateTime start = DateTime.Now;
			// Polls every 10 ms until connected, failed or JobTimeout milliseconds have passed.
			while (this.openInProgress && openException == null && (DateTime.Now - start).TotalMilliseconds < this.JobTimeout)
			{
				System.Threading.Thread.Sleep(10);
			}

			if (openException != null)
			{
				throw openException;
			}
			// False on timeout; the background connect may still finish later and set the socket.
			return !this.openInProgress;
		}

		/// <summary>
		/// CLoses channels - returns when actually closed. No-op when not open.
		/// </summary>
		public void Close()
		{
			lock (this.openLock)
			{
				this.openCount++;
			}
			if (this.stream != null)
			{
				try
				{
					this.stream.Close();
				}
				catch { }
				this.stream = null;
			}
			if (this.socket != null)
			{
				try
				{
					this.socket.Close();
				}
				catch { }
				this.socket = null;
			}
			this.portClosed = true;
		}

		/// <summary>
		/// Helper function: send a color separated list of bytes. Use as: Send(ESC, 'R', 12)
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public bool SendBytes(params byte[] data)
		{
			return Send(data);
		}
		/// <summary>
		/// Sends bytes - transmit from beginning of array to end
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public bool Send(byte[] data)
		{
			if (data == null)
			{
				return true;
			}
			return this.Send(data, data.Length);
		}
		/// <summary>
		/// Sends bytes - transmit lenghts specified in data argument.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="len"></param>
		/// <returns></returns>
		public virtual bool Send(byte[] data, int len)
		{
			if (len <= 0)
			{
				return true;
			}
			// Throws if the port is not open, since the stream is then null.
			this.stream.Write(data, 0, len);
			this.stream.Flush();
			return true;
		}

		/// <summary>
		/// Read one byte from TcpRawPort
		/// </summary>
		/// <param name="byteRead"></param>
		/// <returns></returns>
		public bool Read(out byte byteRead)
		{
			return Read(out byteRead, 0);
		}
		/// <summary>
		/// Read one byte from TcpRawPort, with timeout in ms.
		/// </summary>
		/// <param name="byteRead"></param>
		/// <param name="msTimeout"></param>
		/// <returns></returns>
		public bool Read(out byte byteRead, Int32 msTimeout)
		{
			byteRead = 0;
			DateTime endTime = DateTime.Now;
			long limit = endTime.Ticks + (msTimeout * TimeSpan.TicksPerMillisecond);
			do
			{
				// A closed port reads as no data, so the read waits out the timeout and returns
				// false.
				if (this.stream != null && this.stream.DataAvailable)
				{
					int read = this.stream.ReadByte();
					if (read >= 0)
					{
						byteRead = (byte)read;
						return true;
					}
				}
				else if (msTimeout > 0)
				{
					System.Threading.Thread.Sleep(1);
				}
				endTime = DateTime.Now;
			}
			while ((endTime.Ticks - limit) < 0);
			if (msTimeout > 0)
			{
				Trace.Trc("Read timeout {0} on port raw://{1}:{2}, device {3}->", msTimeout, this.ipAddress, this.tcpPort, this.DeviceName);
			}
			return false;
		}
		/// <summary>
		/// Read all available bytes from TcpRawPort
		/// </summary>
		/// <returns></returns>
		public bool ReadAll(out byte[] byteRead, Int32 msTimeout)
		{
			byteRead = null;
			DateTime endTime = DateTime.Now;
			long limit = endTime.Ticks + (msTimeout * TimeSpan.TicksPerMillisecond);
			do
			{
				if (this.stream.DataAvailable)
				{
					// Returns after the first read of up to 1024 bytes; more pending data stays
					// for a later call.
					byte[] data = new byte[1024];
					using (MemoryStream memoryStream = new MemoryStream())
					{
						int i = this.stream.Read(data, 0, data.Length);
						if (i <= 0)
						{
							return false;
						}
						memoryStream.Write(data, 0, i);
						byteRead = memoryStream.ToArray();
						return true;
					}
				}
				if (msTimeout > 0)
				{
					System.Threading.Thread.Sleep(1);
				}
				endTime = DateTime.Now;
			}
			while ((endTime.Ticks - limit) < 0);
			if (msTimeout > 0)
			{
				Trace.Trc("Read timeout {0} on port raw://{1}:{2}, device {3}->", msTimeout, this.ipAddress, this.tcpPort, this.DeviceName);
			}

			return false;
		}

		/// <summary>
		/// Clears buffers, reading them out
		/// </summary>
		public void ClearBuffers()
		{
			byte c;
			string desc = null;
			int i = 0;
			// Reads with no wait, so it stops as soon as no data is buffered.
			while (Read(out c))
			{
				if (i == 0)
				{
					desc = string.Format("Purged recv bytes on port raw://{0}:{1}, device {2}->", this.ipAddress, this.tcpPort, this.DeviceName);
				}
				desc += string.Format(" {0:X2}", c);
				i++;
			}
			if (i > 0)
			{
				Trace.Trc(desc);
			}
		}

	}
}
