using System;

namespace QUAVORIX.FrontEnd.IO.PortsRT
{
	/// <summary>
	/// Exception raised for port setup and open failures; it carries the Win32 error code next to
	/// the translated message shown to the user.
	/// </summary>
	public class CommPortException : ApplicationException
	{
		private readonly int win32Error;

		/// <summary>
		/// Win32 error code
		/// </summary>
		public int Win32Error { get { return this.win32Error; } }

		/// <summary>
		/// Constructor. Calls base constructor with error description for the UI, and stores the Win32 error code.
		/// </summary>
		/// <param name="errorCode"></param>
		/// <param name="description"></param>
		public CommPortException(int errorCode, string description)
			: base(description)
		{
			// Zero is stored when the failure comes from argument checks, not from a Win32 call.
			this.win32Error = errorCode;
		}
	}
}
