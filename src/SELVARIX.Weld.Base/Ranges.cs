/*
 * Stores a set of integers as a sorted list of half-open ranges [Index, End), so a run of
 * consecutive values costs one entry. Add, Remove and Contains find the run with a binary search
 * whose comparer treats overlapping ranges as equal, then merge or split neighbouring entries in
 * place. Union, intersection and difference with another Ranges go through SetSorted, a merge walk
 * over both lists that rebuilds this list through Append. Reset and Append keep touching runs
 * merged, and Equals compares the lists entry by entry.
 */
namespace SELVARIX.Weld.Base {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Runtime.Serialization;
	using System.Runtime.Serialization.Json;

	[Serializable]
	[DataContract(Name = "Ranges")]
	public class Ranges : ISet<int>, ICloneable {
		/// <summary>
		/// Kept in ascending order with gaps between entries by Reset, Add, Remove and Append; the
		/// BinarySearch calls in Add, Remove and Contains depend on that order.
		/// </summary>
		[DataMember]
		protected readonly List<Range> _ranges;

		public Ranges() {
			_ranges = new List<Range>();
		}

		public Ranges(Int32 index, Int32 count) : this() {
			_ranges.Add(new Range(index, count));
		}

		public Ranges(IEnumerable<int> items) : this() {
			Reset(items);
		}

		/// <summary>
		/// Values must arrive strictly ascending. A value equal to the current run's End extends
		/// the run, and a larger value closes it and starts a new one. A duplicate or smaller value
		/// throws InvalidOperationException. Example: 1, 2, 3, 7 gives [1:4) and [7:8).
		/// </summary>
		public void Reset(IEnumerable<int> items) {
			_ranges.Clear();

			Range? range = default(Range?);
			foreach (int item in items) {
				if (!range.HasValue) {
					range = new Range(item, 1);
				} else if (item == range.Value.End) {
					range = range.Value.ConsolidateAfter(1);
				} else if (item > range.Value.End) {
					_ranges.Add(range.Value);
					range = new Range(item, 1);
				} else {
					throw new InvalidOperationException();
				}
			}

			if (range.HasValue) {
				_ranges.Add(range.Value);
			}
		}

		private Ranges(List<Range> ranges) {
			_ranges = ranges;
		}

		/// <summary>
		/// Range is a struct, so copying the list copies every range and the clone shares no state
		/// with this set.
		/// </summary>
		public Ranges Clone() {
			return new Ranges(new List<Range>(this._ranges));
		}

		object ICloneable.Clone() {
			return this.Clone();
		}

		public override string ToString() {
			return "{" + string.Join(",", _ranges) + "}";
		}


		public override bool Equals(object obj) {
			var that = obj as Ranges;
			if (that != null) {
				var lhs = this;
				return lhs._ranges.SequenceEqual(that._ranges);
			} else {
				return false;
			}
		}

		/// <summary>
		/// XOR of the per-range hashes, so equal range sequences give equal hashes, matching
		/// Equals.
		/// </summary>
		public override int GetHashCode() {
			return _ranges.Select(range => range.GetHashCode()).Aggregate(0, (lhs, rhs) => lhs ^ rhs);
		}

		/// <summary>
		/// A zero or negative count leaves the set empty instead of storing a range.
		/// </summary>
		public void Reset(Int32 index, Int32 count) {
			_ranges.Clear();

			if (count > 0) {
				_ranges.Add(new Range(index, count));
			}
		}

		public int Minimum {
			get {
				var first = _ranges.First();
				var result = first.Index;
				return result;
			}
		}

		/// <summary>
		/// End is exclusive, hence the minus one: a last range [5:8) gives 7. Like Minimum, this
		/// throws InvalidOperationException on an empty set.
		/// </summary>
		public int Maximum {
			get {
				var last = _ranges.Last();
				var result = last.End - 1;
				return result;
			}
		}

		/// <summary>
		/// BinarySearch with a one-value probe returns the index of the range holding item, or the
		/// complement of the insertion point. On a miss, item may touch the previous range's End or
		/// the next range's Index, and touching both joins the two ranges. Example: [1:4),[5:8)
		/// plus 4 gives [1:8), while [1:4),[6:8) plus 5 gives [1:4),[5:8).
		/// </summary>
		public bool Add(int item) {
			int pos = _ranges.BinarySearch(new Range(item, 1), _comparer);

			if (pos < 0) {
				pos = ~pos;

				int last_index = pos - 1;
				Boolean last_consolidatable = (last_index >= 0) && (_ranges[last_index].End == item);
				Boolean next_consolidatable = (pos < _ranges.Count) && ((item + 1) == _ranges[pos].Index);

				if (next_consolidatable && last_consolidatable) {
					_ranges[last_index] = _ranges[last_index].ConsolidateAfter(_ranges[pos].Count + 1);
					_ranges.RemoveAt(pos);
				} else if (last_consolidatable) {
					_ranges[last_index] = _ranges[last_index].ConsolidateAfter();
				} else if (next_consolidatable) {
					_ranges[pos] = _ranges[pos].ConsolidateBefore();
				} else {
					var next = new Range(item, 1);
					_ranges.Insert(pos, next);
				}

				return true;
			} else {
				return false;
			}
		}

		public static Ranges Union(Ranges lhs, Ranges rhs) {
			var result = lhs.Clone();
			result.UnionWith(rhs);
			return result;
		}

		public static Ranges Intersect(Ranges lhs, Ranges rhs) {
			var result = lhs.Clone();
			result.IntersectWith(rhs);
			return result;
		}

		public static Ranges Except(Ranges lhs, Ranges rhs) {
			var result = lhs.Clone();
			result.ExceptWith(rhs);
			return result;
		}

		/// <summary>
		/// Read-only wrapper over the live list, so it reflects later changes to this set.
		/// </summary>
		public ICollection<Range> Compressed {
			get {
				return new ReadOnlyCollection<Range>(_ranges);
			}
		}

		/// <summary>
		/// A range starting exactly at the last End merges with it, and one starting later is
		/// added. One starting before the last End throws InvalidOperationException. SetSorted
		/// builds its output only through this method.
		/// </summary>
		public void Append(Range range) {
			if (_ranges.Count > 0) {
				var last = _ranges[_ranges.Count - 1];
				if (last.End == range.Index) {
					_ranges[_ranges.Count - 1] = new Range(last.Index, last.Count + range.Count);
				} else if (range.Index > last.End) {
					_ranges.Add(range);
				} else {
					throw new InvalidOperationException();
				}
			} else {
				_ranges.Add(range);
			}
		}

		/// <summary>
		/// Moves index by count inside the current range. On reaching that range's End it steps to
		/// the next range and sets index to its start, returning false once the list is exhausted.
		/// Both arguments are ref because List&lt;Range&gt;.Enumerator is a struct and a copy would
		/// not advance.
		/// </summary>
		private static bool _Advance(ref List<Range>.Enumerator enumerator, ref int index, int count) {
			index += count;
			var end = enumerator.Current.End;
			if (index < end) {
				return true;
			} else if (index == end) {
				var result = enumerator.MoveNext();
				if (result) {
					index = enumerator.Current.Index;
				}
				return result;
			} else {
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Cuts this set's ranges (lhs) and rhs_list into pieces lying only in lhs, in both, or
		/// only in rhs, and appends the pieces whose flag is set. UnionWith passes all three flags,
		/// IntersectWith only yield_eq and ExceptWith only yield_lt. Example: lhs [0:5) and rhs
		/// [3:8) give [0:3), [3:5) and a leftover [5:8); a union appends all three, which Append
		/// merges into [0:8).
		/// </summary>
		public void SetSorted(List<Range> rhs_list, Boolean yield_lt, Boolean yield_eq, Boolean yield_gt) {
			// The old ranges are copied because Append writes into _ranges. If rhs_list is this
			// same list, it has just been cleared, so the copy stands in for it.
			var lhs_list = new List<Range>(this._ranges);
			_ranges.Clear();

			var lhs = lhs_list.GetEnumerator();
			var rhs = (rhs_list == _ranges ? lhs_list : rhs_list).GetEnumerator();

			var lhs_index = int.MinValue + 1;
			var rhs_index = int.MinValue + 1;

			var lhs_valid = lhs.MoveNext();
			var rhs_valid = rhs.MoveNext();
			if (lhs_valid) {
				lhs_index = lhs.Current.Index;
			}
			if (rhs_valid) {
				rhs_index = rhs.Current.Index;
			}

			if (lhs_valid && rhs_valid) {
				while (true) {
					if (lhs_index < rhs_index) {
						// lhs starts first, so the piece ends at whichever comes first: the end of
						// the lhs range or the start of rhs.
						var count_next = Math.Min(lhs.Current.End, rhs_index) - lhs_index;
						if (yield_lt) {
							Append(new Range(lhs_index, count_next));
						}

						lhs_valid = _Advance(ref lhs, ref lhs_index, count_next);
						if (lhs_valid) {
						} else {
							break;
						}
					} else if (lhs_index == rhs_index) {
						// Both sides start at the same value; the shared piece ends where the
						// shorter range ends, and both sides advance past it.
						var count_next = Math.Min(lhs.Current.End, rhs.Current.End) - lhs_index;
						if (yield_eq) {
							Append(new Range(lhs_index, count_next));
						}

						lhs_valid = _Advance(ref lhs, ref lhs_index, count_next);
						rhs_valid = _Advance(ref rhs, ref rhs_index, count_next);
						if (!lhs_valid) {
							break;
						} else if (rhs_valid) {
						} else {
							break;
						}
					} else {
						var count_next = Math.Min(rhs.Current.End, lhs_index) - rhs_index;
						if (yield_gt) {
							Append(new Range(rhs_index, count_next));
						}

						rhs_valid = _Advance(ref rhs, ref rhs_index, count_next);
						if (!rhs_valid) {
							break;
						}
					}
				}
			}
			//
			//	Yield anything left over in lhs
			//
			if (yield_lt) {
				if (lhs_valid) {
					int count_next;
					do {
						count_next = lhs.Current.End - lhs_index;
						Append(new Range(lhs_index, count_next));
					} while (_Advance(ref lhs, ref lhs_index, count_next));
				}
			}
			//
			//	Yield anything left over in rhs
			//
			if (yield_gt) {
				if (rhs_valid) {
					int count_next;
					do {
						count_next = rhs.Current.End - rhs_index;
						Append(new Range(rhs_index, count_next));
					} while (_Advance(ref rhs, ref rhs_index, count_next));
				}
			}
		}

		/// <summary>
		/// Any other sequence removes its values one by one, ignoring values not in the set.
		/// </summary>
		public void ExceptWith(IEnumerable<int> other) {
			var u = other as Ranges;
			if (u != null) {
				this.SetSorted(u._ranges, true, false, false);
			} else {
				//
				//	Not the optimal implementation, but...
				//
				foreach (var item in other) {
					Remove(item);
				}
			}
		}

		public void IntersectWith(IEnumerable<int> other) {
			var u = other as Ranges;
			if (u != null) {
				this.SetSorted(u._ranges, false, true, false);
			} else {
				throw new NotImplementedException();
			}
		}

		public bool IsProperSubsetOf(IEnumerable<int> other) {
			throw new NotImplementedException();
		}

		public bool IsProperSupersetOf(IEnumerable<int> other) {
			throw new NotImplementedException();
		}

		public bool IsSubsetOf(IEnumerable<int> other) {
			throw new NotImplementedException();
		}

		public bool IsSupersetOf(IEnumerable<int> other) {
			throw new NotImplementedException();
		}

		public bool Overlaps(IEnumerable<int> other) {
			throw new NotImplementedException();
		}

		public bool SetEquals(IEnumerable<int> other) {
			throw new NotImplementedException();
		}

		public void SymmetricExceptWith(IEnumerable<int> other) {
			throw new NotImplementedException();
		}

		/// <summary>
		/// Any other sequence is added value by value, so it need not be sorted or free of
		/// duplicates.
		/// </summary>
		public void UnionWith(IEnumerable<int> other) {
			var u = other as Ranges;
			if (u != null) {
				this.SetSorted(u._ranges, true, true, true);
			} else {
				//
				//	Not the optimal implementation, but...
				//
				foreach (var item in other) {
					this.Add(item);
				}
			}
		}

		void ICollection<int>.Add(int item) {
			this.Add(item);
		}

		public void Clear() {
			_ranges.Clear();
		}

		public bool Contains(int item) {
			var r = new Range(item, 1);
			int pos = _ranges.BinarySearch(r, _comparer);
			var result = pos >= 0;
			return result;
		}

		public void CopyTo(int[] array, int arrayIndex) {
			foreach (int item in this) {
				array[arrayIndex] = item;
				arrayIndex++;
			}
		}

		public int Count {
			get {
				var result = _ranges.Sum(range => range.Count);
				return result;
			}
		}

		public bool IsReadOnly {
			get {
				return false;
			}
		}

		/// <summary>
		/// Splits the range holding item into the parts before and after it and drops an empty
		/// part. Example: removing 4 from [2:7) leaves [2:4) and [5:7). The lower part is inserted
		/// before the upper one so the list stays ordered.
		/// </summary>
		public bool Remove(int item) {
			int pos = _ranges.BinarySearch(new Range(item, 1), _comparer);

			if (pos >= 0) {
				var curr = _ranges[pos];
				var before_count = item - curr.Index;
				var after_count = curr.Count - before_count - 1;
				if (after_count > 0) {
					_ranges[pos] = new Range(item + 1, after_count);
				} else {
					_ranges.RemoveAt(pos);
				}
				if (before_count > 0) {
					_ranges.Insert(pos, new Range(curr.Index, before_count));
				}
				return true;
			} else {
				return false;
			}
		}

		/// <summary>
		/// Expands the ranges lazily in ascending order. Changing the set during enumeration makes
		/// the List enumerator throw.
		/// </summary>
		public IEnumerator<Int32> GetEnumerator() {
			foreach (var range in _ranges) {
				var end = range.Index + range.Count;
				for (int index = range.Index; index < end; ++index) {
					yield return index;
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return this.GetEnumerator();
		}

		[Serializable]
		public struct Range {
			public Int32 Index;

			public Int32 Count;

			public Range(Int32 index, Int32 count = 1) {
				if (count < 0) {
					throw new ArgumentException("count");
				}

				Index = index;
				Count = count;
			}

			public override string ToString() {
				return string.Format("[{0}:{1})", Index, Index + Count);
			}

			public override bool Equals(object obj) {
				if (obj is Range) {
					Range that = (Range)obj;
					var lhs = this;
					var result = (lhs.Index == that.Index) && (lhs.Count == that.Count);
					return result;
				} else {
					return false;
				}
			}

			public override int GetHashCode() {
				var result = (this.Index ^ this.Count);
				return result;
			}

			public Int32 End {
				get {
					var result = this.Index + this.Count;
					return result;
				}
			}

			/// <summary>
			/// ConsolidateAfter grows the range at its high end. ConsolidateBefore moves Index down
			/// one and grows Count, so End stays fixed.
			/// </summary>
			public Range ConsolidateAfter(int count = 1) {
				return new Range(this.Index, this.Count + count);
			}

			public Range ConsolidateBefore() {
				return new Range(this.Index - 1, this.Count + 1);
			}
		}

		protected static readonly IComparer<Range> _comparer = new Comparer();

		/// <summary>
		/// Reports 0 for any overlap, which lets BinarySearch with a one-value probe find the
		/// stored range containing that value.
		/// </summary>
		protected sealed class Comparer : IComparer<Range> {
			public Int32 Compare(Range lhs, Range rhs) {
				if (lhs.End <= rhs.Index) {
					return -1;
				} else if (lhs.Index >= rhs.End) {
					return 1;
				} else {
					return 0;
				}
			}
		}
	}
}
