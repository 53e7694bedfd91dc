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

		/// <summary>True for true, nonzero numbers and "1"/"true" text.</summary>
		public static bool ToBoolean(object o)
		{
			if (o is string s)
				return s.Trim() == "1" || string.Equals(s.Trim(), "true", StringComparison.OrdinalIgnoreCase);
			try
			{
				return !IsNull(o) && Convert.ToBoolean(o, CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static string ToString(object o)
		{
			return IsNull(o) ? string.Empty : Convert.ToString(o, CultureInfo.InvariantCulture);
		}

		public static DateTime ToDate(object o)
		{
			return ToDate(o, DateTime.MinValue);
		}

		/// <summary>
		/// Text is read as ddMMyyyy or ddMMyy (the forms the lottery dialogs fill in), else in the
		/// current culture; unparsable values give <paramref name="def"/>.
		/// </summary>
		public static DateTime ToDate(object o, DateTime def)
		{
			if (o is DateTime d)
				return d;
			if (IsNull(o))
				return def;
			DateTime r;
			string s = o.ToString();
			if (DateTime.TryParseExact(s, new[] { "ddMMyyyy", "ddMMyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out r) || DateTime.TryParse(s, out r))
				return r;
			return def;
		}

		private static bool IsNull(object o)
		{
			return o == null || o is DBNull;
		}
	}
}
