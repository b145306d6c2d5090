/*
 * Two ways to look up a quantile among samples. NaiveQuantiles keeps every sample and re-sorts on
 * each add. LazyQuantiles keeps only the most recent count samples in a ring buffer and sorts a
 * separate copy only when a query follows an add. Both map a query fraction to an index into the
 * sorted samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SELVARIX.Weld.Base {
    public sealed class NaiveQuantiles<T> : IDiscreteQuantiles<T> {
        private readonly List<T> _samples;
        public NaiveQuantiles() {
            _samples = new List<T>();
        }
        public void AddSample(T item) {
            _samples.Add(item);
            // Sorting on every add keeps lookups to a plain index. It uses the default comparer,
            // so T must be comparable.
            _samples.Sort();
        }
        public bool TryGetQuantile(float query, out T item) {
            // The index is the query fraction of the count, truncated. With 4 samples, 0.5 gives
            // index 2, the third smallest, while 1.0 gives 4, which is past the end, so the method
            // returns false with default(T).
            var index = (int)(query * _samples.Count);
            if (index < _samples.Count) {
                item = _samples[index];
                return true;
            }

            item = default(T);
            return false;
        }
        public bool Invariants() {
            return _samples.SequenceEqual(_samples.OrderBy(s => s));
        }
    }

    public sealed class LazyQuantiles<T> : IDiscreteQuantiles<T> {
        private readonly int _count;
        private readonly IComparer<T> _comparer;
        private readonly List<T> _samples;
        private int _samplesIndex;
        private readonly List<T> _sorted;
        private bool _sortedDirty;
        /// <summary>
        /// count is the capacity of the window; samples beyond it replace older ones.
        /// </summary>
        public LazyQuantiles(int count, IComparer<T> comparer = null) {
            _count = count;
            _comparer = comparer ?? Comparer<T>.Default;
            _samples = new List<T>(count);
            _samplesIndex = 0;
            _sorted = new List<T>(count);
            _sortedDirty = false;
        }
        public void AddSample(T item) {
            // The list grows until count samples are stored; after that, each new sample
            // overwrites the oldest slot in ring order. Example with count 3: after a, b, c,
            // adding d replaces a and moves _samplesIndex to 1.
            if (_samples.Count < _count) {
                _samples.Add(item);
            } else {
                _samples[_samplesIndex] = item;
                ++_samplesIndex;
                if (_samplesIndex >= _count)
                    _samplesIndex = 0;
            }

            _sortedDirty = true;
        }
        public bool TryGetQuantile(float query, out T item) {
            // The copy is re-sorted only if samples changed since the last query, so repeated
            // queries skip sorting and _samples keeps its ring order.
            if (_sortedDirty) {
                _sorted.Clear();
                _sorted.AddRange(_samples);
                _sorted.Sort(_comparer);

                _sortedDirty = false;
            }

            var index = (int)(query * _sorted.Count);
            if (index < _samples.Count) {
                item = _sorted[index];
                return true;
            }

            item = default(T);
            return false;
        }
        /// <summary>
        /// The sorted copy is checked only when it is not dirty, since a dirty copy may still hold
        /// stale order. The ring index must also stay below count.
        /// </summary>
        public bool Invariants() {
            if (false == _sortedDirty) {
                if (false == _sorted.SequenceEqual(_sorted.OrderBy(s => s, _comparer)))
                    return false;
            }
            if (_samplesIndex >= _count)
                return false;

            return true;
        }
    }
}
