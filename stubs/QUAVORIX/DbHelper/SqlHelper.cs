// Stand-in for the host program's SQL literal helpers (QUAVORIX.DbHelper.SqlHelper), in the date format LocalDB stores.
using System;
using System.Globalization;

namespace QUAVORIX.DbHelper
{
	public static class SqlHelper
	{
		/// <summary>Text form in which LocalDB stores dates.</summary>
		internal const string DateFormat = "yyyy-MM-dd HH:mm:ss";

		/// <summary>Quoted date literal, e.g. '2010-05-16 00:00:00'.</summary>
		public static string TO_DATE(DateTime d)
		{
			return "'" + d.ToString(DateFormat, CultureInfo.InvariantCulture) + "'";
		}
	}
}
