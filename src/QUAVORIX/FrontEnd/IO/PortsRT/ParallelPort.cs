using System;
using System.Runtime.InteropServices;

using QUAVORIX.Debug;
using QUAVORIX.Translation;
using QUAVORIX.Win32Api;

namespace QUAVORIX.FrontEnd.IO.PortsRT
{
	/// <summary>
	/// Parallel communications port
	/// </summary>
	public class ParallelPort : PortBase
	{

		/// <summary>
		/// C'tor
		/// </summary>
		/// <param name="parameters">Parallel port name, so far only LPT1</param>
		/// <param name="deviceName">Device name (e.g. for error logging)</param>
		public ParallelPort(string parameters, string deviceName)
			: base(parameters, deviceName)
		{
			// The port is opened in the constructor, so creation throws CommPortException when the
			// port cannot be opened.
			Open();
		}
		/// <summary>
		/// Opens parallel port
		/// </summary>
		public override void Open()
		{
			// Reopening closes the existing handle first, so a handle is never leaked.
			if (this.handle != INVALID_HANDLE_VALUE)
			{
				Close();
			}
			// Opened for writing only with no sharing; a second opener gets access denied.
			this.handle = PortBase.Win32Files.CreateFile(
												this.PortName,
												PortBase.Win32Files.GENERIC_WRITE,
												0,
												IntPtr.Zero,
												PortBase.Win32Files.OPEN_EXISTING,
												0,
												IntPtr.Zero);
			if (this.handle == PortBase.INVALID_HANDLE_VALUE)
			{
				string err;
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
					default:
						// The first part already has the system message filled in; the second
						// keeps {0} and {1} for the Format call below.
						err = "Error {0}\n".T(Win32.FormatMessage(rc)) + "while opening port {0} for device '{1}'".T();
						break;
				}
				throw new CommPortException(rc, String.Format(err, this.PortName, this.DeviceName));
			}

		}
		/// <summary>
		/// Closes the port
		/// </summary>
		public override void Close()
		{
			if (this.handle != INVALID_HANDLE_VALUE)
			{
				PortBase.Win32Files.CloseHandle(this.handle);
				this.handle = INVALID_HANDLE_VALUE;
			}
		}

		/// <summary>
		/// Parallel ports are always ready to send
		/// </summary>
		/// <returns></returns>
		public override bool IsReady()
		{
			return true;
		}
	}
}
