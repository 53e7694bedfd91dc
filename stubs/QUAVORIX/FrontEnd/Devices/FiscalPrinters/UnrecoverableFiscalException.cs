// Stand-in for the host program's fatal printer error (QUAVORIX.FrontEnd.Devices.FiscalPrinters): UnrecoverableFiscalException.
using System;

namespace QUAVORIX.FrontEnd.Devices.FiscalPrinters
{
	/// <summary>The fiscal printer cannot go on.</summary>
	public class UnrecoverableFiscalException : Exception
	{
		public UnrecoverableFiscalException()
			: base("Unrecoverable fiscal printer error")
		{
		}
	}
}
