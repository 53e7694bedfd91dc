// Stand-in for the host program's Win32 helpers (QUAVORIX.Win32Api): the text of a system error code.
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace QUAVORIX.Win32Api
{
	public static class Win32
	{
		public static string FormatMessage(int errorCode)
		{
			return new Win32Exception(errorCode).Message;
		}

		public static string FormatMessage()
		{
			return FormatMessage(Marshal.GetLastWin32Error());
		}
	}
}
