/*
 * Exercises the library's file helpers, the function form of RetryWithBackoffStrategy,
 * SubstringSafe, wildcard matching, Indent, Inty, TimeSpan.Format and the exception flattening and
 * formatting helpers. The file test works inside a TempDir that is disposed at the end. The other
 * tests check pure results case by case.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Quanotra.Tests.Library
{
	public class FileAndStringTests
	{
		[Fact]
		public void FilesAreCreatedCopiedMovedAndDeletedSafely()
		{
			using (var temp = new TempDir())
			{
				// CreateSafe creates the file on disk, so the returned FileInfo already reports
				// that it exists.
				var file = new FileInfo(temp["a.txt"]).CreateSafe();
				Assert.True(file.Exists);
				File.WriteAllText(file.FullName, "A");

				// The target is a directory under temp that has not been created yet, and the copy
				// still arrives there with its content.
				var copy = file.CopySafe(new DirectoryInfo(temp["new"]), false);
				Assert.Equal("A", File.ReadAllText(copy.FullName));
				File.WriteAllText(temp["b.txt"], "B");

				// The move onto the copy's path, with the flag true, replaces the existing file
				// and removes the source.
				var moved = new FileInfo(temp["b.txt"]).MoveSafe(copy.FullName, true);
				Assert.Equal("B", File.ReadAllText(moved.FullName));
				Assert.False(File.Exists(temp["b.txt"]));
				// Moving a file that does not exist neither throws nor touches the target, which
				// still holds "B".
				new FileInfo(temp["missing.txt"]).MoveSafe(moved.FullName, true);
				Assert.Equal("B", File.ReadAllText(moved.FullName));

				Assert.False(moved.DeleteSafe().Exists);
				// EnsureExists creates both nested levels, c and d, in one call.
				Assert.True(new DirectoryInfo(temp.Info.GetSubpath("c/d")).EnsureExists().Exists);
			}
		}

		[Fact]
		public void RetryTriesAgainOnlyForRetryableErrorsAndRethrowsTheLast()
		{
			var attempts = 0;
			// Attempts 1 and 2 throw IOException, and the third returns 3.
			Func<int> flaky = () => ++attempts < 3 ? throw new IOException("attempt " + attempts) : attempts;

			// Up to five attempts are allowed with a 1 ms base delay, so the third attempt's
			// success is returned.
			Assert.Equal(3, FunctionalExtensions.RetryWithBackoffStrategy(flaky, 5, TimeSpan.FromMilliseconds(1), null, e => e is IOException));

			attempts = 0;
			// With only two attempts, the second failure is rethrown ("attempt 2"), not the first.
			Assert.Equal("attempt 2", Assert.Throws<IOException>(() => FunctionalExtensions.RetryWithBackoffStrategy(flaky, 2, TimeSpan.FromMilliseconds(1), null, e => e is IOException)).Message);

			attempts = 0;
			// When the retry predicate rejects every error, the first failure is thrown at once,
			// after a single attempt.
			Assert.Throws<IOException>(() => FunctionalExtensions.RetryWithBackoffStrategy(flaky, 5, TimeSpan.FromMilliseconds(1), null, e => false));
			Assert.Equal(1, attempts);

			attempts = 0;
			// When a translator is given, the first attempt's error comes back as the translated
			// ApplicationException and no second attempt is made, even though the original
			// IOException matches the predicate.
			var business = Assert.Throws<ApplicationException>(() => FunctionalExtensions.RetryWithBackoffStrategy(flaky, 5, TimeSpan.FromMilliseconds(1), e => new ApplicationException(e.Message), e => e is IOException));
			Assert.Equal("attempt 1", business.Message);
		}

		/// <summary>
		/// A negative offset with a long length clips to the whole string. A zero length gives "".
		/// An offset past the end, a negative length or null text gives null.
		/// </summary>
		[Theory]
		[InlineData("abc", -1, 10, "abc")]
		[InlineData("abc", 1, 0, "")]
		[InlineData("abc", 5, 1, null)]
		[InlineData("abc", 1, -1, null)]
		[InlineData(null, 0, 1, null)]
		public void SubstringSafeClipsToTheString(string text, int offset, int length, string expected)
		{
			Assert.Equal(expected, text.SubstringSafe(offset, length));
		}

		[Fact]
		public void SubstringOfPiecesSkipsEmptyOnes()
		{
			// Null and empty pieces are skipped, so offset 3 lands in "cde" of the joined "abcde";
			// for this case the reported index is 1.
			Assert.Equal("de", new[] { "ab", null, "", "cde" }.SubstringSafe(3, 2, out var index));
			Assert.Equal(1, index);
			// An offset equal to the total length leaves nothing to take, so the result is null.
			Assert.Null(new[] { "ab" }.SubstringSafe(2, 1));
		}

		[Theory]
		[InlineData("alp*.txt", "alpha.txt ALPHA2.TXT")]
		[InlineData("?eta.*", "beta.xml")]
		[InlineData("a+b", "")]
		public void WildcardsMatchWholeNamesIgnoringCase(string wildcard, string expected)
		{
			// Matching covers whole names and ignores case, so "?eta.*" does not match
			// "xbeta.xml". The "+" is taken literally, so "a+b" matches nothing, not even "aab".
			var names = new[] { "alpha.txt", "beta.xml", "ALPHA2.TXT", "aab", "xbeta.xml" };

			Assert.Equal(expected, string.Join(" ", names.BestMatches(wildcard.Wildcard2RegexPattern(true, true))));
		}

		[Fact]
		public void IndentPrefixesEveryLineByLevel()
		{
			// Two increments give four spaces, so each level adds two spaces to every line.
			var twice = Indent.Zero.Increment().Increment();

			Assert.Equal("    a\n    b", "a\nb".Indent(twice));
			Assert.Equal("a\nb", "a\nb".Indent(Indent.Zero));
			// Decrementing back down returns the shared Zero instance, and Zero itself cannot be
			// decremented.
			Assert.Same(Indent.Zero, twice.Decrement().Decrement());
			Assert.Throws<InvalidOperationException>(() => Indent.Zero.Decrement());
			Assert.Equal("a, b", Indent.None.Increment().Join(new[] { "a", "b" }));
		}

		[Fact]
		public void IntyReservesItsEndsForTheInfinities()
		{
			// Inty.MaxValue is one below int.MaxValue because the top value stands for +oo. That
			// is why a single-value range at MaxValue prints with an infinite end.
			Assert.Equal("[2147483646..oo)", Range.Create(Inty.MaxValue).ToString());
			Assert.True(((Inty) (Inty.MaxValue + 1)).IsPositiveInfinity);
			Assert.True(Inty.MinValue > Inty.NegativeInfinity && new Inty(3).Equals(3));
		}

		[Theory]
		[InlineData(36 * 60, "1.5[day]")]
		[InlineData(-120, "-2.0[hour]")]
		[InlineData(3, "3.0[mn]")]
		[InlineData(0.25, "15.0 [s]")]
		[InlineData(0.0001, "6.0[ms]")]
		[InlineData(0.00000001, "1[us]")]
		public void FormatPicksTheLargestWholeUnit(double minutes, string expected)
		{
			// Minutes are converted to rounded ticks. Format always pads its result to 10
			// characters. For example, 0.0001 minute is 0.006 s, shown as "6.0[ms]".
			var time = TimeSpan.FromTicks((long) Math.Round(minutes * TimeSpan.TicksPerMinute));

			Assert.Equal(10, time.Format().Length);
			Assert.Equal(expected, time.Format().Trim());
		}

		[Fact]
		public void ExceptionsFlattenAndFormatAsATree()
		{
			var error = new AggregateException("all", new InvalidOperationException("one", new ArgumentException("inner")), new IOException("two"));

			// FlattenEx returns only the aggregate's two direct inner exceptions, while Exceptions
			// walks all four, including the aggregate itself and the nested ArgumentException.
			Assert.Equal(new[] { typeof(InvalidOperationException), typeof(IOException) }, error.FlattenEx().Select(e => e.GetType()));
			Assert.Equal(4, error.Exceptions().Count());
			Assert.Equal(new[] { "System.InvalidOperationException: one", "System.IO.IOException: two" }, error.FormatMessages());

			// Carriage returns are removed so the split works on either line ending. The third
			// line is the nested inner exception, indented by four spaces.
			var lines = error.FormatMessageTree().Replace("\r", string.Empty).Split('\n');
			Assert.Equal("    System.ArgumentException: inner", lines[2]);
			Assert.Equal("[System.IO.IOException: two]", error.FormatMessageFlat("[{0}]").Replace("\r", string.Empty).Split('\n')[1]);
		}
	}
}
