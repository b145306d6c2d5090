using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;

namespace SELVARIX.Weld.Base
{
    public static class TextPortable
    {
        private static readonly char[] WhiteSpace = " \t\n".ToCharArray();
        private static readonly Regex _MarkupRegex = new Regex(@"<(?<tag>[^>]*)/?>", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Multiline);
        private const string Ellipsis = "...";
        private static readonly Dictionary<string, string> _DefaultReplacementsForCharactersDisallowedByAzure = new Dictionary<string, string>
        {
            {"/", "|s|"},
            {"\\", "|b|"},
            {"#", "|h|"},
            {"?", "|q|"}
        };
        
        /// <summary>
        /// Returns the first option that is neither null nor empty; whitespace-only still counts.
        /// With none, returns String.Empty.
        /// </summary>
        public static string OneOfThese(params string[] options)
        {
            foreach (string option in options)
            {
                if (!(String.IsNullOrEmpty(option)))
                {

                    return option;
                }
            }
            return String.Empty;
        }

        // make a series of items from a comma delimited text string
        public static IEnumerable<string> ParseCommaDelimited(string text)
        {
            // Empty entries are dropped before trimming, so "a, ,b" yields "a", "", "b".
            return (from item in text.Split((",".ToCharArray()), StringSplitOptions.RemoveEmptyEntries)
                    select item.Trim());
        }

        /// <summary>
        /// Lazily yields pieces of count characters with a shorter last piece: 10 characters with
        /// count 4 give 4, 4, 2. Empty text yields nothing.
        /// </summary>
        public static IEnumerable<string> BreakApart(string text, int count)
        {
            int index = 0;

            while (index < text.Length)
            {
                int remaining = Math.Min(count, (text.Length - index));

                yield return text.Substring(index, remaining);

                index += count;
            }
        }

        public static string ToHexadecimal(byte[] bytes)
        {
            var text = new StringBuilder(bytes.Length * 2);

            foreach (byte b in bytes)
            {
                // Two lowercase hex digits per byte, so the output is twice the byte count.
                text.AppendFormat("{0:x2}", b);
            }

            return (text.ToString());
        }

        public static class Jenkins
        {
            /// <summary>
            /// The shifts and additions rely on UInt32 wrapping around; empty input hashes to 0.
            /// </summary>
            public static UInt32 OneAtATime(byte[] bytes)
            {
                UInt32 hash = 0;

                foreach (byte b in bytes)
                {
                    hash += b;
                    hash += hash << 10;
                    hash ^= hash >> 6;
                }

                hash += hash << 3;
                hash ^= hash >> 11;
                hash += hash << 15;

                return (hash);
            }
        }

        /// <summary>
        /// Shortens a string to at most <paramref name="maxLength"/> characters, ending it with an ellipsis.
        /// </summary>
        public static string Ellipsize(this string input, int maxLength, int maxDistanceFromEnd = int.MaxValue)
        {
            if (input.Length <= maxLength)
                return input;

            // With maxLength 10, 7 characters are kept before the three-dot ellipsis.
            int newEndLength = maxLength - Ellipsis.Length;

            // Only the part that fits is searched, so the word cut stays within the limit; with no
            // space this is -1.
            int lastSpace = input.Substring(0, newEndLength)
                                 .LastIndexOfAny(WhiteSpace);

            // Measured from maxLength, not from the cut point. With maxLength 10 and the last
            // space at 4, this is 6.
            int ignoredSpace = maxLength - lastSpace;

            // if there's a space, and it's not too far from the desired size, split on the space
            if (lastSpace > 0 && ignoredSpace <= maxDistanceFromEnd)
            {
                return input.Substring(0, lastSpace) + Ellipsis;
            }

            // split on arbitrary char boundary
            return input.Substring(0, newEndLength) + Ellipsis;
        }

        /// <summary>
        /// Removes all HTML markup (the text inside the '&lt;' and '&gt;').
        /// </summary>
        /// <remarks>
        /// This method is <b>NOT</b> a HTML sanitizer.
        /// </remarks>
        public static string RemoveMarkup(this string input)
        {
            return (_MarkupRegex.Replace(input, String.Empty));
        }

        /// <summary>
        /// Replaces all disallowed characters with safe characters.
        /// </summary>
        /// <remarks>
        /// Azure table keys must not contain '/', '\\', '#', or '?', so they will be
        /// substituted using the given <paramref name="replacements"/>.
        /// </remarks>
        public static string SanitizeForAzureKeys(this string input, Dictionary<string, string> replacements = null)
        {
            var replaces = (replacements ?? _DefaultReplacementsForCharactersDisallowedByAzure);

            // Custom replacements must hold all four keys or the indexer throws. Replacements run
            // in this order, so a value for "/" that contains "#" or "?" is replaced again.
            return (input.Trim()
                         .Replace("/", replaces["/"])
                         .Replace("\\", replaces["\\"])
                         .Replace("#", replaces["#"])
                         .Replace("?", replaces["?"])
                   );
        }
    }
}
