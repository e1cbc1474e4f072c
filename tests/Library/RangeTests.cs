/*
 * Tests Range parsing, set operations, ordering and equality through the text notation. "a..b" is
 * the half-open [a..b), a one-value range prints as its number, lists are comma-separated, "oo" is
 * an unbounded end, "{}" is empty, blank text means everything and null prints "*". The local
 * Parse helper maps "{}" to Range.Empty, so data rows can name the empty range while "" still
 * means the unbounded one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Quanotra.Tests.Library
{
	public class RangeTests
	{
		[Fact]
		public void RangesBuildAddIntersectAndCompare()
		{
			var range = Range.Parse("5..8");

			// "5..8" holds 5, 6 and 7, so removing 6 leaves the two single values 5 and 7.
			Assert.Equal("5, 7", range.Subtract(Range.Create(6)).ToString());
			Assert.Equal("6", range.Intersect(Range.Create(6)).ToString());

			// Adding 3 makes a set of 3, 5, 6 and 7 that leaves out 4 and 8.
			var added = range.Add(Range.Create(3));
			Assert.True(added.IsSet());
			Assert.True(added.Contains(3) && added.Contains(7) && !added.Contains(4) && !added.Contains(8));
			Assert.True(added.Equals(Range.Parse("3, 5..8")));
			// Comparison goes by end first: [5..8) ends at 8, which is after 4.
			Assert.True(range.CompareTo(Range.Create(2, 4)) > 0);

			// Adjacent single values merge into one interval, so 1, 2 and 3 become [1..4).
			Assert.Equal("[1..4)", Range.Create(Range.Create(1), Range.Create(2), Range.Create(3)).ToString());
			// Intersecting [1..10), [5..20) and [7..30) keeps only the common part, [7..10).
			Assert.Equal("[7..10)", new[] { Range.Create(1, 10), Range.Create(5, 20), Range.Create(7, 30) }.Intersect().ToString());
		}

		/// <summary>
		/// Rows show that "5..6" holds only 5, that overlapping "1..3" and "3..5" merge into
		/// [1..5), and that a repeated value collapses to one.
		/// </summary>
		[Theory]
		[InlineData("5..8", "[5..8)")]
		[InlineData("..5", "(-oo..5)")]
		[InlineData("5..", "[5..oo)")]
		[InlineData("5..6", "5")]
		[InlineData(" ", "(-oo, oo)")]
		[InlineData(null, "*")]
		[InlineData("1..3, 7, 3..5", "7, [1..5)")]
		[InlineData("1, 1", "1")]
		public void ParseReadsHalfOpenIntervalsAndMergesLists(string text, string expected)
		{
			Assert.Equal(expected, Range.Parse(text).ToStringSafe());
		}

		/// <summary>
		/// For example, "1..10" minus "2, 5..7" leaves 1, [3..5) and [7..10). Adding the unbounded
		/// "" gives everything, and intersecting with it changes nothing.
		/// </summary>
		[Theory]
		[InlineData("1..3", '+', "3..5", "[1..5)")]
		[InlineData("5..8", '+', "3", "[5..8), 3")]
		[InlineData("1, 9", '+', "", "(-oo, oo)")]
		[InlineData("{}", '+', "4", "4")]
		[InlineData("4", '+', "{}", "4")]
		[InlineData("1..10", '-', "2, 5..7", "1, [3..5), [7..10)")]
		[InlineData("1..4, 6..9", '-', "2, 7", "1, 3, 6, 8")]
		[InlineData("5..8", '-', "1..6", "[6..8)")]
		[InlineData("5..8", '-', "7..20", "[5..7)")]
		[InlineData("5..8", '-', "1..20", "{}")]
		[InlineData("5..8", '-', "", "{}")]
		[InlineData("", '-', "5..8", "(-oo..5), [8..oo)")]
		[InlineData("1..10", '*', "2, 5..7", "2, [5..7)")]
		[InlineData("1, 3", '*', "6", "{}")]
		[InlineData("4", '*', "{}", "{}")]
		[InlineData("", '*', "1, 9", "1, 9")]
		[InlineData("1, 9", '*', "", "1, 9")]
		public void AddSubtractAndIntersectFollowTheSets(string left, char operation, string right, string expected)
		{
			var a = RangeTests.Parse(left);
			var b = RangeTests.Parse(right);
			var result = operation == '+' ? a.Add(b) : operation == '-' ? a.Subtract(b) : a.Intersect(b);

			Assert.Equal(expected, result.ToString());
		}

		[Fact]
		public void OrderIsByEndThenBeginAndEqualityIgnoresHowARangeWasBuilt()
		{
			var ranges = new[] { "1, 9", "2..4", "{}", "5", "1..4" }.Select(RangeTests.Parse);

			// Sorted by end and then by begin: {} comes first, [1..4) comes before [2..4) because
			// they share end 4, then 5 (end 6), then "1, 9" (end 10).
			Assert.Equal("{} [1..4) [2..4) 5 1, 9", string.Join(" ", ranges.OrderBy(r => r, Comparer<IRange>.Default)));
			Assert.True(Range.Parse("1, 9").Equals(Range.Parse("9, 1")));
			// Equality compares the values held: Create(5, 7) holds 5 and 6, so it equals "5, 6"
			// but not "5, 7".
			Assert.True(Range.Create(5, 6).Equals(Range.Create(5)));
			Assert.True(Range.Create(5, 7).Equals(Range.Parse("5, 6")));
			Assert.False(Range.Create(5, 7).Equals(Range.Parse("5, 7")));
		}

		[Fact]
		public void InvalidBoundsAreRefused()
		{
			// These are refused: a begin after the end, a single value at +oo, and a bound that is
			// not a number.
			Assert.Throws<ArgumentOutOfRangeException>(() => Range.Create(5, 3));
			Assert.Throws<ArgumentOutOfRangeException>(() => Range.Create(Inty.PositiveInfinity));
			Assert.Throws<FormatException>(() => Range.Parse("a..3"));
		}

		static IRange Parse(string text)
		{
			// Range.Empty is used for "{}" so that rows can name the empty range directly.
			return text == "{}" ? Range.Empty : Range.Parse(text);
		}
	}
}
