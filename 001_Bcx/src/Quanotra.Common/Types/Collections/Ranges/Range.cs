/*
 * Models sets of integers as half-open intervals [Begin..End) over Inty, which also carries
 * positive and negative infinity, and offers parsing, factories and set operations on them. Parse
 * splits comma-separated text into elements that are either a single number or an a..b interval
 * with optional open ends, and CreateElement picks the concrete shape: empty, single point,
 * bounded, half-bounded or infinite. Union, intersection and subtraction flatten ordinary operands
 * into contiguous items and combine them pairwise. MergeItemsArray then folds touching or
 * overlapping items, and ToRange returns Empty, one element or a Set. Empty and Infinity are
 * shared singletons compared by reference, and a null range stands for the wildcard.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quanotra
{
	/// <summary>
	/// Provides factory methods for creating <see cref="IRange"/> instances of different types.
	/// 
	/// Examples:
	///   "Item{5,8}.Subtract(Item{6})"   is   "{5, 7}"
	///   "Item{5,8}.Intersect(Item{6})"  is   "{6}"
	///   "Item{5,8}.Add(Item{3})"        is   "{3, 5, 6, 7}"
	///
	///   "*"                                                ('*' matches any range)
	///   "{}"                                               (empty range)
	/// </summary>
	public static partial class Range
	{
		/// <summary>
		/// Single shared instance; IsInfinite and the Contains(Infinity) checks in the merge
		/// helpers compare against it.
		/// </summary>
		private static readonly IRangeElement infinity = new InfinityRange();
		/// <summary>
		/// Single shared instance; EmptyRange.Equals and IsEmpty compare by reference, so every
		/// empty result must be this object.
		/// </summary>
		private static readonly IRangeElement empty = new EmptyRange();

		#region Methods: Parse, Create, Intersect

		/// <summary>
		/// Null gives the wildcard and blank text gives Infinity. For example "1..3, 7" gives
		/// [1..3) and 7, which are merged; "5" gives the point 5 and "..5" gives (-oo..5).
		/// </summary>
		public static IRange Parse(string value)
		{
			if (value == null)
			{
				return null; // wildcard (matches any range)
			}
			if (string.IsNullOrWhiteSpace(value))
			{
				return Infinity;
			}
			var items = value.Trim().Split(','); // cases are separated with commas
			if (items.Length > 1)
			{
				// Several elements may touch or overlap, so they are merged before being returned;
				// a single element is returned as parsed.
				return ParseElements(items).MergeElements();
			}
			return ParseElement(items[0]);
		}

		/// <summary>
		/// Infinite values are rejected. Inty.MaxValue yields the left-bounded [MaxValue..oo)
		/// rather than a single point.
		/// </summary>
		public static IRange Create(Inty value)
		{
			if (value.IsInfinity)
			{
				throw new ArgumentOutOfRangeException();
			}
			if (value == Inty.MaxValue)
			{
				return new LeftBounded(value);
			}
			return new Degenerated(value);
		}

		/// <summary>
		/// End is exclusive: Create(3, 4) is the point 3, Create(3, 7) is [3..7) and Create(3, 3)
		/// is Empty.
		/// </summary>
		public static IRange Create(Inty begin, Inty end)
		{
			return CreateElement(begin, end);
		}

		public static IRange Create(params IRange[] ranges)
		{
			return Create(ranges.AsEnumerable());
		}

		public static IRange Create(this IEnumerable<IRange> ranges)
		{
			return ranges.MergeRanges();
		}

		/// <summary>
		/// Recursive fold: the first range is intersected with the intersection of the rest. A
		/// single range is returned unchanged and an empty sequence gives Empty.
		/// </summary>
		public static IRange Intersect(this IEnumerable<IRange> ranges)
		{
			var range = ranges.FirstOrDefault();
			if (range != null)
			{
				var skipped = ranges.Skip(1); // intersect with remainder of list
				if (skipped.Any())
				{
					return range.Intersect(Intersect(skipped));
				}
				return range;
			}
			return Empty;
		}

		#endregion

		#region Properties: Infinity, Empty

		public static IRange Infinity { get { return infinity; } }
		public static IRange Empty { get { return empty; } }

		#endregion

		#region Methods: IsSomething, ToString, GetHashCode

		/// <summary>
		/// The operator == on the interface type compares references, so these two tests only match
		/// the singletons.
		/// </summary>
		public static bool IsEmpty(this IRange value)             { return Empty    == value; }
		public static bool IsInfinite(this IRange value)          { return Infinity == value; }
		/// <summary>
		/// Null is the wildcard that Parse(null) returns; ToStringSafe prints it as "*" and
		/// GetHashCodeSafe hashes it as 0.
		/// </summary>
		public static bool IsWildcard(this IRange value)          { return value == null; }
		public static bool IsBounded(this IRange value)           { return value is Bounded; }
		public static bool IsLeftBounded(this IRange value)       { return value is LeftBounded; }
		public static bool IsRightBounded(this IRange value)      { return value is RightBounded; }
		public static bool IsDegenerated(this IRange value)       { return value is Degenerated; }
		public static bool IsSet(this IRange value)               { return value is Set; }            // more than one
		public static string ToStringSafe(this IRange value)      { return value == null ? "*" : value.ToString(); }
		public static int    GetHashCodeSafe(this IRange value)   { return value == null ? 0   : value.GetHashCode(); }

		#endregion

		#region Methods: CreateElement, ParseElements, ParseElement, ParseValue, NonEmpty, ToRange, MergeRanges, MergeElements, MergeItems

		#region CreateElement

		/// <summary>
		/// Chooses the most specific shape for [begin..end). For example (-oo, 5) gives
		/// RightBounded, (2, 3) gives Degenerated(2) and (2, 6) gives Bounded. Equal finite bounds
		/// give Empty, and end &lt; begin throws.
		/// </summary>
		static IRangeElement CreateElement(Inty begin, Inty end)
		{
			if (end < begin)
			{
				throw new ArgumentOutOfRangeException("end should be >= begin");
			}
			// Equal infinite bounds, such as (+oo, +oo), throw instead of giving Empty.
			if (begin == end)
			{
				if (begin.IsInfinity)
				{
					throw new ArgumentOutOfRangeException();
				}
				return empty;
			}
			if (begin.IsNegativeInfinity)
			{
				if (end.IsPositiveInfinity)
				{
					return infinity;
				}
				return new RightBounded(end);
			}
			if (end.IsPositiveInfinity)
			{
				return new LeftBounded(begin);
			}
			// A width of exactly one is a single point; Bounded's constructor would reject it.
			if (begin == end - 1)
			{
				return new Degenerated(begin);
			}
			return new Bounded(begin, end);
		}

		#endregion

		#region ParseElements, ParseElement, ParseValue

		static IRangeElement[] ParseElements(string[] valueItems)
		{
			return valueItems.Select(valueItem => ParseElement(valueItem)).ToArray();
		}

		/// <summary>
		/// A text containing ".." is split into bounds, and a missing side becomes the matching
		/// infinity, so "3.." is [3..oo). Any other text must be one integer, and int.Parse throws
		/// on anything else.
		/// </summary>
		static IRangeElement ParseElement(string value)
		{
			value = value.Trim();
			if (string.IsNullOrEmpty(value))
			{
				return null;
			}
			// Only the first two pieces are read, so text after a second ".." is ignored.
			var points = value.Split(new[] { ".." }, StringSplitOptions.None);
			if (points.Length > 1)
			{
				var beginInt = ParseValue(points[0]);
				var endInt = ParseValue(points[1]);
				var begin = beginInt.HasValue ? new Inty(beginInt.Value) : Inty.NegativeInfinity;
				var end = endInt.HasValue ? new Inty(endInt.Value) : Inty.PositiveInfinity;
				return CreateElement(begin, end);
			}
			return new Degenerated(int.Parse(points[0].Trim()));
		}

		static int? ParseValue(string value)
		{
			value = value.Trim();
			if (!string.IsNullOrEmpty(value))
			{
				return int.Parse(value);
			}
			return null;
		}

		#endregion

		#region NonEmpty

		/// <summary>
		/// IsEmpty is a reference test, so only the Empty singleton is removed.
		/// </summary>
		static IEnumerable<IRange> NonEmpty(this IEnumerable<IRange> source)
		{
			return source.Where(item => !item.IsEmpty());
		}

		/// <summary>
		/// After removing Empty, every remaining element is expected to be a contiguous item, which
		/// the cast requires.
		/// </summary>
		static IEnumerable<IRangeItem> NonEmpty(this IEnumerable<IRangeElement> source)
		{
			return source.Where(item => !item.IsEmpty()).Cast<IRangeItem>();
		}

		static IEnumerable<IRangeElement> NonNull(this IEnumerable<IRangeElement> source)
		{
			return source.Where(item => item != null);
		}

		#endregion

		#region ToRange, MergeRanges, MergeElements, MergeItems

		/// <summary>
		/// Zero elements give Empty, one element is returned as is, and more are wrapped in a Set.
		/// </summary>
		static IRange ToRange(this IRangeElement[] elements)
		{
			switch (elements.Length)
			{
				case 0: return Empty;
				case 1: return elements[0];
				default: return new Set(elements.Cast<IRangeItem>().ToArray());
			}
		}

		/// <summary>
		/// Empty ranges are dropped first, and Infinity absorbs everything. Otherwise each range is
		/// enumerated, an Item as itself and a Set as its items, and the flat list is merged.
		/// </summary>
		static IRange MergeRanges(this IEnumerable<IRange> ranges)
		{
			ranges = ranges.NonEmpty();
			if (!ranges.Any())
			{
				return Empty;
			}
			if (ranges.Contains(Infinity))
			{
				return Infinity;
			}
			return ranges.Cast<IRangeRegular>().SelectMany(range => range).MergeItems();
		}

		/// <summary>
		/// Infinity absorbs the whole union; the other elements are merged as items.
		/// </summary>
		static IRange MergeElements(this IEnumerable<IRangeElement> elements)
		{
			var items = elements.NonEmpty();
			if (items.Contains(Infinity))
			{
				return Infinity;
			}
			return items.MergeItems();
		}

		static IRange MergeItems(this IEnumerable<IRangeItem> items)
		{
			// ToArray gives MergeItemsArray its own array, which it then overwrites in place.
			return items.ToArray().MergeItemsArray().ToRange();
		}

		/// <summary>
		/// Pairwise union in O(n²): when two items combine into one, the earlier slot is cleared
		/// and the result is stored in the later slot, so it is compared again with the items after
		/// it. For example [1..3), [5..7), [3..5) first becomes null, [5..7), [1..5) and then null,
		/// null, [1..7).
		/// </summary>
		static IRangeElement[] MergeItemsArray(this IRangeItem[] items)
		{
			int mergeCount = 0;
			for (int index = 0; index < items.Length - 1; index++)
			{
				var item1 = items[index];
				if (item1 == null)
				{
					continue;
				}
				for (int index2 = index + 1; index2 < items.Length; index2++)
				{
					var item2 = items[index2];
					if (item2 == null)
					{
						continue;
					}

					var merge = item1.AddItem(item2).ToArray();
					if (merge.Length == 1)
					{
						var element = merge[0];
						// Once the union reaches (-oo, oo), nothing can extend it, so the loop
						// stops and returns it alone.
						if (element.IsInfinite())
						{
							return merge;
						}
						items[index] = null;
						items[index2] = element as IRangeItem;
						++mergeCount;
					}
				}
			}
			// Cleared slots exist only after a merge, so the array is compacted only in that case.
			if (mergeCount != 0) // new elements replaced old ones -> remove replacement remainders
			{
				return items.NonNull().ToArray();
			}
			return items;
		}

		#endregion

		#region IntersectItems, SubtractItems

		/// <summary>
		/// Intersects one item with each item of a range; pairs that do not overlap give null and
		/// are dropped.
		/// </summary>
		static IEnumerable<IRangeElement> IntersectItems(this IRangeItem source, IEnumerable<IRangeItem> items)
		{
			return items.Select(item => source.IntersectItem(item)).NonNull();
		}

		/// <summary>
		/// Subtracts the first item, then recursively subtracts the rest from each remainder. For
		/// example [0..10) minus 3 and [6..8) gives [0..3) and [4..10) first, then [0..3), [4..6)
		/// and [8..10).
		/// </summary>
		static IEnumerable<IRangeElement> SubtractItems(this IRangeItem source, IEnumerable<IRangeItem> items)
		{
			if (items.Any())
			{
				var remainders = source.SubtractItem(items.First()).NonEmpty().ToArray();
				foreach (var element in remainders.SelectMany(item => item.SubtractItems(items.Skip(1))))
				{
					yield return element;
				}
			}
			else
			{
				yield return source;
			}
		}

		#endregion

		#endregion

		#region Elements and Ranges

		/// <summary>
		/// A single contiguous interval; the three pairwise operations are the building blocks for
		/// the range-level Add, Subtract and Intersect.
		/// </summary>
		interface IRangeItem : IRangeElement, IRangeRegular
		{
			IEnumerable<IRangeElement> AddItem(IRangeItem other);
			IEnumerable<IRangeElement> SubtractItem(IRangeItem other);
			IRangeElement IntersectItem(IRangeItem other);
		}

		/// <summary>
		/// Shared base for contiguous intervals over [Begin..End); subclasses supply only their
		/// bounds and may override Contains, ToString and equality.
		/// </summary>
		abstract class Item : IRangeItem
		{
			public abstract Inty Begin { get; }
			public abstract Inty End { get; }

			#region Methods

			#region IRangeElement, IRangeSingular, IRangeRegular

			public virtual Inty ToInt()
			{
				throw new NotSupportedException();
			}
			public virtual bool Contains(int value)
			{
				return Begin <= value && value < End;
			}

			/// <summary>
			/// Empty and Infinity implement IRangeSingular and apply their own rules, so they are
			/// handed the call. Otherwise this item is joined with the other's items and merged.
			/// </summary>
			public virtual IRange Add(IRange other)
			{
				if (other is IRangeSingular)
				{
					return other.Add(this);
				}
				return this.Concat(other as IRangeRegular).MergeItems();
			}

			public virtual IRange Intersect(IRange other)
			{
				if (other is IRangeSingular)
				{
					return other.Intersect(this);
				}
				return IntersectItems(this, other as IRangeRegular).MergeElements();
			}

			/// <summary>
			/// Subtracting an equal range or Infinity leaves nothing, and subtracting Empty leaves
			/// this range unchanged.
			/// </summary>
			public virtual IRange Subtract(IRange other)
			{
				if (Equals(other) || other.IsInfinite())
				{
					return Empty;
				}
				else if (other.IsEmpty())
				{
					return this;
				}
				return SubtractItems(this, other as IRangeRegular).ToArray().ToRange();
			}

			/// <summary>
			/// Orders by End, then by Begin. Empty sorts below every item, and a Set is compared
			/// through its greatest item from Max().
			/// </summary>
			public int CompareTo(IRange other)
			{
				if (Equals(other))
				{
					return 0;
				}
				else if (other.IsEmpty())
				{
					return 1;
				}
				else if (other.IsSet())
				{
					other = (other as Set).Max();
					return CompareTo(other);
				}
				return CompareItem(other as IRangeItem);
			}
			#endregion
			#region object, IEquatable

			public override string ToString()
			{
				return string.Format("[{0}..{1})", Begin, End);
			}

			public override int GetHashCode()
			{
				return Begin.GetHashCode() ^ End.GetHashCode();
			}

			public sealed override bool Equals(object obj)
			{
				return Equals(obj as IRange);
			}

			/// <summary>
			/// Empty and Set decide equality themselves; other shapes are equal when both bounds
			/// match.
			/// </summary>
			public virtual bool Equals(IRange other)
			{
				if (other == null)
				{
					return false;
				}
				else if (other.IsEmpty()
					  || other.IsSet())
				{
					return other.Equals(this);
				}
				else if (Begin == other.Begin
					  && End == other.End)
				{
					return true;
				}
				return false;
			}
			#endregion
			#region IEnumerable

			/// <summary>
			/// Enumerates this item alone, so an Item can be flattened just like a Set.
			/// </summary>
			public IEnumerator<IRangeItem> GetEnumerator()
			{
				return EnumerableEx.Return(this).GetEnumerator();
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}
			#endregion

			#region Sequences

			/// <summary>
			/// Strict &gt; means touching intervals merge: [1..3) and [3..6) give [1..6), while
			/// [1..3) and [4..6) are returned separately.
			/// </summary>
			public IEnumerable<IRangeElement> AddItem(IRangeItem other)
			{
				if (other.Begin > End
				 || Begin > other.End)
				{
					// Ranges are not connected or overlapping: just remember them separately.
					// Note that it is NOT cool to create a set here instead of just two elements (i.e. for each new Set)
					// as this will just kill the performance in big range computations...

					yield return this;
					yield return other;
				}
				else
				{
					var begin = Math.Min(Begin, other.Begin);
					var end = Math.Max(End, other.End);
					yield return CreateElement(begin, end);
				}
			}

			/// <summary>
			/// Overlap must be strict, so [1..3) and [3..5) give null, while [1..5) and [3..8) give
			/// [3..5).
			/// </summary>
			public IRangeElement IntersectItem(IRangeItem other)
			{
				if (other.Begin < End
				 && Begin < other.End)
				{
					var begin = Math.Max(Begin, other.Begin);
					var end = Math.Min(End, other.End);
					return CreateElement(begin, end);
				}
				return null; // no intersection
			}

			/// <summary>
			/// Examples on [0..10): minus [3..5) gives [0..3) and [5..10); minus [7..12) gives
			/// [0..7); minus [-2..4) gives [4..10). A range that covers the whole item yields
			/// nothing.
			/// </summary>
			public IEnumerable<IRangeElement> SubtractItem(IRangeItem other)
			{
				if (other.Begin >= End
				 || Begin >= other.End)
				{
					// The ranges do not overlap at all
					yield return this; // nothing to subtract
				}
				else if (other.Begin > Begin)
				{
					// Subtract increases beginning
					if (other.End < End)
					{
						// Sub-range inside this interval
						yield return CreateElement(Begin, other.Begin); // left side
						yield return CreateElement(other.End, End); // right side
					}
					else
					{
						// Sub-range overlap from right
						yield return CreateElement(Math.Min(Begin, other.Begin), other.Begin);
					}
				}
				else if (other.End < End)
				{
					// Sub-range overlap from left
					yield return CreateElement(Math.Max(Begin, other.End), End);
				}
			}

			/// <summary>
			/// Compares End first and Begin second; it returns 0 only when both match.
			/// </summary>
			int CompareItem(IRangeItem other)
			{
				if (End > other.End)
				{
					return 1;
				}
				if (End == other.End)
				{
					if (Begin > other.Begin)
					{
						return 1;
					}
					if (Begin == other.Begin)
					{
						return 0;
					}
				}
				return -1;
			}
			#endregion

			#endregion
		}

		/// <summary>
		/// Represents an empty range: {}.
		/// </summary>
		sealed class EmptyRange : IRangeElement, IRangeSingular
		{
			#region Methods: IRangeElement, IRangeSingular

			/// <summary>
			/// An empty range has no bounds, so Begin, End and ToInt throw.
			/// </summary>
			public Inty Begin
			{
				get { throw new NotSupportedException(); }
			}

			public Inty End
			{
				get { throw new NotSupportedException(); }
			}

			public Inty ToInt()
			{
				throw new NotSupportedException();
			}

			public bool Contains(int value)
			{
				return false;
			}

			/// <summary>
			/// Empty is the identity of union and absorbs intersection and subtraction.
			/// </summary>
			public IRange Add(IRange other)
			{
				return other;
			}

			public IRange Intersect(IRange other)
			{
				return this;
			}

			public IRange Subtract(IRange other)
			{
				return this;
			}

			/// <summary>
			/// Empty is below every other range.
			/// </summary>
			public int CompareTo(IRange other)
			{
				if (Equals(other))
				{
					return 0;
				}
				return -1;
			}

			public override string ToString()
			{
				return "{}";
			}
			#endregion
			#region object, IEquatable

			public override int GetHashCode()
			{
				return 0;
			}

			public sealed override bool Equals(object obj)
			{
				return Equals(obj as IRange);
			}

			public bool Equals(IRange other)
			{
				return this == other; // only one empty range
			}
			#endregion
		}

		/// <summary>
		/// Represents a bounded range: [a..b).
		/// </summary>
		sealed class Bounded : Item
		{
			readonly Inty begin;
			readonly Inty end;

			/// <summary>
			/// Both bounds must be finite and span at least two values; one value belongs to
			/// Degenerated and open ends to the half-bounded classes.
			/// </summary>
			public Bounded(Inty begin, Inty end)
			{
				if (begin.IsInfinity
				 || end.IsInfinity
				 || end <= begin + 1)
				{
					throw new ArgumentOutOfRangeException();
				}
				this.begin = begin;
				this.end = end;
			}

			#region Overrides of Range

			public override Inty Begin
			{
				get
				{
					return begin;
				}
			}

			public override Inty End
			{
				get
				{
					return end;
				}
			}

			#endregion
		}

		/// <summary>
		/// Represents an degenerated range: {a}.
		/// </summary>
		sealed class Degenerated : Item
		{
			readonly Inty value;

			public Degenerated(Inty value)
			{
				if (value.IsInfinity)
				{
					throw new ArgumentOutOfRangeException();
				}
				this.value = value;
			}

			#region Overrides of Range

			public override Inty Begin
			{
				get
				{
					return value;
				}
			}

			public override Inty End
			{
				get
				{
					// The single point v is stored as [v..v+1), so the interval arithmetic in Item
					// applies unchanged.
					return value + 1;
				}
			}

			public override Inty ToInt()
			{
				return value;
			}
			
			public override bool Contains(int value)
			{
				return this.value == value;
			}

			public override string ToString()
			{
				return value.ToString();
			}

			public override int GetHashCode()
			{
				return value.GetHashCode(); 
			}

			public override bool Equals(IRange other)
			{
				// Only another point can match; the Bounded constructor rules out a one-value
				// Bounded.
				return other is Degenerated && value == (other as Degenerated).value;
			}

			#endregion
		}

		/// <summary>
		/// Represents a left bounded range: [a..oo).
		/// </summary>
		sealed class LeftBounded : Item, IEquatable<IRange>
		{
			readonly Inty begin;

			public LeftBounded(Inty begin)
			{
				if (begin.IsInfinity)
				{
					throw new ArgumentOutOfRangeException();
				}
				this.begin = begin;
			}

			#region Overrides of Range (Base)

			public override Inty Begin
			{
				get
				{
					return begin;
				}
			}

			public override Inty End
			{
				get
				{
					return Inty.PositiveInfinity;
				}
			}

			public override bool Contains(int value)
			{
				// The upper end is positive infinity, so only the lower bound is checked.
				return begin <= value;
			}

			public override string ToString()
			{
				return string.Format("[{0}..oo)", begin);
			}

			public override int GetHashCode()
			{
				return begin.GetHashCode();
			}

			public override bool Equals(IRange other)
			{
				return other is LeftBounded && begin == (other as LeftBounded).begin;
			}
			#endregion
		}

		/// <summary>
		/// Represents a right bounded range: (-oo..b).
		/// </summary>
		sealed class RightBounded : Item
		{
			readonly Inty end;

			public RightBounded(Inty end)
			{
				if (end.IsInfinity)
				{
					throw new ArgumentOutOfRangeException();
				}
				this.end = end;
			}

			#region Overrides of Range

			public override Inty Begin
			{
				get
				{
					return Inty.NegativeInfinity;
				}
			}

			public override Inty End
			{
				get
				{
					return end;
				}
			}

			public override bool Contains(int value)
			{
				// The lower end is negative infinity, so only the exclusive upper bound is
				// checked.
				return value < end;
			}

			public override string ToString()
			{
				return string.Format("(-oo..{0})", end);
			}

			public override int GetHashCode()
			{
				return end.GetHashCode();
			}

			public override bool Equals(IRange other)
			{
				return other is RightBounded && end == (other as RightBounded).end;
			}
			#endregion
		}

		/// <summary>
		/// Represents an infinity range: (-oo, oo).
		/// </summary>
		sealed class InfinityRange : Item, IRangeSingular
		{
			public override Inty Begin
			{
				get
				{
					return Inty.NegativeInfinity;
				}
			}

			public override Inty End
			{
				get
				{
					return Inty.PositiveInfinity;
				}
			}

			public override Inty ToInt()
			{
				throw new NotSupportedException();
			}

			public override bool Contains(int value)
			{
				return true;
			}

			/// <summary>
			/// Union with everything is everything, and intersection with anything gives that other
			/// range. Subtraction keeps Item's behaviour.
			/// </summary>
			public override IRange Add(IRange other)
			{
				return this;
			}

			public override IRange Intersect(IRange other)
			{
				return other;
			}

			public override string ToString()
			{
				return "(-oo, oo)";
			}
		}

		/// <summary>
		/// Represents a set of intervals, which may or may not have common intersections. Does not allow
		/// repeating ranges e.g. {a} And {a} in the same set.
		/// </summary>
		class Set : IRange, IRangeRegular
		{
			/// <summary>
			/// Holds contiguous items from MergeItemsArray, with no check on order or duplicates.
			/// </summary>
			readonly IRangeItem[] items; // arbitrary ranges (could become an InfinityRange?)

			public Set(IRangeItem[] items)
			{
				this.items = items;
			}

			#region Methods: IRange, IRangeRegular

			/// <summary>
			/// A Set has no single pair of bounds, so asking for them throws.
			/// </summary>
			public Inty Begin
			{
				get { throw new InvalidOperationException(); }
			}

			public Inty End
			{
				get { throw new InvalidOperationException(); }
			}

			public Inty ToInt()
			{
				throw new NotSupportedException();
			}

			public bool Contains(int value)
			{
				return items.Any(item => item.Contains(value));
			}

			public IRange Add(IRange other)
			{
				if (other is IRangeSingular)
				{
					return other.Add(this);
				}
				return this.Concat(other as IRangeRegular).MergeItems();
			}

			public IRange Subtract(IRange other)
			{
				if (Equals(other) || other.IsInfinite())
				{
					return Empty;
				}
				else if (other.IsEmpty())
				{
					return this;
				}
				// Subtracts the other range from each item separately and then unions the pieces.
				return items.Select(item => item.Subtract(other)).MergeRanges();
			}

			public IRange Intersect(IRange other)
			{
				if (other is IRangeSingular)
				{
					return other.Intersect(this);
				}
				// Intersects each item with each of the other's items, then merges the overlaps.
				return items.SelectMany(item => IntersectItems(item, other as IRangeRegular)).MergeElements();
			}
			#endregion

			#region object, IEquatable

			public override string ToString()
			{
				return string.Join(", ", items.Select(item => item.ToString()));
			}

			/// <summary>
			/// XOR is order-independent, which matches the order-free comparison in Equals.
			/// </summary>
			public override int GetHashCode()
			{
				// Checksum hash generator
				return items.Aggregate(0, (acc, range) => acc ^ range.GetHashCode());
			}

			public override bool Equals(object obj)
			{
				return Equals(obj as IRange);
			}

			public bool Equals(IRange other)
			{
				var otherSet = other as Set;
				if (otherSet != null)
				{
					if (items.Length == otherSet.items.Length)
					{
						// No checks or order of elements required as they are inserted in order
						// NOTE: the set does *not* check if an element occurs more than once such as in {a, a} 
						// as such tests should never occur in the inserted data.
						// Thus the count number check allows us to do a simplified equality test if
						// each object finds a known identical pattern in the other.
						foreach (var item in items)
						{
							// SingleOrDefault throws if an item matches more than one item of the
							// other set, so items are assumed to be distinct.
							if (otherSet.items.SingleOrDefault(otherItem => item.Equals(otherItem)) == null)
							{
								return false;
							}
						}
						return true;
					}
				}
				return false;
			}

			public int CompareTo(IRange other)
			{
				if (Equals(other))
				{
					return 0;
				}
				// Unequal sets are ordered by their greatest item.
				return this.Max().CompareTo(other);
			}
			#endregion

			#region IEnumerable

			public IEnumerator<IRangeItem> GetEnumerator()
			{
				return items.AsEnumerable().GetEnumerator();
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}
			#endregion
		}
		#endregion
	}
}
