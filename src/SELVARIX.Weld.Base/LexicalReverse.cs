/*
 * Encodes non-negative ints and DateTimes as fixed-width digit strings whose ordinal sort runs
 * opposite to the values, so larger numbers and later times sort first. The TryParse methods
 * invert the encoding.
 */
using System;

namespace SELVARIX.Weld.Base
{
	public static class LexicalReverse
	{
        /// <summary>
        /// If we program in base 10, then the number
        /// that is the biggest is reversed, that is
        /// it is now the smallest.
        /// 
        /// Thus the following sort is reversed.
        /// 
        /// 9=1 10=0
        /// 10=0 9=1
        /// </summary>
        public static string Format(int number)
        {
            Validation.Assert(number >= 0, "number must be positive");

            var max = int.MaxValue;
            // 9 becomes 2147483638 and 10 becomes 2147483637, so 10 now sorts before 9.
            var reversed_number = max - number;
            var text = reversed_number.ToString(TEMPLATE_INT32);
            return text;
        }
        /// <summary>
        /// int.MaxValue has ten digits, so this is "D10" and every result pads to the same width.
        /// </summary>
        public static readonly string TEMPLATE_INT32 = string.Format("D{0}", int.MaxValue.ToString().Length);

        public static bool TryParse(string text, out int number)
        {
            int reversed_number;
            if (int.TryParse(text, out reversed_number))
            {
                // 2147483638 gives 9 again; the text's width is not checked.
                number = int.MaxValue - reversed_number;
                return true;
            }
            else
            {
                number = 0;
                return false;
            }
        }

        public static string Format(DateTime date_time)
        {
            var ticks = date_time.Ticks;
            // DateTime.MaxValue.Ticks and long.MaxValue both have 19 digits, so the "D19" template
            // pads every result to the same width. The date's Kind is ignored.
            var reversed_ticks = DateTime.MaxValue.Ticks - ticks;
            var text = reversed_ticks.ToString(TEMPLATE_INT64);
            return text;
        }
        public static readonly string TEMPLATE_INT64 = string.Format("D{0}", long.MaxValue.ToString().Length);

        public static bool TryParse(string text, out DateTime date_time)
        {
            long reversed_ticks;
            if (long.TryParse(text, out reversed_ticks) && reversed_ticks >= 0 && reversed_ticks <= DateTime.MaxValue.Ticks)
            {
                var ticks = DateTime.MaxValue.Ticks - reversed_ticks;
                // The result is always marked Utc: a local time comes back with the same ticks but
                // Kind Utc.
                date_time = new DateTime(ticks, DateTimeKind.Utc);
                return true;
            }
            else
            {
                date_time = default(DateTime);
                return false;
            }
        }
	}
}
