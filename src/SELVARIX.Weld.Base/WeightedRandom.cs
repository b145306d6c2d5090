using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SELVARIX.Weld.Base
{
	public interface IWeighted
	{
		double Weight { get; }
	}

	public static class WeightedRandom
	{
		// we choose a random number in [0, ∑(item.Weights)) and return the item on which the random value falls.
		public static T GetNextRandom<T>(this IEnumerable<T> items) where T : IWeighted
		{
			// Items are enumerated once for the sum and again to pick, so the sequence must be
			// repeatable.
			return items.GetNextRandom(items.Sum(i => i.Weight));
		}

		// if someone asks for more than one, compute the sum only once
		public static IEnumerable<T> GetNextRandom<T>(this IEnumerable<T> items, int count) where T : IWeighted 
		{
			var result = new List<T>(count);

			var sum = items.Sum(i => i.Weight);

			for (var i = 0; i < count; ++i ) {
				result.Add(items.GetNextRandom(sum));
			}

			return result;
		}

		static ThreadLocal<Random> _random = new ThreadLocal<Random>(() => new Random()); // Random is NOT threadsafe

		// since the random value is chosen in the range [0, ∑(weights)), don't bother dividing
		static T GetNextRandom<T>(this IEnumerable<T> items, double totalWeight) where T : IWeighted
		{
			if (!items.Any()) {
				throw new Exception("items contains no elements");
			}
			// The negated comparison also rejects a NaN total.
			if (!(totalWeight > 0)) {
				throw new Exception("items have no weight");
			}

			// With weights 1 and 3, total 4, a draw of 2.5 misses the first (not < 1), becomes 1.5
			// and lands on the second. The loop repeats only if rounding leaves the draw past
			// every weight.
			while (true) {
				var random = _random.Value.NextDouble() * totalWeight;
				foreach (var item in items) {

					if (random < item.Weight) {
						return item;
					}
					random -= item.Weight;
				}
			}
		}
	}
}
