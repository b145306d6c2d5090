using System;

namespace SELVARIX.Weld.Base
{
	public static class Maths
	{
		// rounds to `digits` significant digits
		public static double Round(double value, int digits)
		{
			if (value == 0.0 || double.IsNaN(value) || double.IsInfinity(value))
				return value;
			// For example, 1234.5 to 2 digits gives scale 10^(3+1-2) = 100 and a result of 1200.
			var scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(value))) + 1 - digits);
			return Math.Round(value / scale) * scale;
		}
	}
}
