// Stand-in for the host program's rt_vats row (QUAVORIX.FrontEnd.LocalDatabase.DbRtVat).
using System;

namespace QUAVORIX.FrontEnd.LocalDatabase
{
	/// <summary>Row of table rt_vats: VAT rate of an RT department (rt_date: date the rate starts, MinValue when none).</summary>
	public class DbRtVat
	{
		public int ID { get; set; }
		public int DEP { get; set; }
		public decimal VatPercent { get; set; }
		public DateTime RTDATE { get; set; }
		public int RTSaleTypes { get; set; }
	}
}
