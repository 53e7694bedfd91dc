using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Data.Sql;

using QUAVORIX.Debug;
using QUAVORIX.Translation;
using QUAVORIX.Win32Api;


namespace QUAVORIX.FrontEnd.IO.PortsRT
{
	/// <summary>
	/// Abstract base class for communication ports
	/// </summary>
	public abstract class PortBase : IDisposable
	{
		/// <summary>
		/// CreateFile reports failure with this value, so the same value also marks a closed port.
		/// </summary>
		protected static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
		protected IntPtr handle;

		#region Public constants

		public const byte NUL = 0x00;
		public const byte SOH = 0x01;    public const char cSOH = (char)0x01;
		public const byte STX = 0x02;    public const char cSTX = (char)0x02;
		public const byte ETX = 0x03;    public const char cETX = (char)0x03;
		public const byte EOT = 0x04;    public const char cEOT = (char)0x04;
		public const byte ENQ = 0x05;    public const char cENQ = (char)0x05;
		public const byte ACK = 0x06;    public const char cACK = (char)0x06;
		public const byte BEL = 0x07;    public const char cBEL = (char)0x07;
		public const byte BS = 0x08  ;   public const char cBS = (char)0x08;
		public const byte HT = 0x09;     public const char cHT = (char)0x09;
		public const byte LF = 0x0A;     public const char cLF = (char)0x0A;
		public const byte VT = 0x0B;     public const char cVT = (char)0x0B;
		public const byte FF = 0x0C;     public const char cFF = (char)0x0C;
		public const byte CR = 0x0D;     public const char cCR = (char)0x0D;
		public const byte SO = 0x0E;     public const char cSO = (char)0x0E;
		public const byte SI = 0x0F;     public const char cSI = (char)0x0F;
		public const byte DLE = 0x10;     public const char cDLE = (char)0x10;
		public const byte XON = 0x11;     public const char cXON = (char)0x11;
		public const byte DC2 = 0x12;     public const char cDC2 = (char)0x12;
		public const byte XOFF = 0x13;     public const char cXOFF = (char)0x13;
		public const byte DC4 = 0x14;     public const char cDC4 = (char)0x14;
		public const byte NAK = 0x15;     public const char cNAK = (char)0x15;
		public const byte SYN = 0x16;     public const char cSYN = (char)0x16;
		public const byte ETB = 0x17;     public const char cETB = (char)0x17;
		public const byte CAN = 0x18;     public const char cCAN = (char)0x18;
		public const byte EM  = 0x19;     public const char cEM  = (char)0x19;
		public const byte SUB = 0x1A;     public const char cSUB = (char)0x1A;
		public const byte ESC = 0x1B;     public const char cESC = (char)0x1B;
		/// <summary>
		/// From FS onward the char constants are derived from the byte constants, so both forms
		/// always hold the same code.
		/// </summary>
		public const byte FS = 0x1C;     public const char cFS = (char)FS;
		public const byte GS = 0x1D;     public const char cGS = (char)GS;
		public const byte RS = 0x1E;     public const char cRS = (char)RS;
		public const byte US = 0x1F;     public const char cUS = (char)US;

		#endregion

		/// <summary>
		/// Text encoder/decoder. By default, c437 (Windows codepage for IBM stuff)
		/// </summary>
		public System.Text.Encoding TextEncoder;
		public string DeviceName;

		/// <summary>
		/// Opens port
		/// </summary>
		public abstract void Open();
		/// <summary>
		/// Closes port
		/// </summary>
		public abstract void Close();

		/// <summary>For serial port: Parameters string name + ':' + baud + ',' + parity + ',' + bits + ',' + stop
		/// For raw, with IP: raw://ipaddress[:port]. If no port specified in IP address, 9100 is assumed.
		/// </summary>
		public string PortParameters { get; private set; }
		/// <summary>
		/// Port name
		/// </summary>
		public string PortName
		{
			get
			{
				// Only a colon after the first character counts as a separator; with no colon the
				// whole parameter string is the name. Example: "COM2:19200,N,8,1" gives "COM2".
				int sep = this.PortParameters.IndexOf(':');
				if (sep > 0)
				{
					return this.PortParameters.Substring(0, sep);
				}
				return this.PortParameters;
			}
		}

		/// <summary>
		/// C'tor
		/// </summary>
		/// <param name="parameters"></param>
		/// <param name="deviceName"></param>
		protected PortBase(string parameters, string deviceName)
		{
            // Set before validation so Opened is false and Close does nothing if the constructor
            // throws.
            handle = INVALID_HANDLE_VALUE;
			if (string.IsNullOrEmpty(parameters))
			{
				throw new CommPortException(0, "Port name not defined".T());
			}
			this.PortParameters = parameters;
			this.DeviceName = deviceName;
			// Code page 437 is the default; callers may replace TextEncoder before sending or
			// reading text.
			TextEncoder = System.Text.Encoding.GetEncoding(437);
		}

		/// <summary>
		/// Disposes
		/// </summary>
		public void Dispose()
		{
			// Dispose only closes the handle, so an object can be opened again after Dispose by
			// calling Open.
			this.Close();
		}

		/// <summary>
		/// Port opened?
		/// </summary>
		public bool Opened
		{
			get
            {
                return this.handle != INVALID_HANDLE_VALUE;
            }
		}

		/// <summary>
		/// Cecks if port is open
		/// </summary>
		protected void CheckHandle()
		{
			// This is an assertion, not an exception; calls on a closed port still go on to the
			// Win32 call with an invalid handle.
			Trace.Assert(this.Opened, "Port not opened");
		}

		protected class Win32Files
		{
			#region File mode constants, to pass as parameters to API functions

			public const uint OPEN_EXISTING = 3;
			public const uint GENERIC_READ = 0x80000000;
			public const uint GENERIC_WRITE = 0x40000000;

			#endregion

			#region Common error codes

			public const int ERROR_FILE_NOT_FOUND = 2;
			public const int ERROR_INVALID_NAME = 123;
			public const int ERROR_SEMAPHORE_TIMEOUT = 121;
			public const int ERROR_ACCESS_DENIED = 5;

			#endregion
	
			#region Pointers to API functions

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern IntPtr CreateFile(
					string lpFileName,
					uint dwDesiredAccess,
					uint dwShareMode,
					IntPtr lpSecurityAttributes,
					uint dwCreationDisposition,
					uint dwFlagsAndAttributes,
					IntPtr hTemplateFile);

			/// <summary>
			/// Reads straight into a single byte, so nNumberOfBytesToRead must never exceed 1.
			/// </summary>
			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool ReadFile(
					IntPtr hFile,
					out byte lpBuffer,
					uint nNumberOfBytesToRead,
					out uint nNumberOfBytesRead,
					IntPtr lpOverlapped);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool WriteFile(
					IntPtr hFile,			
					byte[] lpBuffer,
					int nNumberOfBytesToWrite,
					out uint lpNumberOfBytesWritten,
					IntPtr lpOverlapped);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool CloseHandle(
					IntPtr hObject);

			#endregion
		}

		/// <summary>
		/// returns true when port is ready (false if it has errors)
		/// </summary>
		public abstract bool IsReady();

		/// <summary>
		/// Waits for port Ready, up to timeout msTimout (in milliseconds)
		/// </summary>
		/// <param name="msTimeout">Time out in milliseconds</param>
		/// <returns>True: port OK. false: timed out or io error</returns>
		public bool IsReady(int msTimeout)
		{
			DateTime endTime = DateTime.Now;
			// Deadline in ticks. Example: 500 ms adds 500 * 10000 = 5,000,000 ticks to the start
			// time.
			long limit = endTime.Ticks + (msTimeout * TimeSpan.TicksPerMillisecond);
			bool ready;
			// Always polls at least once, so a timeout of zero or below still checks readiness
			// once. The loop spins without sleeping.
			do
			{
				ready = this.IsReady();
				endTime = DateTime.Now;
			}
			while (!ready && (endTime.Ticks - limit < 0));
			return ready;
		}

		/// <summary>
		/// Sends string; uses TextEncoder for encoding
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public bool Send(string data)
		{
			byte[] bytes = this.TextEncoder.GetBytes(data);
			return Send(bytes);
		}
		/// <summary>
		/// Send char; uses TextEncoder for encoding
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public bool Send(char data)
		{
			// A char outside the encoder's code page is sent as whatever replacement the encoding
			// produces.
			return Send(data.ToString());
		}
		/// <summary>
		/// Send raw byte
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public bool Send(byte data)
		{
			return Send(new byte[] { data });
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
				// A null array counts as a successful send of nothing.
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
            CheckHandle();
			// A zero or negative length is treated as nothing to send and succeeds without
			// touching the port.
			if (len <= 0)
			{
				return true;
			}
			uint numBytesWritten;
			if (!Win32Files.WriteFile(this.handle, data, len, out numBytesWritten, IntPtr.Zero))
			{
				Trace.Trc("Error during write on port {0}, device {1}: sent {2}  bytes of {3}", this.PortName, this.DeviceName, numBytesWritten, len);
				return false;
			}
			// Zero bytes written with a success result is treated as a failure, which also stops
			// the recursion below from running forever.
			if (numBytesWritten == 0)
			{
				Trace.Trc("Error during write on port {0}, device {1}. Zero bytes written", this.PortName, this.DeviceName);
				return false;
			}

			// Send remaining?
			if (len > (int)numBytesWritten)
			{
				Trace.Trc("Sent {0} bytes of {1}. Sending remaining bytes...", numBytesWritten, len);
				byte[] rest = new byte[len - (int)numBytesWritten];
				for (int i = 0; i < rest.Length; i++)
				{
					rest[i] = data[(int)numBytesWritten + i];
				}
				return Send(rest, rest.Length);
			}
			return true;
		}
	}
}
