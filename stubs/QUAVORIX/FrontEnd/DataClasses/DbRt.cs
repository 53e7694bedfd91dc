// Stand-in for the host program's RT data classes (QUAVORIX.FrontEnd.DataClasses): RT status snapshot, rt_setup and rt_tills_upd rows.
using System;

namespace QUAVORIX.FrontEnd.DataClasses
{
	/// <summary>RT status snapshot, copied column by column into an rt_status row.</summary>
	public class DbRtData
	{
		public int ShopID { get; set; }
		public int TillID { get; set; }
		public string RTType { get; set; }
		public string SerialNumber { get; set; }
		public string MainStatus { get; set; }
		public string SubStatus { get; set; }
		public int DailyOpen { get; set; }
		public int NoWorkingPeriod { get; set; }
		public int FileToSend { get; set; }
		public int OldFileToSend { get; set; }
		public int FileRejected { get; set; }
		public DateTime ExpiryCD { get; set; }
		public DateTime ExpiryCA { get; set; }
		public int BuilNumber { get; set; }
		public int DGFEFIleSystem { get; set; }
		public int TrainingMode { get; set; }
		public int LastFWUpdateResult { get; set; }
		public int ArchivedRejFiles { get; set; }
		public int OutOfService { get; set; }
		public int RecoveryCertificate { get; set; }
		public DateTime RTTimestamp { get; set; }
		public decimal GrandTotalAmount { get; set; }
		public int NumberFiscalDailyClosure { get; set; }
		public decimal CreditNotesGrandTotalAmount { get; set; }
		public decimal DailyTotalAmount { get; set; }
		public decimal DailyRefundsAmount { get; set; }
		public decimal DailyVoidsAmount { get; set; }
		public decimal GrandTotalVoids { get; set; }
		public DateTime BookKeepingDate { get; set; }
		public string IpAddr { get; set; }
		public string IpNet { get; set; }
		public string IpGat { get; set; }
		public string IpPro { get; set; }
		public string IpDns1 { get; set; }
		public string IpDns2 { get; set; }
		public string Firmware { get; set; }
		public int LotteryZrepNum { get; set; }
		public DateTime LotteryRequestDate { get; set; }
		public int LotteryFilesToSend { get; set; }
		public int LotteryOldFiles { get; set; }
		public int LotteryRejFiles { get; set; }
		public int LotteryReceiptInTheArray { get; set; }
		public int LotteryReceiptInTheFolderToSend { get; set; }
		public int LotteryReceiptOK { get; set; }
		public int LotteryReceiptRej { get; set; }
		public string RTFwAuthentication { get; set; }
		public decimal RTDailyPartialPayment { get; set; }
		public decimal RTDailyFreeOfCharge { get; set; }
		public decimal RTDailyDisposableVouchers { get; set; }
		public decimal RTDailyNoPaidGoodsService { get; set; }
		public decimal RTDailyNoPaidGoods { get; set; }
		public decimal RTDailyNoPaidService { get; set; }
		public decimal RTDailyNoPaidInvoice { get; set; }
		public decimal RTDailyNoPaidSSN { get; set; }
		public decimal RTDailyDiscountOfPayment { get; set; }
		public decimal RTDailyMultiDiscountOfPayment { get; set; }
		public decimal RTDailyRoundedUp { get; set; }
		public decimal RTDailyRoundedDown { get; set; }
		public DateTime RTEReceiptDate { get; set; }
		public int RTEReceiptZrepNum { get; set; }
		public int RTEReceiptFilesToSend { get; set; }
		public int RTEReceiptFilesSent { get; set; }
		public int RTEReceiptRejFiles { get; set; }
		public int RTEReceiptKind { get; set; }
	}

	/// <summary>Row of table rt_setup (firmware-update settings); columns map to properties ignoring case and underscores.</summary>
	public class DbRtSetup
	{
		public string RTFIscalCode { get; set; }
		public string RTVatLab { get; set; }
		public string RTFP81IIMot { get; set; }
		public string RTFP81IISig { get; set; }
		public string RTFP81IIMotNat { get; set; }
		public string RTFP81IISigNat { get; set; }
		public string RTFP90IIIMot { get; set; }
		public string RTFP90IIISig { get; set; }
		public string RTFP90IIIMotNat { get; set; }
		public string RTFP90IIISigNat { get; set; }
		public int RTRetryUpd { get; set; }
		public int RTTimeoutUpd { get; set; }
		public int RTNumRetryUpd { get; set; }
	}

	/// <summary>Row of table rt_tills_upd: the firmware update scheduled for a till (start/end in minutes from midnight).</summary>
	public class DbRtTillsUpd
	{
		public DateTime UpdDate { get; set; }
		public int UpdStart { get; set; }
		public int UpdEnd { get; set; }
		public string UpdNewVersion { get; set; }
		public int UpdNewBuild { get; set; }
	}
}
