/*
 * Adapts the serial port class to IPort. The constructor closes the port straight after the base
 * constructor runs, so OpenPort must be called before use. Open state comes from the base Opened
 * flag, ReadAll is unsupported, and sends delegate to the base Send overloads.
 */
using System;
using System.Timers;
using QUAVORIX.Debug;
using QUAVORIX.FrontEnd.IO.PortsRT;

namespace FiscalPrinterEpsonFP90III.IO
{
	public class SerialPortExt : SerialPort, IPort
	{
		public SerialPortExt(string parameters, string deviceName, SerialPort.Handshaking handshaking) : base(parameters, deviceName, handshaking)
		{
			this.Close();
		}
		
		#region Override/Implement IPort interface

		public void ClosePort()
		{
			Close();
		}

		public bool OpenPort()
		{
			Open();
			return Opened;
		}

		public bool IsOpen()
		{
			return Opened;
		}

		public bool ReadAll(out byte[] byteRead, int msTimeout)
		{
			throw new Exception("method not supported on serial communication");
		}

		/// <summary>
		/// Collects characters until a terminator arrives, without storing the terminator. On
		/// timeout it returns false and keeps the partial text. Example: 'A','B','\r' with
		/// terminator '\r' gives true and "AB".
		/// </summary>
		public bool ReadEx(out string stringRead, int timeout, params char[] terminators)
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
				stringRead += charRead.ToString();
			}

			return false;
		}

		public bool SendData(string data)
		{
			return this.Send(data);
		}

		public bool SendData(char data)
		{
			return this.Send(data);
		}

		public bool SendData(byte[] data)
		{
			return this.Send(data);
		}

		public bool SupportReadAllMethod()
		{
			return false;
		}
		#endregion
	}
}
