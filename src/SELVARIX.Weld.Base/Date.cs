using System;
using System.Globalization;

namespace SELVARIX.Weld.Base
{
	public static class Date
	{
		// down to a whole multiple of the period, keeping the Kind
		public static DateTime Floor(DateTime value, TimeSpan period)
		{
			// Ticks count from DateTime.MinValue, so a one-hour period turns 10:37:20 into
			// 10:00:00; a zero period divides by zero.
			return new DateTime(value.Ticks - value.Ticks % period.Ticks, value.Kind);
		}

		// an HTTP (RFC 1123) date, as UTC
		public static bool TryParseHttpDate(string text, out DateTime value)
		{
			return DateTime.TryParseExact(text, "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out value);
		}
	}
}
