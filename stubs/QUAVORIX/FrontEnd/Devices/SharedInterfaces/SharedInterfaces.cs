// Stand-in for the host program's shared device types (QUAVORIX.FrontEnd.Devices.SharedInterfaces): scanner results, IDisplay, slip documents.
namespace QUAVORIX.FrontEnd.Devices.SharedInterfaces
{
	/// <summary>A scanned barcode.</summary>
	public class BarcodeInfo
	{
		public BarcodeInfo(string barcode)
		{
			Barcode = barcode;
		}

		public string Barcode { get; private set; }
	}

	/// <summary>A read card.</summary>
	public class CardInfo
	{
	}

	/// <summary>Customer display.</summary>
	public interface IDisplay
	{
	}

	/// <summary>A document for a slip printer.</summary>
	public class SlipPrinterPrinterData
	{
		public enum PrintType
		{
			FiscalReceipt,
			Invoice
		}

		public PrintType Type { get; set; }

		/// <summary>Layout text of the document.</summary>
		public string Data { get; set; }

		public decimal Total { get; set; }

		public decimal TotalTaxableAmount { get; set; }
	}
}
