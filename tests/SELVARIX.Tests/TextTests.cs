/*
 * Checks Text and TextPortable string helpers, Enforce's lambda-based argument checks and
 * Validation's exception helpers by comparing exact results, exception types, parameter names and
 * messages.
 */
using System;
using System.Linq;
using System.Text;
using SELVARIX.Weld.Base;
using Xunit;

namespace SELVARIX.Tests
{
	public class TextTests
	{
		[Fact]
		public void TextHelpers()
		{
			Assert.Equal("b", Text.OneOfThese(null, "", "b", "c"));
			Assert.Equal("", Text.OneOfThese(null, ""));
			// Entries are trimmed, and the empty entry between the two commas is dropped, while
			// the inner space in b c stays.
			Assert.Equal(new[] { "a", "b c", "d" }, Text.ParseCommaDelimited(" a, b c,,d "));
			// The last chunk keeps the remainder, so seven characters in chunks of three give 3, 3
			// and 1.
			Assert.Equal(new[] { "abc", "def", "g" }, Text.BreakApart("abcdefg", 3));
			Assert.Equal("00ff10", Text.ToHexadecimal(new byte[] { 0, 255, 16 }));
			Assert.Equal(0xca2e9442u, Text.Jenkins.OneAtATime(Encoding.ASCII.GetBytes("a")));
			Assert.Equal(TextPortable.Jenkins.OneAtATime(new byte[0]), Text.Jenkins.OneAtATime(new byte[0]));
			// The result never exceeds the limit: abcde plus three dots is exactly 8 characters.
			// Where a space is available the cut falls back to it, so a limit of 12 gives hello
			// plus dots instead of a fragment of wonderful.
			Assert.Equal("hello...", "hello wonderful world".Ellipsize(12));
			Assert.Equal("abcde...", "abcdefghijkl".Ellipsize(8));
			Assert.Equal("hello w...", "hello wonderful world".Ellipsize(10, 2));
			Assert.Equal("short", "short".Ellipsize(8));
			Assert.Equal("bold x", "<b>bold</b> <br/>x".RemoveMarkup());
			Assert.Equal("a|s|b|h|c|q|d|b|e", " a/b#c?d\\e ".SanitizeForAzureKeys());
			Encoding encoding;
			Assert.True(Text.TryGetEncoding("UTF-8", out encoding));
			Assert.Equal(Encoding.UTF8.WebName, encoding.WebName);
			Assert.False(Text.TryGetEncoding("no-such-encoding", out encoding));
			// Decoding repeats until the text stops changing: %2520 becomes %20 after one pass and
			// a space after the second.
			Assert.Equal("a b", "a%2520b".DecodeUntilStable());
		}

		[Fact]
		public void EnforceNamesTheMember()
		{
			// Enforce takes the parameter name from the member each lambda captures, so these
			// locals' names are the ParamName values asserted below.
			string missing = null, blank = " ", text = "x";
			int[] none = new int[0], some = { 1 };
			int zero = 0, one = 1;
			Enforce.NotNull(() => text);
			Enforce.NotNullOrWhitespace(() => text);
			Enforce.NotEmpty(() => some);
			Enforce.GreaterThanZero(() => one);
			Assert.Equal("missing", Assert.Throws<ArgumentNullException>(() => Enforce.NotNull(() => missing)).ParamName);
			Assert.Equal("blank", Assert.Throws<ArgumentNullException>(() => Enforce.NotNullOrWhitespace(() => blank)).ParamName);
			Assert.Equal("none", Assert.Throws<ArgumentNullException>(() => Enforce.NotEmpty(() => none)).ParamName);
			Assert.Equal("zero", Assert.Throws<ArgumentOutOfRangeException>(() => Enforce.GreaterThanZero(() => zero)).ParamName);
			// A lambda that returns a literal captures no member, so the reported name falls back
			// to expression.
			Assert.Equal("expression", Assert.Throws<ArgumentNullException>(() => Enforce.NotNull(() => "literal")).ParamName);
		}

		[Fact]
		public void ValidationAsserts()
		{
			Validation.Assert(true, "unused {0}", 1);
			Validation.AssertArgument(true, "unused");
			Assert.Equal("failed 7", Assert.Throws<Exception>(() => Validation.Assert(false, "failed {0}", 7)).Message);
			Assert.Equal("bad x", Assert.Throws<ArgumentException>(() => Validation.AssertArgument(false, "bad {0}", "x")).Message);
			Assert.Equal("unhandled value Friday", Assert.Throws<NotImplementedException>(() => Validation.Unhandled(DayOfWeek.Friday)).Message);
			Assert.Equal("unhandled type String", Assert.Throws<NotImplementedException>(() => Validation.Unhandled(typeof(string))).Message);
			Assert.Equal("unhandled method ToString", Assert.Throws<NotImplementedException>(() => Validation.Unhandled(typeof(object).GetMethod("ToString"))).Message);
			Assert.Throws<NotImplementedException>(() => ValidationPortable.Unhandled(3));
		}
	}
}
