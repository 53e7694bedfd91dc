using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

using QUAVORIX.Debug;
using QUAVORIX.Translation;
using QUAVORIX.Win32Api;

namespace QUAVORIX.FrontEnd.IO.PortsRT
{
	/// <summary>
	/// Serial communications port
	/// </summary>
	public partial class SerialPort : PortBase
	{
		/// <summary>
		/// Underlying handle
		/// </summary>
		internal IntPtr Handle
		{
			get
			{
				return this.handle;
			}
		}
		public Handshaking Handshake { get; private set; }

		/// <summary>
		/// C'tor
		/// </summary>
		/// <param name="parameters">Port specification, as e.g. "COM2:19200,N,8,1"</param>
		/// <param name="deviceName">Device name (for error logging)</param>
		/// <param name="handshaking"> Handshaking</param>
		public SerialPort(string parameters, string deviceName, Handshaking handshaking)
			: base(parameters, deviceName)
		{
			// Must be set before Open, which reads it to configure flow control.
			Handshake = handshaking;
			Open();
		}

		/// <summary>
		/// Opens port with values from the port parameters string and the handshaking mode.
		/// </summary>
		public override void Open()
		{
			if (this.handle != INVALID_HANDLE_VALUE)
			{
				Close();
			}

			string err;
			// Splitting on ':' and ',' must give exactly name, baud, parity, bits and stop, e.g.
			// "COM2:19200,N,8,1" gives five parts.
			string[] parts = this.PortParameters.Split(new char[] { ':', ',' });
			if (parts.Length != 5)
			{
				throw new ArgumentException("Invalid COM port parameters " + this.PortParameters);
			}

			int baud;
			// An unparsable baud leaves 0, which the switch below rejects.
			int.TryParse(parts[1], out baud);
			switch (baud)
			{
			case 1200:
			case 2400:
			case 4800:
			case 9600:
			case 19200:
			case 38400:
			case 57600:
			case 115200:
			case 128000:
			case 256000:
					break;
            default:
					throw new ArgumentException("Invalid baud rate " + this.PortParameters);
			}
			// Parity is case-insensitive: N, E or O.
			string par = parts[2].ToLower();
			if (par != "n" && par != "e" && par != "o" )
			{
				throw new ArgumentException("Invalid parity " + this.PortParameters);
			}
			int bits;
			if (!int.TryParse(parts[3], out bits) || bits!=7 && bits!=8)
			{
				throw new ArgumentException("Invalid bits " + this.PortParameters);
			}


			int stop;
			if (!int.TryParse(parts[4], out stop) || stop != 1 && stop != 2)
			{
				throw new ArgumentException("Invalid stop bits " + this.PortParameters);
			}

			string portName = this.PortName;
			// Port name > 4 chars, must prefix with \\\\.\\
			if (portName.Length > 4)
			{
				portName = "\\\\.\\" + portName;
			}

			this.handle = PortBase.Win32Files.CreateFile(
												portName,
												PortBase.Win32Files.GENERIC_READ | PortBase.Win32Files.GENERIC_WRITE,
												0,
												IntPtr.Zero,
												PortBase.Win32Files.OPEN_EXISTING,
												0,
												IntPtr.Zero);

			if (this.handle == PortBase.INVALID_HANDLE_VALUE)
			{
				int rc = Marshal.GetLastWin32Error();
				switch (rc)
				{
				case PortBase.Win32Files.ERROR_ACCESS_DENIED:
					err = "Port {0} of device '{1}' is used by another device or application".T();
					break;
				case PortBase.Win32Files.ERROR_FILE_NOT_FOUND:
					err = "Port {0} of device '{1}' not present in this computer!".T();
					break;
				case PortBase.Win32Files.ERROR_INVALID_NAME:
					err = "The port name '{0}' of device '{1}' is invalid!".T();
					break;
				case PortBase.Win32Files.ERROR_SEMAPHORE_TIMEOUT:
					err = "The Bluetooth port '{0}' of device '{1}' is not ready!".T();
					break;

				default:
					err = "Error {0}\n".T(Win32.FormatMessage(rc)) + "while opening port {0} for device '{1}'".T();
					break;
				}
				throw new CommPortException(rc, String.Format(err, this.PortName, this.DeviceName));
			}

			// A maximal interval timeout with zero read totals makes ReadFile return at once with
			// whatever is buffered; writes may block up to 5000 ms.
			Win32Serial.COMMTIMEOUTS timeouts = new Win32Serial.COMMTIMEOUTS();
			timeouts.ReadIntervalTimeout = 0xFFFFFFFF;
			timeouts.ReadTotalTimeoutMultiplier = 0;
			timeouts.ReadTotalTimeoutConstant = 0;
			timeouts.WriteTotalTimeoutMultiplier = 0;
			timeouts.WriteTotalTimeoutConstant = 5000;
			int rc2;
			if (!Win32Serial.SetCommTimeouts(this.handle, ref timeouts))
			{
				rc2 = Marshal.GetLastWin32Error();
				// Each failed setup step closes the handle before throwing, so a failed Open
				// leaves the port closed.
				this.Close();
				err = "Error " + Win32.FormatMessage(rc2) + "\nwhile opening port {0} for device '{1}'\nduring SetCommTimeouts";
				throw new CommPortException(rc2, String.Format(err, this.PortName, this.DeviceName));
			}

			Win32Serial.DCB dcb = new Win32Serial.DCB();
			// The length must be set before GetCommState, which fills the rest of the structure
			// from the current port state.
			dcb.DCBlength = Marshal.SizeOf(dcb);

			if (!Win32Serial.GetCommState(this.handle, ref dcb))
			{
				rc2 = Marshal.GetLastWin32Error();
				this.Close();
				err = "Error " + Win32.FormatMessage(rc2) + "\nwhile opening port {0} for device '{1}'\nduring GetCommState";
				throw new CommPortException(rc2, String.Format(err, this.PortName, this.DeviceName));
			}

			// Only the parsed fields and the flags below are changed; all other DCB settings keep
			// the values read from the port.
			dcb.BaudRate = baud;
			switch (par)
			{
			case "e":
					dcb.PackedValues |= Win32Serial.fParity;
					dcb.Parity = Win32Serial.EVENPARITY;
					break;
			case "o":
					dcb.PackedValues |= Win32Serial.fParity;
					dcb.Parity = Win32Serial.ODDPARITY;
					break;
			default:
					dcb.PackedValues &= ~Win32Serial.fParity;
					dcb.Parity = Win32Serial.NOPARITY;
					break;
			}
			dcb.ByteSize = (byte)bits;
			switch (stop)
			{
			case 2: dcb.StopBits = Win32Serial.TWOSTOPBITS; break;
			default: dcb.StopBits = Win32Serial.ONESTOPBIT; break;
			}

			// Binary mode
			dcb.PackedValues |= Win32Serial.fBinary;
			// enable DTR
			dcb.PackedValues |= Win32Serial.fDtrControlEnable;

			// Each mode clears the flags it does not use, because the DCB starts from the port's
			// previous state.
			switch (this.Handshake)
			{
			case Handshaking.None:
				dcb.PackedValues &= ~(Win32Serial.fInX | Win32Serial.fOutX);
				dcb.PackedValues &= ~(Win32Serial.fOutxDsrFlow | Win32Serial.fOutxCtsFlow);
				break;

			case Handshaking.Hardware:
				dcb.PackedValues &= ~(Win32Serial.fInX | Win32Serial.fOutX);
				dcb.PackedValues |= Win32Serial.fOutxDsrFlow | Win32Serial.fOutxCtsFlow;
				break;

			case Handshaking.HardwareCTSOnly:
				dcb.PackedValues &= ~(Win32Serial.fInX | Win32Serial.fOutX | Win32Serial.fOutxDsrFlow);
				dcb.PackedValues |= Win32Serial.fOutxCtsFlow;
				break;

			case Handshaking.XonXoff:
				dcb.PackedValues |= Win32Serial.fInX | Win32Serial.fOutX;
				dcb.PackedValues &= ~(Win32Serial.fOutxDsrFlow | Win32Serial.fOutxCtsFlow);
				break;
			}
			if (!Win32Serial.SetCommState(this.handle, ref dcb))
			{
				rc2 = Marshal.GetLastWin32Error();
				this.Close();
				err = "Error " + Win32.FormatMessage(rc2) + "\nwhile opening port {0} for device '{1}'\nduring SetCommState";
				throw new CommPortException(rc2, String.Format(err, this.PortName, this.DeviceName));
			}
		}

		/// <summary>
		/// Closes port
		/// </summary>
		public override void Close()
		{
			if (this.handle != INVALID_HANDLE_VALUE)
			{
				// DTR and RTS are dropped and both queues are purged before the handle is closed.
				Win32Serial.EscapeCommFunction(this.handle, Win32Serial.CLRDTR);
				Win32Serial.EscapeCommFunction(this.handle, Win32Serial.CLRRTS);
				Win32Serial.PurgeComm(this.handle, Win32Serial.PURGE_ALL);
				PortBase.Win32Files.CloseHandle(this.handle);
				this.handle = INVALID_HANDLE_VALUE;
			}
		}
		/// <summary>
		/// Prints out RS232 communications error
		/// </summary>
		/// <param name="error"></param>
		private void PrintCommError(uint error)
		{
			StringBuilder msg = new StringBuilder();
			// The raw error mask is logged in hex ahead of the decoded flag names.
			msg.AppendFormat("<ComErr {0:X5} on port {1}, device {2}-> - ", error, this.PortName, this.DeviceName);

			if ((error & Win32Serial.CE_BREAK) != 0)
			{
				msg.Append(" CE_BREAK");
				// A break condition is cleared on the port as well as logged.
				Win32Serial.ClearCommBreak(this.handle);
			}
			if ((error & Win32Serial.CE_FRAME) != 0)
			{
				msg.Append(" CE_FRAME");
			}
			if ((error & Win32Serial.CE_IOE) != 0)
			{
				msg.Append(" CE_IOERROR");
			}

			if ((error & Win32Serial.CE_OVERRUN) != 0)
			{
				msg.Append(" CE_OVERRUN");
			}
			if ((error & Win32Serial.CE_RXOVER) != 0)
			{
				msg.Append(" CE_RXOVER");
			}
			if ((error & Win32Serial.CE_RXPARITY) != 0)
			{
				msg.Append(" CE_RXPARITY");
			}
			if ((error & Win32Serial.CE_TXFULL) != 0)
			{
				msg.Append(" CE_TXFULL");
			}

			Trace.Trc(msg.ToString());
		}
		/// <summary>
		/// Returns true when port is ready. If not ready, prints status codes.
		/// </summary>
		public override bool IsReady()
		{
			CheckHandle();
			uint error;
			Win32Serial.COMSTAT stat;
			// ClearCommError also resets the port's error state, so each error is reported only
			// once.
			if (Win32Serial.ClearCommError(this.handle, out error, out stat))
			{
				if (error != 0)
				{
					PrintCommError(error);
				}
				// Not ready while transmission is held by CTS, DSR or a received XOFF.
				if ((stat.Flags & (Win32Serial.COMSTAT.fCtsHold | Win32Serial.COMSTAT.fDsrHold | Win32Serial.COMSTAT.fXoffHold)) != 0)
				{
					Trace.TrcFull("Port {0} not ready: status={1:X2}", this.PortName, stat.Flags);
					return false;
				}
				return true;
			}

			int rc2 = Marshal.GetLastWin32Error();
			string desc = Win32.FormatMessage(rc2);
			Trace.Trc("Error in SerialPort.IsReady, {0} {1}", rc2, desc);
			return false;
		}

		/// <summary>
		/// State of CTS (clear to send) line (true or false)
		/// </summary>
		public bool CTS
		{
			get
			{
				// Called for its side effect of clearing and logging pending errors; the result is
				// ignored.
				this.IsReady();
				uint modemStatus;
				Win32Serial.GetCommModemStatus(this.handle, out modemStatus);

				return (modemStatus & Win32Serial.MS_CTS_ON) != 0;
			}
		}
		/// <summary>
		/// State of DSR (data set ready) line (true or false)
		/// </summary>
		public bool DSR
		{
			get
			{
				this.IsReady();
				uint modemStatus;
				Win32Serial.GetCommModemStatus(this.handle, out modemStatus);

				return (modemStatus & Win32Serial.MS_DSR_ON) != 0;
			}
		}

		/// <summary>
		/// Clears buffers.
		/// </summary>
		public void ClearBuffers()
		{
			byte c;
			string desc = null;
			int i=0;
			// Drains the receive side byte by byte with no wait, logging the purged bytes in hex;
			// only the transmit queue is purged by the driver.
			while (Read(out c))
			{
				if (i == 0)
				{
					desc = string.Format("Purged recv bytes on port {0}, device {1}->", this.PortName, this.DeviceName);
				}
				desc += string.Format(" {0:X2}", c);
				i++;
			}
			if (i > 0)
			{
				Trace.Trc(desc);
			}
			Win32Serial.PurgeComm(this.handle, Win32Serial.PURGE_TXCLEAR);
		}

		/// <summary>
		/// Number of bytes in input queue (that could be read)
		/// </summary>
		/// <returns></returns>
		public uint BytesInRxQueue()
		{
			CheckHandle();
			Win32Serial.COMSTAT stat = new Win32Serial.COMSTAT();
			stat.cbInQue = 0;
			uint error;
			Win32Serial.ClearCommError(this.handle, out error, out stat);
			if (error != 0)
			{
				PrintCommError(error);
				// Returns 0 when errors were pending, even if bytes are queued.
				return 0;
			}
			return stat.cbInQue;
		}
		/// <summary>
		/// Reads a char from the SerialPort
		/// </summary>
		/// <param name="charRead"></param>
		/// <returns></returns>
		public bool Read(out char charRead)
		{
			return Read(out charRead, 0);
		}
		/// <summary>
		/// Reads a char from the SerialPort, with time-out
		/// </summary>
		/// <param name="charRead"></param>
		/// <param name="msTimeout"></param>
		/// <returns></returns>
		public bool Read(out char charRead, Int32 msTimeout)
		{
			byte[] b = new byte[1];
			if (Read(out b[0], msTimeout))
			{
				// A single byte is decoded alone, so only single-byte encodings give correct
				// characters here.
				char[] c = TextEncoder.GetChars(b, 0, 1);
				charRead = c[0];
				return true;
			}
			charRead = '\0';
			return false;
		}
		/// <summary>
		/// Read one byte from SerialPort
		/// </summary>
		/// <param name="byteRead"></param>
		/// <returns></returns>
		public bool Read(out byte byteRead)
		{
			return Read(out byteRead, 0);
		}
		/// <summary>
		/// Read one byte from SerialPort, with timeout in ms.
		/// </summary>
		/// <param name="byteRead"></param>
		/// <param name="msTimeout"></param>
		/// <returns></returns>
		public bool Read(out byte byteRead, Int32 msTimeout)
		{
			CheckHandle();
			byteRead = 0;
			DateTime endTime = DateTime.Now;
			// With a timeout of 0 the loop runs once, giving a non-blocking read.
			long limit = endTime.Ticks + (msTimeout * TimeSpan.TicksPerMillisecond);
			do
			{
				uint error;
				Win32Serial.COMSTAT stat;

				Win32Serial.ClearCommError(this.handle, out error, out stat);
				// Any pending communication error ends the read at once with false.
				if (error != 0)
				{
					PrintCommError(error);
					return false;
				}
				if (stat.cbInQue != 0)
				{
					uint nBytesRead;
					if (PortBase.Win32Files.ReadFile(this.handle, out byteRead, 1, out nBytesRead, IntPtr.Zero))
					{
						if (nBytesRead == 1)
						{
							return true;
						}
					}
				}
				else if (msTimeout > 0)
				{
					// Sleeps only when waiting with a timeout, to avoid a busy spin.
					System.Threading.Thread.Sleep(1);
				}
				endTime = DateTime.Now;
			}
			while ((endTime.Ticks - limit) < 0);
			if (msTimeout > 0)
			{
				Trace.Trc("Read timeout {0} on port {1}, device {2}", msTimeout, this.PortName, this.DeviceName);
			}
			return false;
		}
		/// <summary>
		/// Read chars from SerialPort until terminator byte value is received (but not included in the string)
		/// </summary>
		/// <param name="stringRead"></param>
		/// <param name="timeout"></param>
		/// <param name="terminators"></param>
		/// <returns></returns>
		public bool Read(out string stringRead, Int32 timeout, params char[] terminators)
		{
			stringRead = "";
			char charRead;
			// The terminator is consumed and not added; a timeout before it discards everything
			// read so far.
			while (this.Read(out charRead, timeout))
			{
				for (int i = 0; i < terminators.Length; i++)
				{
					if (charRead == terminators[i])
					{
						return true;
					}
				}
				stringRead += charRead.ToString();
			}
			stringRead = "";
			return false;
		}

		/// <summary>
		/// Read one byte from the SerialPort; repeat until value is one fo the passed ones; read with timeout in ms
		/// </summary>
		/// <param name="byteRead"></param>
		/// <param name="timeout"></param>
		/// <param name="bytes"></param>
		/// <returns></returns>
		public bool WaitFor(out byte byteRead, Int32 timeout, params byte[] bytes)
		{
			// Bytes that do not match are consumed and logged; the timeout restarts for each byte
			// read.
			while (Read(out byteRead, timeout))
			{
				for (int i = 0; i < bytes.Length; i++)
				{
					if (byteRead == bytes[i])
					{
						return true;
					}
				}

				Trace.Trc("Byte 0x{0:X2} ignored for port {1}, device {2}", byteRead, this.PortName, this.DeviceName);
			}

			byteRead = 0;
			return false;
		}
		/// <summary>
		/// Read one char from the SerialPort; repeat until char is one of the passed ones; read with timeout in ms
		/// </summary>
		/// <param name="charRead"></param>
		/// <param name="timeout"></param>
		/// <param name="chars"></param>
		/// <returns></returns>
		public bool WaitFor(out char charRead, Int32 timeout, params char[] chars)
		{
			while (Read(out charRead, timeout))
			{
				for (int i = 0; i < chars.Length; i++)
				{
					if (charRead == chars[i])
					{
						return true;
					}
				}
				Trace.Trc("Char 0x{0:X2}'{1}' ignored for port {2}, device {3}", (int)charRead, charRead, this.PortName, this.DeviceName);
			}

			charRead = '\0';
			return false;
		}
	}
}
