// Stand-in for the host program's device interfaces (QUAVORIX.FrontEnd.Devices.Interfaces): IDrawer and ISlipPrinter.
using QUAVORIX.FrontEnd.Devices.SharedInterfaces;

namespace QUAVORIX.FrontEnd.Devices.Interfaces
{
	/// <summary>Cash drawer(s) driven by a device.</summary>
	public interface IDrawer
	{
		bool IsOpen();

		void Open(int drawerNum);

		void Close();
	}

	/// <summary>Printer of slip documents (invoices).</summary>
	public interface ISlipPrinter
	{
		bool Print(SlipPrinterPrinterData docData);
	}
}
