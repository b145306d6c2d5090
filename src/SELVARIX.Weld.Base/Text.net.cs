/*
 * Provides text helpers. Most members forward to TextPortable. The others look up an encoding by
 * name and repeatedly URL-decode a string.
 */
using System.Linq;


namespace SELVARIX.Weld.Base
{
	public static class Text
	{
		public static string OneOfThese(params string[] options)
		{
			return TextPortable.OneOfThese(options);
		}
		public static System.Collections.Generic.IEnumerable<string> ParseCommaDelimited(string text)
		{
			return TextPortable.ParseCommaDelimited(text);
		}
		public static System.Collections.Generic.IEnumerable<string> BreakApart(string text, int count)
		{
			return TextPortable.BreakApart(text, count);
		}

		/// <summary>
		/// Captured once when the type initialises; each lookup scans this array.
		/// </summary>
		static readonly System.Text.EncodingInfo[] ENCODING_INFOS = System.Text.Encoding.GetEncodings();

		public static bool TryGetEncoding(string name, out System.Text.Encoding encoding)
		{
			// The name match ignores case; with no match FirstOrDefault yields null and the method
			// returns false.
			encoding =
			(
				from encoding_info in ENCODING_INFOS
				where string.Equals(encoding_info.Name, name, System.StringComparison.InvariantCultureIgnoreCase)
				select encoding_info.GetEncoding()
			)
			.FirstOrDefault();

			return encoding != null;
		}

		public static class Jenkins
		{
			public static System.UInt32 OneAtATime(byte[] bytes)
			{
				return TextPortable.Jenkins.OneAtATime(bytes);
			}
		}

		public static string ToHexadecimal(byte[] bytes)
		{
			return TextPortable.ToHexadecimal(bytes);
		}

		/// <summary>
		/// Decodes until the result stops changing. For example, "%2541" becomes "%41", then "A",
		/// then stays "A". Note that UrlDecode also turns '+' into a space on each pass.
		/// </summary>
		public static string DecodeUntilStable(this string input)
		{
			var output = input;
			for (; ; )
			{
				var next = System.Web.HttpUtility.UrlDecode(output);
				if (output == next)
					break;
				output = next;
			}
			return output;
		}
	}
}
