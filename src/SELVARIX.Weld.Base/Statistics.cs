using System;
using System.Diagnostics.Contracts;
using System.Linq;

namespace SELVARIX.Weld.Base {
    public static class Statistics {
        /// <summary>
        /// Rescales pdf in place to sum to 1 with every entry at least minimum; if minimum times
        /// length exceeds 1, minimum becomes 1/length and the result is uniform.
        /// </summary>
        public static void NormalizePdf(double[] pdf, double minimum = 0.0) {
            // if there are too many items, we cannot satisfy the minimum
            var canSatisfyMinimum = minimum * pdf.Length <= 1.0;
            minimum = canSatisfyMinimum ? minimum : 1.0 / pdf.Length;

            // normalize to sum(1)
            var _sum = pdf.Sum();
            // A zero or negative sum cannot be scaled, so every entry starts at minimum.
            if (_sum > 0.0) {
                for (var _i = 0; _i < pdf.Length; _i++) {
                    pdf[_i] /= _sum;
                }
                for (var _i = 0; _i < pdf.Length; _i++) {
                    var addOn = minimum - pdf[_i];
                    if (addOn > 0.0) {
                        pdf[_i] += addOn;
                    }
                }
            } else // start out with a uniform distribution
              {
                for (var _i = 0; _i < pdf.Length; _i++) {
                    pdf[_i] = minimum;
                }
            }

            // now normalize so that the distribution steps up linearly
            var minSum = minimum * pdf.Length;
            var remainingDist = pdf.Sum() - minSum;
            var remainingMult = 1.0 - minSum;
            if (remainingMult > 0.0) {
                if (remainingDist > 0.0) {
                    for (var _i = 0; _i < pdf.Length; _i++) {
                        // Only the excess above minimum is rescaled: {1,0,0} with minimum 0.1 is
                        // raised to {1,0.1,0.1}, and the excess 0.9 is scaled to fill 0.7, giving
                        // {0.8,0.1,0.1}.
                        var remainingFactor = (pdf[_i] - minimum) / remainingDist;
                        pdf[_i] = minimum + (remainingFactor * remainingMult);
                    }
                } else {
                    // Every entry sits at minimum, so the leftover is spread evenly.
                    for (var _i = 0; _i < pdf.Length; _i++) {
                        pdf[_i] += remainingMult / pdf.Length;
                    }
                }
            }
        }

        // See http://en.wikipedia.org/wiki/Permutation_algorithm#Systematic_generation_of_all_permutations
        // Note: The given array can be considered ordered before this function and will be ordered after the function.
        // Returns true if there are more permutations
        public static bool Permute<T>(T[] a) where T : System.IComparable<T> {
            // 1st: Find the largest index k such that a[k] < a[k + 1]
            int k = -1;
            for (var _k = a.Length - 2; _k >= 0; --_k) {
                if (a[_k].CompareTo(a[_k + 1]) < 0) {
                    k = _k;
                    break;
                }
            }
            // highest permutation, cannot permute any more
            if (k < 0) {
                return (false);
            }

            // 2nd: Find the largest index l such that a[k] < a[l]
            int l = -1;
            // Always finds a match, because a[k] < a[k+1] holds.
            for (var _l = a.Length - 1; _l >= 0; --_l) {
                if (a[k].CompareTo(a[_l]) < 0) {
                    l = _l;
                    break;
                }
            }

            // 3rd: Swap the value of a[k] with that of a[l]
            Swap(a, k, l);

            // 4th: Reverse the sequence from a[k + 1] up to and including the final element a[n]
            Array.Reverse(a, k + 1, a.Length - k - 1);

            return (true);
        }
        public static void Swap<T>(this T[] items, int a, int b) {
            var temp = items[a];
            items[a] = items[b];
            items[b] = temp;
        }
        /// <summary>
        /// Weighted shuffle: position i gets an item drawn from those at j &gt;= i with odds
        /// pdf[j]/n; pdf is swapped along with items so they stay aligned.
        /// </summary>
        public static void Permute<T>(T[] items, double[] pdf, Random random) {
            if (items.Length > 0) {
                // alternative approach
                var n = pdf.Sum();
                for (var i = 0; i < items.Length; ++i) {
                    // value == index
                    var u = random.NextDouble() * n;
                    double _sum = 0;
                    for (var j = i; j < items.Length; ++j) {
                        var sum = pdf[j] + _sum;
                        if (sum > u) {
                            // Dropping the chosen weight keeps later draws over the remaining
                            // items only.
                            n -= pdf[j];
                            Swap(pdf, i, j);
                            Swap(items, i, j);
                            break;
                        }
                        _sum = sum;
                    }
                }
            }
        }
    }
}
