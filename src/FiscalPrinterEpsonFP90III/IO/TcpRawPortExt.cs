/*
 * Adapts the raw TCP port to IPort and tracks open state in its own flag. Read bytes are widened
 * to chars one-for-one, and strings are sent as ASCII bytes. Read and ReadEx both gather text up
 * to a terminator. Read omits the terminator and discards the text on timeout, while ReadEx keeps
 * both.
 */
using System;
using System.Net.Sockets;
using QUAVORIX.Debug;
using QUAVORIX.FrontEnd.IO.PortsRT;
using System.Timers;
using System.Text;

namespace FiscalPrinterEpsonFP90III.IO
{
	/// <summary>
	/// Extension of TcpRawPort implementing the IPort interface methods
	/// </summary>
	public class TcpRawPortExt : TcpRawPort, IPort
	{
		/// <summary>
		/// Changed only by OpenPort and ClosePort; direct calls to the base Open or Close leave it
		/// stale.
		/// </summary>
		private bool _opened = false;

		public TcpRawPortExt(string portName, int jobTimeout, string deviceName) : base(portName, jobTimeout, deviceName)
		{
		}
		
		#region Override/Implement IPort interface

		public void ClosePort()
		{
			Close();
			_opened = false;
		}

		public bool OpenPort()
		{
			_opened = Open();
			return _opened;
		}

		public bool IsOpen()
		{
			return _opened;
		}

		public bool Read(out char charRead)
		{
			byte character = 0;
			bool retVal = base.Read(out character);
			// Direct widening maps each byte to the code point of the same value, e.g. 0x41 to
			// 'A'.
			charRead = (char)character;
			return retVal;
		}

		public bool Read(out char charRead, int msTimeout)
		{
			byte character = 0;
			bool retVal = base.Read(out character, msTimeout);
			charRead = (char)character;
			return retVal;
		}

		public bool Read(out string stringRead, int timeout, params char[] terminators)
		{
			stringRead = "";
			char charRead;

			while (Read(out charRead, timeout))
			{
				for (int i = 0; i < terminators.Length; ++i)
				{
					if (charRead == terminators[i])
					{
						return true;
					}
				}
				stringRead += Convert.ToString(charRead);
				// After the first character each read waits only 99 ms, so a slow first reply is
				// tolerated while the end of the message is found quickly.
				timeout = 99; // brute force fast read
			}
			// A timeout before any terminator discards what was read, so callers see an empty
			// string on failure.
			stringRead = "";
			return false;
		}

		/// <summary>
		/// Discards bytes until one matches the set. If a read times out first, byteRead is reset
		/// to 0 and false is returned.
		/// </summary>
		public bool WaitFor(out byte byteRead, int timeout, params byte[] bytes)
		{
			while (base.Read(out byteRead, timeout))
			{
				for (int i = 0; i < bytes.Length; ++i)
				{
					if (byteRead == bytes[i])
					{
						return true;
					}
				}
			}
			byteRead = 0;
			return false;
		}

		public bool WaitFor(out char charRead, int timeout, params char[] chars)
		{
			while (Read(out charRead, timeout))
			{
				for (int i = 0; i < chars.Length; ++i)
				{
					if (charRead == chars[i])
					{
						return true;
					}
				}
			}
			charRead = '\0';
			return false;
		}

		public bool SendData(string data)
		{
			// Encoding.ASCII turns any non-ASCII character into '?'.
			return base.Send(Encoding.ASCII.GetBytes(data));
		}

		public bool SendData(char data)
		{
			// Convert.ToByte throws OverflowException for characters above U+00FF.
			return base.Send(new byte[] { Convert.ToByte(data) });
		}

		public bool SendData(byte[] data)
		{
			return base.Send(data);
		}

		public bool SupportReadAllMethod()
		{
			return true;
		}

        /// <summary>
        /// The terminator is appended, partial text survives a timeout, and the timeout is not
        /// shortened after the first character. Example: 'O','K','\n' with terminator '\n' yields
        /// "OK\n" and true.
        /// </summary>
        public bool ReadEx(out string stringRead, int timeout, params char[] terminators)
		{
			char charRead;

			StringBuilder sb = new StringBuilder();
			while (Read(out charRead, timeout))
			{
				sb.Append(charRead);
				
				for (int i = 0; i < terminators.Length; ++i)
				{
					if (charRead == terminators[i])
					{
						stringRead = sb.ToString();
						return true;
					}
				}
			}
			stringRead = sb.ToString();
			return false;
		}
		#endregion

	}
}
