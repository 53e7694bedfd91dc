// Stand-in for the host program's value checks (QUAVORIX.Utilities): IsNumeric()/IsDateTime() extensions.
using System;
using System.Globalization;

namespace QUAVORIX.Utilities
{
	public static class ValueExtensions
	{
		/// <summary>True for a number, or for text that reads as one.</summary>
		public static bool IsNumeric(this object value)
		{
			decimal d;
			return value != null && decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out d);
		}

		/// <summary>True for a date other than DateTime.MinValue (the "no date" value).</summary>
		public static bool IsDateTime(this object value)
		{
			return value is DateTime && (DateTime)value != DateTime.MinValue;
		}
	}
}
