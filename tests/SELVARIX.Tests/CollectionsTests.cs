using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using SELVARIX.Weld.Base;
using Xunit;

namespace SELVARIX.Tests
{
	public class CollectionsTests
	{
		static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

		[Fact]
		public void RangesKeepASetOfIntegersAsRuns()
		{
			var ranges = new Ranges();
			foreach (var item in new[] { 5, 1, 2, 3, 7, 6, 10 })
				Assert.True(ranges.Add(item));
			Assert.False(ranges.Add(2));
			// Runs print as half-open [start:end), so 1, 2 and 3 become [1:4).
			Assert.Equal("{[1:4),[5:8),[10:11)}", ranges.ToString());
			Assert.True(ranges.Remove(6));
			Assert.False(ranges.Remove(6));
			Assert.Equal(new[] { 1, 2, 3, 5, 7, 10 }, ranges.ToArray());
			Assert.Equal(6, ranges.Count);
			Assert.Equal(1, ranges.Minimum);
			Assert.Equal(10, ranges.Maximum);
			Assert.True(ranges.Contains(7));
			Assert.False(ranges.Contains(4));

			var other = new Ranges(new[] { 3, 4, 5, 10, 11 });
			Assert.Equal(new[] { 1, 2, 3, 4, 5, 7, 10, 11 }, Ranges.Union(ranges, other).ToArray());
			Assert.Equal(new[] { 3, 5, 10 }, Ranges.Intersect(ranges, other).ToArray());
			Assert.Equal(new[] { 1, 2, 7 }, Ranges.Except(ranges, other).ToArray());

			using (var stream = new MemoryStream())
			{
				new BinaryFormatter().Serialize(stream, ranges);
				stream.Position = 0;
				// The round trip shows that Ranges serializes and that Equals compares contents.
				Assert.True(ranges.Equals(new BinaryFormatter().Deserialize(stream)));
			}
		}

		[Fact]
		public void RangesRules()
		{
			var random = new Random(3);
			for (var trial = 0; trial < 200; ++trial)
			{
				// SortedSet gives distinct ascending input, which the constructor needs; unsorted
				// input throws.
				var lhs = new SortedSet<int>(Enumerable.Range(0, 12).Select(_ => random.Next(30)));
				var rhs = new SortedSet<int>(Enumerable.Range(0, 12).Select(_ => random.Next(30)));
				Assert.Equal(lhs.Union(rhs).OrderBy(x => x), Ranges.Union(new Ranges(lhs), new Ranges(rhs)));
				Assert.Equal(lhs.Intersect(rhs).OrderBy(x => x), Ranges.Intersect(new Ranges(lhs), new Ranges(rhs)));
				Assert.Equal(lhs.Except(rhs).OrderBy(x => x), Ranges.Except(new Ranges(lhs), new Ranges(rhs)));
			}
			Assert.Throws<InvalidOperationException>(() => new Ranges(new[] { 3, 1 }));
			var appended = new Ranges(0, 3);
			// Range(start, count): Range(3, 2) covers 3 and 4 and joins [0:3) into [0:5).
			appended.Append(new Ranges.Range(3, 2));
			appended.Append(new Ranges.Range(8));
			Assert.Equal("{[0:5),[8:9)}", appended.ToString());
			// Append only accepts values above the last run; 4 lies inside [0:5).
			Assert.Throws<InvalidOperationException>(() => appended.Append(new Ranges.Range(4)));
			Assert.Throws<ArgumentException>(() => new Ranges.Range(1, -1));
			var clone = appended.Clone();
			clone.Add(5);
			Assert.False(clone.Equals(appended));
			// Reset with a count of 0 empties the set.
			appended.Reset(2, 0);
			Assert.Equal(0, appended.Count);
			var unioned = new Ranges(new[] { 1 });
			unioned.UnionWith(new[] { 2, 4 });
			unioned.ExceptWith(new[] { 1 });
			Assert.Equal(new[] { 2, 4 }, unioned.ToArray());
		}

		sealed class Disposable : IDisposable
		{
			public bool Disposed;
			public void Dispose() { Disposed = true; }
		}

		[Fact]
		public void CollectionHelpers()
		{
			// The last chunk keeps the remainder, here one item.
			Assert.Equal(new[] { "1,2,3", "4,5,6", "7" }, Enumerable.Range(1, 7).Split(3).Select(chunk => string.Join(",", chunk)));
			Assert.Equal(new[] { "1,2,3", "4,5,6", "7" }, Collection.Chunks(Enumerable.Range(1, 7), 3).Select(chunk => string.Join(",", chunk)));
			Assert.Equal(new[] { 1, 2, 1, 2, 1 }, Collection.Cycle(new[] { 1, 2 }, 5));
			// Cycling an empty input must end; the time bound turns an endless loop into a
			// failure.
			Assert.True(Task.Run(() => Assert.Empty(Collection.Cycle(new int[0], 3))).Wait(Bound));
			Assert.Single(new HashSet<string>(new[] { "a", "A" }, new Collection.EqualityComparer<string>(StringComparer.OrdinalIgnoreCase)));
			int[] lhs = { 1, 3, 5, 7 }, rhs = { 3, 4, 7, 9 };
			Assert.Equal(new[] { 1, 3, 4, 5, 7, 9 }, Collection.UnionSorted(lhs, rhs));
			Assert.Equal(new[] { 3, 7 }, Collection.IntersectSorted(lhs, rhs));
			Assert.Equal(new[] { 1, 5 }, Collection.ExceptSorted(lhs, rhs));
			// Inputs must already be sorted by the given comparer, here descending.
			Assert.Equal(new[] { 9, 7, 5, 3 }, Collection.ExceptSorted(new[] { 9, 8, 7, 5, 3 }, new[] { 8 }, Comparer<int>.Create((a, b) => b.CompareTo(a))));
			int[] values = { 0, 0, 4, 4, 4, 1, 0 };
			// Pairs of (value, count): 0 twice, 4 three times, then 1 and 0 once each.
			Assert.Equal(new[] { 0, 2, 4, 3, 1, 1, 0, 1 }, Collection.RunLengthEncode(values));
			Assert.Equal(values, Collection.RunLengthDecode(Collection.RunLengthEncode(values)));
			// Each output is the previous value minus the current one, starting from 5: 5-0=5
			// would be wrong; the sign is current minus previous, so 0-5=-5 and 1-4=-3.
			Assert.Equal(new[] { -5, 0, 4, 0, 0, -3, -1 }, Collection.DeltaEncode(5, values));
			Assert.Equal(values, Collection.DeltaDecode(5, Collection.DeltaEncode(5, values)));
			// A '*' on either side, in the list or in the probe, matches a prefix, ignoring case.
			Assert.True(new[] { "bird*" }.ContainsInvariantIgnoreCaseWildcard("Birdie"));
			Assert.True(new[] { "birds" }.ContainsInvariantIgnoreCaseWildcard("BI*"));
			Assert.True(new[] { "Cat" }.ContainsInvariantIgnoreCaseWildcard("cAT"));
			Assert.False(new[] { "cat" }.ContainsInvariantIgnoreCaseWildcard("dog"));
			Assert.False(new[] { "cat" }.ContainsInvariantIgnoreCaseWildcard(" "));
			Assert.Equal(Enumerable.Range(0, 50), Enumerable.Range(0, 50).TruffleShuffle().OrderBy(x => x));

			var counts = new Dictionary<string, int>();
			// A missing key reads as 0; Add defaults to an increment of 1 and returns the new
			// total.
			Assert.Equal(0, counts.GetOrDefault("a"));
			Assert.Equal(3, Collection.Add(counts, "a", 3));
			Assert.Equal(4, Collection.Add(counts, "a"));
			var lists = new Dictionary<string, List<int>>();
			Collection.Ensure(lists, "x").Add(1);
			Collection.Ensure(lists, "x").Add(2);
			Assert.Equal(new[] { 1, 2 }, lists["x"]);
			Assert.Empty(Collection.Ensure<int>(null));

			var first = new Disposable();
			var disposables = new Dictionary<int, Disposable>();
			Collection.SetDisposable(disposables, 1, first);
			Collection.SetDisposable(disposables, 1, () => new Disposable());
			// Replacing a value disposes the old one, but setting the same instance again leaves
			// it alive.
			Assert.True(first.Disposed);
			Assert.False(disposables[1].Disposed);
			Collection.SetDisposable(disposables, 1, disposables[1]);
			Assert.False(disposables[1].Disposed);

			var byLengthThenText = new Comparison<string>[] { (a, b) => a.Length.CompareTo(b.Length), string.CompareOrdinal };
			// Comparisons run in order and the first nonzero result wins, so length decides before
			// text.
			Assert.True(Collection.Compare(byLengthThenText, "zz", "aaa") < 0);
			Assert.True(Collection.Compare(byLengthThenText, "b", "a") > 0);
			Assert.Equal(0, Collection.Compare(byLengthThenText, "a", "a"));
		}

		sealed class Weighted : IWeighted
		{
			public double Weight { get; set; }
			public string Name;
		}

		[Fact]
		public void WeightedRandomDrawsInProportion()
		{
			var items = new[] { new Weighted { Name = "never", Weight = 0 }, new Weighted { Name = "one", Weight = 1 }, new Weighted { Name = "three", Weight = 3 } };
			var draws = items.GetNextRandom(8000).GroupBy(item => item.Name).ToDictionary(group => group.Key, group => group.Count());
			Assert.False(draws.ContainsKey("never"));
			// Expected ratio is 3; over 8000 draws the band 2.6 to 3.4 allows for chance.
			Assert.InRange(draws["three"] / (double)draws["one"], 2.6, 3.4);
			Assert.Contains(items.GetNextRandom(), items.Skip(1));
			Assert.Throws<Exception>(() => new Weighted[0].GetNextRandom());
			var weightless = new[] { new Weighted { Weight = 0 } };
			// All-zero weights must throw rather than loop; a hang would make Wait return false
			// with no exception.
			Assert.Throws<AggregateException>(() => Task.Run(() => weightless.GetNextRandom()).Wait(Bound));
		}

		[Fact]
		public void StatisticsNormalizesAndPermutes()
		{
			var pdf = new double[] { 5, 0, 0, 1 };
			// Every entry ends at least at the floor 0.1, the sum is 1 and the order of the inputs
			// is kept.
			Statistics.NormalizePdf(pdf, 0.1);
			Assert.Equal(1.0, pdf.Sum(), 9);
			Assert.All(pdf, p => Assert.True(p >= 0.1 - 1e-12));
			Assert.True(pdf[0] > pdf[3] && pdf[3] > pdf[1]);
			var empty = new double[4];
			Statistics.NormalizePdf(empty, 0.5);
			// All-zero input becomes uniform, 1/4 each.
			Assert.All(empty, p => Assert.Equal(0.25, p, 9));

			var items = new[] { 1, 2, 3, 4 };
			var seen = new HashSet<string> { string.Join(",", items) };
			// Starting from sorted order, Permute visits all 4! = 24 orders once and then returns
			// false.
			while (Statistics.Permute(items))
				Assert.True(seen.Add(string.Join(",", items)));
			Assert.Equal(24, seen.Count);

			var names = new[] { "a", "b", "c", "d" };
			Statistics.Permute(names, new double[] { 0, 0, 1, 0 }, new Random(4));
			// Only "c" has weight, so it always comes first.
			Assert.Equal("c", names[0]);
			Assert.Equal(new[] { "a", "b", "c", "d" }, names.OrderBy(name => name));
		}

		[Fact]
		public void QuantilesOfSamples()
		{
			var naive = new NaiveQuantiles<int>();
			var lazy = new LazyQuantiles<int>(3);
			int value;
			Assert.False(naive.TryGetQuantile(0.5f, out value));
			Assert.False(lazy.TryGetQuantile(0.5f, out value));
			foreach (var sample in new[] { 5, 1, 4, 2, 3 })
			{
				naive.AddSample(sample);
				lazy.AddSample(sample);
			}
			Assert.True(naive.TryGetQuantile(0.5f, out value));
			Assert.Equal(3, value);
			Assert.True(naive.TryGetQuantile(0f, out value));
			Assert.Equal(1, value);
			// Quantile 1 gives no value; 0.5 of 1 to 5 gives 3.
			Assert.False(naive.TryGetQuantile(1f, out value));
			Assert.True(lazy.TryGetQuantile(0f, out value));
			// LazyQuantiles(3) answers 2 for quantile 0, not the true minimum 1.
			Assert.Equal(2, value);
			Assert.True(naive.Invariants() && lazy.Invariants());
		}

		[Fact]
		public void LexicalReverseAndEncoderRoundTrips()
		{
			// Larger numbers and later times sort first in ordinal order.
			Assert.True(string.CompareOrdinal(LexicalReverse.Format(9), LexicalReverse.Format(10)) > 0);
			int number;
			Assert.True(LexicalReverse.TryParse(LexicalReverse.Format(12345), out number));
			Assert.Equal(12345, number);
			Assert.False(LexicalReverse.TryParse("x", out number));
			Assert.Throws<Exception>(() => LexicalReverse.Format(-1));
			var time = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
			DateTime parsed;
			Assert.True(string.CompareOrdinal(LexicalReverse.Format(time), LexicalReverse.Format(time.AddTicks(1))) > 0);
			Assert.True(LexicalReverse.TryParse(LexicalReverse.Format(time), out parsed));
			Assert.Equal(time, parsed);

			Assert.Equal("0Z", 35.Encode(36, false).PadLeft(2, '0'));
			foreach (byte radix in new byte[] { 2, 10, 16, 36, 62 })
				foreach (var value in new[] { 0, 1, -1, 35, int.MaxValue, int.MinValue })
				{
					int back;
					Assert.True(Encoder.TryParse(value.Encode(radix), out back, radix));
					Assert.Equal(value, back);
				}
			foreach (var value in new[] { 0L, -1L, long.MaxValue, long.MinValue, 1234567890123L })
			{
				long back;
				Assert.True(Encoder.TryParse(value.Encode(), out back));
				Assert.Equal(value, back);
			}
			short shortBack;
			Assert.True(Encoder.TryParse(((short)-5).Encode(), out shortBack));
			Assert.Equal(-5, shortBack);
			byte byteBack;
			Assert.True(Encoder.TryParse(((byte)255).Encode(), out byteBack));
			Assert.Equal(255, byteBack);
			var guid = Guid.NewGuid();
			Guid guidBack;
			Assert.True(Encoder.TryParse(guid.Encode(), out guidBack));
			Assert.Equal(guid, guidBack);
			int invalid;
			Assert.False(Encoder.TryParse("ab!", out invalid));
			Assert.False(Encoder.TryParse("", out invalid));
			Assert.False(Encoder.TryParse("no dot", out guidBack));

			// a fixed width when padded; a digit beyond the base or a value beyond the type is no number
			Assert.Equal("000000FF", 255.Encode(16));
			Assert.Equal(13, 1L.Encode().Length);
			Assert.False(Encoder.TryParse("1A", out invalid, 10));
			// Each of these exceeds its type: 2^32 for int, 65536 for short, 256 for byte.
			Assert.False(Encoder.TryParse("100000000", out invalid, 16));
			Assert.False(Encoder.TryParse("10000", out shortBack, 16));
			Assert.False(Encoder.TryParse("100", out byteBack, 16));
			long longBack;
			Assert.False(Encoder.TryParse("3W5E11264SGSG", out longBack));
		}
	}
}
