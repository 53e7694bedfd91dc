// Stand-in for the host program's setup data classes (QUAVORIX.FrontEnd.DataClasses): system parameters, shop, till, VAT.
using System;
using System.Collections.Generic;
using QUAVORIX.DbHelper;

namespace QUAVORIX.FrontEnd.DataClasses
{
	public class DbSystemParameters
	{
		public enum CountryCodes
		{
			Italy
		}

		public enum RoundingMethod
		{
			CashierDiscount,
			AccountantReduction,
			AccountantSubsidy
		}

		public CountryCodes Country { get; set; }

		public RoundingMethod PayRoundingMethod { get; set; }

		public string TransactionIDBarcodePrefix { get; set; } = string.Empty;
	}

	/// <summary>Row of table shops.</summary>
	public class DbShop
	{
		public int ID { get; set; }

		public int PrepayRechargeVatID { get; set; }
	}

	/// <summary>Row of table tills.</summary>
	public class DbTill
	{
		public int ID { get; set; }
	}

	/// <summary>Row of table vats: the code, and every column (e.g. rt_vat_id) through GetOtherFieldByname.</summary>
	public class DbVat
	{
		public string Code { get; set; }

		public Dictionary<string, object> OtherFields { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		/// <summary>The named column's value, or null when the row has no such column.</summary>
		public NonStandardField GetOtherFieldByname(string name)
		{
			object v;
			return OtherFields.TryGetValue(name, out v) ? new NonStandardField { Value = v } : null;
		}
	}
}
