namespace SELVARIX.Weld.Base {
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;

    /// <summary>
    ///     Useful extensions to the System.Collections and System.Linq interfaces for handling collections of values.
    /// </summary>
    public static class Collection {
        /// <summary>
        ///     Split an input into buffers of specified maximum size.
        /// </summary>
        /// <remarks>
        ///     Buffers are created as the source is iterated, meaning that the source doesn't need to be fully loaded into
        ///     memory.
        /// </remarks>
        /// <typeparam name="T">Type of the source elements.</typeparam>
        /// <param name="self">Source of the elements to split up.</param>
        /// <param name="maxSize">Maximum number of elements for each buffer.</param>
        public static IEnumerable<IEnumerable<T>> Split<T>(this IEnumerable<T> self, int maxSize) {
            // Full buffers are copied because the buffer is cleared afterwards; 5 items with
            // maxSize 2 give [a,b], [c,d], [e].
            IEnumerator<T> iterator = self.GetEnumerator();
            List<T> buffer = new List<T>();

            // The enumerator is disposed when iteration ends or the consumer stops early.
            using (iterator)
            while (iterator.MoveNext()) {
                buffer.Add(iterator.Current);

                // Count is at least 1 after an Add, so a maxSize of 0 or less never matches and
                // everything arrives in one final buffer.
                if (buffer.Count == maxSize) {
                    // Return a copy of the buffer so that the consumer can iterate
                    // through its buffer uninterrupted even though the original
                    // can be cleared:
                    yield return buffer.ToArray();

                    buffer.Clear();
                }
            }
            // We might still have something in the buffer that we can return:
            if (buffer.Count > 0) {
                // The last buffer is never cleared, so it is yielded without a copy.
                yield return buffer;
            }
        }

        /// <summary>
        ///     Return the value associated with the specific key, or some default value if not found.
        /// </summary>
        public static V GetOrDefault<K, V>(
            this IDictionary<K, V> dictionary,
            K key,
            V defaultVal = default(V)
        ) {
            V value;
            if (!dictionary.TryGetValue(key, out value)) {
                // The key isn't in the dictionary.
                value = defaultVal;
            }
            return value;
        }

        /// <summary>
        ///     Compare two values using a series of comparisons of increasing precedence.
        /// </summary>
        public static int Compare<T>(IEnumerable<Comparison<T>> comparisons, T lhs, T rhs) {
            // The first comparison that gives a non-zero result decides, so list the most
            // significant one first; an empty list means equal.
            foreach (Comparison<T> comparison in comparisons) {
                int delta = comparison(lhs, rhs);
                if (delta != 0) {
                    return delta;
                }
            }
            return 0;
        }

        /// <summary>
        ///     Overwrite a value in the dictionary, if it's disposable, also dispose of the old one.
        /// </summary>
        public static void SetDisposable<Key, Value>(IDictionary<Key, Value> dictionary, Key key, Value value_new) {
            Value value;
            // A replacement by the same reference keeps the instance undisposed.
            if (dictionary.TryGetValue(key, out value) && !ReferenceEquals(value, value_new)) {
                // The same instance is kept as it is: we do not want to
                // dispose of the value that is being added.
                StackDisposable.DisposeIfNeededNoThrow(value);
            }
            dictionary[key] = value_new;
        }


        /// <summary>
        ///     Overwrite a value in the dictionary, if it's disposable, also dispose of the old one.
        /// </summary>
        public static void SetDisposable<Key, Value>(IDictionary<Key, Value> dictionary, Key key, Func<Value> value_new) {
            Value value;
            // The old value is disposed before the factory runs, so a factory that throws leaves
            // the disposed value stored.
            if (dictionary.TryGetValue(key, out value)) {
                // Intentionally don't check if the new value is the same,
                // as in many cases we expect the same value but we do
                // not want to dispose of it if added.
                StackDisposable.DisposeIfNeededNoThrow(value);
            }
            dictionary[key] = value_new();
        }

        /// <summary>
        ///     Return the given enumerable, or an empty one if null.
        /// </summary>
        public static IEnumerable<Element> Ensure<Element>(IEnumerable<Element> elements) {
            return elements ?? Enumerable.Empty<Element>();
        }


        /// <summary>
        ///     Return the value associated with the specific key, adding a new value to the dictionary if not found.
        /// </summary>
        public static Value Ensure<Key, Value>(
            IDictionary<Key, Value> dictionary,
            Key key
        ) where Value : new() {
            Value value;
            if (!dictionary.TryGetValue(key, out value)) {
                // The key is missing in the dictionary, create it.
                value = default(Value) == null ? new Value() : default(Value);
                dictionary.Add(key, value);
            }
            return value;
        }


        /// <summary>
        ///     Increment a value in a dictionary (where the value defaults to zero if missing).
        /// </summary>
        /// <returns>Current value after incrementing.</returns>
        public static int Add<Key>(
            IDictionary<Key, int> dictionary,
            Key key,
            int delta = 1
        ) {
            // Ensure that the key is in the dictionary:
            if (!dictionary.ContainsKey(key)) {
                // A missing key starts at zero, so with delta 3 the first call returns 3.
                dictionary[key] = 0;
            }
            // Add to the value:
            dictionary[key] = dictionary[key] + delta;

            return dictionary[key];
        }


        /// <summary>
        ///     Add all of the source items into the target.
        /// </summary>
        public static void AddRange<Element>(this ICollection<Element> target, IEnumerable<Element> source) {
            foreach (Element item in source) {
                target.Add(item);
            }
        }

        /// <summary>
        ///     Convert a collection of values into their deltas from the previous values, starting with a base.
        ///     NOTE: This is useful for reducing the number of bits required in large block encoding.
        /// </summary>
        public static IEnumerable<int> DeltaEncode(
            int initial,
            IEnumerable<int> values
        ) {
            // The first delta is taken from initial; initial 10 with values 12, 15, 15 gives 2, 3,
            // 0.
            int previous = initial;
            foreach (int current in values) {
                int delta = (current - previous);
                yield return delta;
                previous = current;
            }
        }
        /// <summary>
        ///     Convert a collection of deltas back into their absolute values, starting with a base.
        /// </summary>
        public static IEnumerable<int> DeltaDecode(
            int initial,
            IEnumerable<int> deltas
        ) {
            // Inverts DeltaEncode only when given the same initial; 10 with 2, 3, 0 gives 12, 15,
            // 15.
            int current = initial;
            foreach (int delta in deltas) {
                current = current + delta;
                yield return current;
            }
        }

        /// <summary>
        ///     Convert a collection of values into a series of values and counts.
        /// </summary>
        public static IEnumerable<int> RunLengthEncode(
            IEnumerable<int> items
        ) {
            // count 0 marks that no run has started, so a leading 0 still starts a run correctly;
            // 7, 7, 3 gives 7, 2, 3, 1, and an empty input gives nothing.
            int current = 0;
            int count = 0;
            foreach (int item in items) {
                if (current == item) {
                    // The current run has extended.
                    count++;
                }
                else {
                    if (count > 0) {
                        // The previous run is now over, return it.
                        yield return current;
                        yield return count;
                    }

                    current = item;
                    count = 1;
                }
            }

            if (count > 0) {
                // Return the last run.
                yield return current;
                yield return count;
            }
        }

        /// <summary>
        ///     Convert a series of values and counts back into their original values.
        /// </summary>
        public static IEnumerable<int> RunLengthDecode(
            IEnumerable<int> values
        ) {
            IEnumerator<int> iterator = values.GetEnumerator();
            try {
                while (iterator.MoveNext()) {
                    int value = iterator.Current;
                    // Input must be value and count pairs; a count of zero or less yields nothing
                    // for its value.
                    iterator.MoveNext();
                    int count = iterator.Current;

                    for (int index = 0; index < count; ++index) {
                        yield return value;
                    }
                }
            }
            finally {
                // The enumerator is disposed even if the consumer stops early.
                StackDisposable.DisposeIfNeededNoThrow(iterator);
            }
        }

        /// <summary>
        ///     Set operations for Linq extension
        /// </summary>
        public static IEnumerable<T> SetSorted<T>(
            IEnumerable<T> lhs_enumerable,
            IEnumerable<T> rhs_enumerable,
            IComparer<T> comparer,
            bool yield_lt, bool yield_eq, bool yield_gt
        ) {
            // Both inputs must be sorted by this comparer; an equal pair consumes one element from
            // each side, so union of 1, 2, 2 and 2, 3 gives 1, 2, 2, 3.
            comparer = comparer ?? Comparer<T>.Default;
            using (var lhs_iterator = lhs_enumerable.GetEnumerator())
            using (var rhs_iterator = rhs_enumerable.GetEnumerator()) {
                var lhs_valid = lhs_iterator.MoveNext();
                var rhs_valid = rhs_iterator.MoveNext();

                // compare only while both sides have elements
                if (lhs_valid && rhs_valid)
                    for (;;) {
                        var compare_result = comparer.Compare(lhs_iterator.Current, rhs_iterator.Current);
                        if (compare_result < 0) {
                            if (yield_lt) {
                                yield return lhs_iterator.Current;
                            }
                            lhs_valid = lhs_iterator.MoveNext();
                            if (!lhs_valid) {
                                break;
                            }
                        }
                        else if (compare_result == 0) {
                            if (yield_eq) {
                                // For equal elements the left-hand one is yielded.
                                yield return lhs_iterator.Current;
                            }
                            lhs_valid = lhs_iterator.MoveNext();
                            rhs_valid = rhs_iterator.MoveNext();
                            if (!lhs_valid || !rhs_valid) {
                                break;
                            }
                        }
                        else {
                            if (compare_result > 0) {
                                if (yield_gt) {
                                    yield return rhs_iterator.Current;
                                }
                                rhs_valid = rhs_iterator.MoveNext();
                                if (!rhs_valid) {
                                    break;
                                }
                            }
                        }
                    }
                // some elements to lhs remaining
                if (yield_lt && lhs_valid) {
                    // The side still valid holds an element not yet yielded, so do-while yields it
                    // before advancing.
                    do {
                        yield return lhs_iterator.Current;
                    } while (lhs_iterator.MoveNext());
                }
                // some elements to rhs remaining
                if (yield_gt && rhs_valid) {
                    do {
                        yield return rhs_iterator.Current;
                    } while (rhs_iterator.MoveNext());
                }
            }
        }

        /// <summary>
        ///     All elements
        /// </summary>
        public static IEnumerable<T> UnionSorted<T>(
            IEnumerable<T> lhs_enumerable,
            IEnumerable<T> rhs_enumerable,
            IComparer<T> comparer = null
        ) {
            return SetSorted(lhs_enumerable, rhs_enumerable, comparer,
                true, true, true
            );
        }

        /// <summary>
        ///     Common elements
        /// </summary>
        public static IEnumerable<T> IntersectSorted<T>(
            IEnumerable<T> lhs_enumerable,
            IEnumerable<T> rhs_enumerable,
            IComparer<T> comparer = null
        ) {
            return SetSorted(
                lhs_enumerable, rhs_enumerable, comparer,
                false, true, false
            );
        }

        /// <summary>
        ///     All elements of the left hand side not on the right hand side.
        /// </summary>
        public static IEnumerable<T> ExceptSorted<T>(
            IEnumerable<T> lhs_enumerable,
            IEnumerable<T> rhs_enumerable,
            IComparer<T> comparer = null
        ) {
            return SetSorted(lhs_enumerable, rhs_enumerable, comparer,
                true, false, false
            );
        }


        /// <summary>
        ///     Similar to Microsoft's PlinqExtrasExtensions.Chunk implementation, which uses
        ///     parallel methods to make full use of the hardware. However, this method requires
        ///     contiguous memory, which makes it unusable for large blick sets.
        ///     SEE: http://parallelextensionsextras.codeplex.com/SourceControl/changeset/view/39931#794232
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Chunks<T>(IEnumerable<T> source, int chunkSize) {
            // The list is created lazily, so an empty source yields no chunk at all.
            List<T> list = null;
            foreach (var item in source) {
                // Create the list that the item should be put into.  If it already
                // exists, then we just put it in there.
                if (list == null) {
                    list = new List<T>(chunkSize);
                }
                else if (list.Count == chunkSize) {
                    // The list is full.  Send it over to the consumer, and
                    // allocate a new list to hold this item.
                    yield return list;
                    // A full list is handed over and never touched again, so unlike Split no copy
                    // is needed.
                    list = new List<T>(chunkSize);
                }

                // In all cases, add the item to the list
                list.Add(item);
            }

            // If the source had at least one element, then we'll have a non-null
            // list that we need to yield.
            if (list != null) {
                yield return list;
            }

        }


        /// <summary>
        ///     Take the given enumerable and restart it until the given count of items has been returned.
        /// </summary>
        public static IEnumerable<T> Cycle<T>(IEnumerable<T> source, int count) {
            // The source is enumerated again on every pass; [a, b] with count 5 gives a, b, a, b,
            // a, and a count of 0 or less gives nothing.
            while (count > 0) {
                var any = false;
                foreach (var item_output in source) {
                    any = true;
                    yield return item_output;
                    if (--count == 0) {
                        yield break;
                    }
                }
                // An empty source ends the sequence instead of looping forever.
                if (!any) {
                    yield break;
                }
            }

        }

        /// <summary>
        ///     Return if one of the enumerable strings is a case-insensitive match to the given value.
        /// </summary>
        public static bool ContainsInvariantIgnoreCase(this IEnumerable<string> source, string value) {
            return source.Contains(value, StringComparer.InvariantCultureIgnoreCase);
        }


        /// <summary>
        ///     Return if one of the enumerable strings can be combined with wildcard characters to match the given value.
        /// </summary>
        public static bool ContainsInvariantIgnoreCaseWildcard(this IEnumerable<string> source, string value) {
            // A null or empty source, or a blank value, never matches.
            if (source == null || !source.Any() || (string.IsNullOrWhiteSpace(value)))
                return false;

            if (source.ContainsInvariantIgnoreCase(value))
                return true;

            // Only a trailing '*' acts as a wildcard, and either side may carry it; a lone "*"
            // entry matches every value.
            string first_pass = source.FirstOrDefault(
                s => s != null && (
                         // value "bird*" matched with "birdie"
                         (s.EndsWith("*") && value.StartsWith(s.Substring(0, s.Length - 1), StringComparison.InvariantCultureIgnoreCase))
                         // value "*" matched with "birds*"
                         ||
                         (value.EndsWith("*") && s.StartsWith(value.Substring(0, value.Length - 1), StringComparison.InvariantCultureIgnoreCase))
                     )
            );
            return !string.IsNullOrWhiteSpace(first_pass);
        }

        /// <summary>
        ///     Randomly shuffle a given enumerable.
        /// </summary>
        public static IEnumerable<T> TruffleShuffle<T>(this IEnumerable<T> source) {
            var random = new Random();
            // The whole source is buffered on the first MoveNext, not at the call.
            var buffer = source.ToList();
            for (var cycle = 0; cycle < buffer.Count; ++cycle) {
                var pick = random.Next(cycle, buffer.Count);
                yield return buffer[pick];
                // The element at cycle moves into the picked slot, so slots after cycle hold only
                // unyielded elements and each element is yielded once.
                buffer[pick] = buffer[cycle];
            }
        }


        /// <summary>
        ///     Poll the queue until an item can be dequeued or the timeout elapses.
        /// </summary>
        public static async Task<T> DequeueAsync<T>(
            this ConcurrentQueue<T> queue,
            TimeSpan? timeout = null,
            TimeSpan? delay = null
        ) where T : class {
            // Every failure, including the timeout below, leaves through WrapException.Create.
            try {
                var item = default(T);
                if (!timeout.HasValue) {
                    timeout = TimeSpan.FromMinutes(2);
                }
                if (!delay.HasValue) {
                    delay = TimeSpan.FromMilliseconds(1);
                }
                var time_begin = DateTime.UtcNow;
                // The queue is tried at least once, even with a zero timeout.
                do {
                    if (queue.TryDequeue(out item)) { 
                        return item;
                    }
                    // Whole milliseconds only: a delay under 1 ms becomes Task.Delay(0).
                    await Task.Delay((int) delay.Value.TotalMilliseconds).DropContext();
                } while ((DateTime.UtcNow - time_begin) <= timeout.Value);
                throw new TimeoutException("Timed out trying to get item from queue");
            }
            catch (Exception error) {
                throw WrapException.Create(error);
            }
        }


        /// <summary>
        ///     Allow us to use any given comparer as an equality comparer.
        /// </summary>
        public sealed class EqualityComparer<T> : IEqualityComparer<T> {
            /// <summary>
            /// Equality means Compare returns 0; the constant hash puts every item in one bucket,
            /// so hash lookups compare linearly.
            /// </summary>
            private readonly IComparer<T> _comparer;

            public EqualityComparer(IComparer<T> comparer) {
                _comparer = comparer;
            }

            public bool Equals(T lhs, T rhs) {
                return _comparer.Compare(lhs, rhs) == 0;
            }

            public int GetHashCode(T item) {
                // items that the comparer finds equal must hash alike, whatever their own hash codes
                return 0;
            }
        }
    }
}
