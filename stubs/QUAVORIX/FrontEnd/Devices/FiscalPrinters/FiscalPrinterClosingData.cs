// Stand-in for the host program's end-of-day result (QUAVORIX.FrontEnd.Devices.FiscalPrinters): FiscalPrinterClosingData.
namespace QUAVORIX.FrontEnd.Devices.FiscalPrinters
{
	/// <summary>Totals and counters of a fiscal (Z) closing.</summary>
	public class FiscalPrinterClosingData
	{
		public string SerialNumber { get; set; }

		public int ClosingNum { get; set; }

		public int FiscalBillsPrinted { get; set; }

		public decimal TurnoverAmount { get; set; }

		public decimal CollectedAmount { get; set; }

		public decimal NonCollectedAmount { get; set; }

		public decimal DiscountsAmount { get; set; }

		public decimal RefundsAmount { get; set; }

		public int ReturnTransactions { get; set; }

		public decimal ReturnTransactionsAmount { get; set; }

		/// <summary>Closings still available in the electronic journal (a field: filled through out).</summary>
		public int JournalClosingsAvailable;

		/// <summary>Lines still available in the electronic journal (a field: filled through out).</summary>
		public int JournalLinesAvaliable;
	}
}
