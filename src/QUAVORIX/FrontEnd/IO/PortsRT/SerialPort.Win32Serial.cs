/*
 * Declares the Win32 constants, structs and kernel32 imports that SerialPort calls on its port
 * handle. Open turns the parameter string and the Handshaking value into DCB fields before
 * SetCommState. IsReady, Read and BytesInRxQueue poll ClearCommError for CE_ error bits and
 * COMSTAT queue and hold flags. Close and ClearBuffers use the escape and purge values.
 */
using System;
using System.Runtime.InteropServices;

namespace QUAVORIX.FrontEnd.IO.PortsRT
{
	public partial class SerialPort
	{
		/// <summary>
		/// Open maps these as follows: None clears all flow bits, Hardware sets CTS and DSR output
		/// flow, HardwareCTSOnly sets CTS only, and XonXoff sets fInX and fOutX while clearing
		/// hardware flow.
		/// </summary>
		public enum Handshaking
		{
			None = 0,
			Hardware = 1,
			HardwareCTSOnly = 2,
			XonXoff = 3
		};
		private static class Win32Serial
		{
			#region Modem status values

			public const uint MS_CTS_ON = 0x0010;
			public const uint MS_DSR_ON = 0x0020;
			public const uint MS_RING_ON = 0x0040;
			public const uint MS_RLSD_ON = 0x0080;

			#endregion

			#region COMSTAT STAT for querying receive flags

			/// <summary>
			/// IsReady returns false when Flags has fCtsHold, fDsrHold or fXoffHold set; Read only
			/// calls ReadFile when cbInQue is nonzero.
			/// </summary>
			public struct COMSTAT
			{
				public const uint fCtsHold = 0x01;
				public const uint fDsrHold = 0x02;
				public const uint fRlsdHold = 0x04;
				public const uint fXoffHold = 0x08;
				public const uint fXoffSent = 0x10;
				public const uint fEof = 0x20;
				public const uint fTxim = 0x40;

				public uint Flags;
				public uint cbInQue;
				public uint cbOutQue;
			}

			#endregion

			#region Communications error codes

			/// <summary>
			/// PrintCommError names each set bit except CE_MODE, and also calls ClearCommBreak on
			/// CE_BREAK.
			/// </summary>
			public const uint CE_RXOVER = 0x0001;
			public const uint CE_OVERRUN = 0x0002;
			public const uint CE_RXPARITY = 0x0004;
			public const uint CE_FRAME = 0x0008;
			public const uint CE_BREAK = 0x0010;
			public const uint CE_TXFULL = 0x0100;
			public const uint CE_IOE = 0x0400;
			public const uint CE_MODE = 0x8000;

			#endregion

			#region Escape function values

			/// <summary>
			/// Close sends CLRDTR, then CLRRTS, before purging and closing the handle.
			/// </summary>
			public const uint SETXOFF = 1;
			public const uint SETXON = 2;
			public const uint SETRTS = 3;
			public const uint CLRRTS = 4;
			public const uint SETDTR = 5;
			public const uint CLRDTR = 6;

			#endregion

			#region Buffer Purge flags

			public const uint PURGE_TXCLEAR = 0x0004;	// clear the tx buffer
			public const uint PURGE_RXCLEAR = 0x0008;	// clear the rx buffer
			public const uint PURGE_ALL = 0x000F;		// abort and clear both buffers

			#endregion

			#region DCB flags and values

			/// <summary>
			/// Bits of DCB.PackedValues; Open always sets fBinary and fDtrControlEnable.
			/// </summary>
			public const int fBinary = 0x0001;
			public const int fParity = 0x0002;
			public const int fOutxCtsFlow = 0x0004;
			public const int fOutxDsrFlow = 0x0008;
			public const int fDtrControlEnable = 0x0010;
			public const int fOutX = 0x0100;
			public const int fInX = 0x0200;

			public const byte NOPARITY = 0;
			public const byte ODDPARITY = 1;
			public const byte EVENPARITY = 2;

			public const byte ONESTOPBIT = 0;
			public const byte TWOSTOPBITS = 2;

			#endregion

			#region DCB structure
			/// <summary>
			/// Fields follow the native DCB layout so it marshals by ref; Open sets DCBlength and
			/// reads the current state first, so fields it leaves alone keep the driver's values.
			/// </summary>
			public struct DCB
			{
				public int DCBlength;
				public int BaudRate;
				public int PackedValues;
				public Int16 wReserved;
				public Int16 XonLim;
				public Int16 XoffLim;
				public System.Byte ByteSize;
				public System.Byte Parity;
				public System.Byte StopBits;
				public System.Byte XonChar;
				public System.Byte XoffChar;
				public System.Byte ErrorChar;
				public System.Byte EofChar;
				public System.Byte EvtChar;
				public Int16 wReserved1;
			}
			#endregion DCB structure

			#region COMMTIMEOUTS Structure

			/// <summary>
			/// Struct for setting COM port timeouts
			/// </summary>
			public struct COMMTIMEOUTS
			{
				/// <summary>
				/// Open sets ReadIntervalTimeout to 0xFFFFFFFF and zero read totals, so ReadFile
				/// returns at once with queued data; writes get 5000 ms.
				/// </summary>
				public uint ReadIntervalTimeout;
				public uint ReadTotalTimeoutMultiplier;
				public uint ReadTotalTimeoutConstant;
				public uint WriteTotalTimeoutMultiplier;
				public uint WriteTotalTimeoutConstant;
			}
			#endregion // COMMTIMEOUTS Structure

			#region Pointers to API functions

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool GetCommState(IntPtr hFile,  ref DCB lpDCB);
			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool BuildCommDCB(string lpDef, ref DCB lpDCB);
			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool SetCommState(
					 IntPtr hFile,
					 ref DCB lpDCB);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool SetCommTimeouts(
						IntPtr hFile, 
						[In] ref COMMTIMEOUTS lpCommTimeouts);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool GetCommModemStatus(
						IntPtr hFile,
						out uint lpModemStat
						);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool ClearCommBreak(
						IntPtr hFile
						);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool ClearCommError(
						IntPtr hFile,
						out uint lpErrors,
						out COMSTAT cs
						);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool EscapeCommFunction(
						IntPtr hFile,
						uint dwFunc		// function to perform
						);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool PurgeComm(
						IntPtr hFile, 
						uint dwFlags		// action to perform
						);
			#endregion
		}
	}
}
