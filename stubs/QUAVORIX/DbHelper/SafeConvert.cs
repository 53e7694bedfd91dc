// Stand-in for the host program's tolerant conversions (QUAVORIX.DbHelper.SafeConvert): null, DBNull and bad text give the default value.
using System;
using System.Globalization;

namespace QUAVORIX.DbHelper
{
	public static class SafeConvert
	{
		public static int ToInt32(object o)
		{
			try
			{
				return IsNull(o) ? 0 : Convert.ToInt32(o, CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
				return 0;
			}
		}

		public static decimal ToDecimal(object o)
		{
			try
			{
				return IsNull(o) ? 0m : Convert.ToDecimal(o, CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
				return 0m;
			}
		}

		/// <summary>True for "1" and "true" (any case); false for anything else.</summary>
		public static bool ToBoolean(object o)
		{
			string s = ToString(o).Trim();
			return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
		}

		public static string ToString(object o)
		{
			return IsNull(o) ? string.Empty : Convert.ToString(o, CultureInfo.InvariantCulture);
		}

		public static DateTime ToDate(object o)
		{
			return ToDate(o, DateTime.MinValue);
		}

		/// <summary>Text in the form ddMMyyyy or ddMMyy (what the lottery dialogs fill in); anything else gives <paramref name="def"/>.</summary>
		public static DateTime ToDate(object o, DateTime def)
		{
			DateTime r;
			return DateTime.TryParseExact(ToString(o), new[] { "ddMMyyyy", "ddMMyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out r) ? r : def;
		}

		private static bool IsNull(object o)
		{
			return o == null || o is DBNull;
		}
	}
}
