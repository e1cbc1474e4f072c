using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System;

namespace Quanotra
{
	public static class StringExtensions
	{
		/// <summary>
		/// Enum.Parse throws on null or unknown names. It also accepts numeric strings and
		/// comma-separated flag names.
		/// </summary>
		public static T ToEnum<T>(this string value, bool ignoreCase = false)
		{
			return (T)Enum.Parse (typeof (T), value, ignoreCase);
		}

		public static readonly char[] WildCards = new[] { '*', '?' };

		/// <summary>
		/// Indent.Zero and whitespace-only text come back unchanged.
		/// </summary>
		public static string Indent(this string self, IIndent indent)
		{
			if (indent == Quanotra.Indent.Zero || string.IsNullOrWhiteSpace (self))
			{
				return self;
			}
			// With Multiline every line gets the prefix, including empty lines between other
			// lines.
			return Regex.Replace (self, @"(^.*$)", indent.ToString () + "$1", RegexOptions.Multiline);
		}

		public static string SubstringSafe(this string self, int offset)
		{
			return self == null
				? null
				: self.SubstringSafeRaw (offset, self.Length - offset);
		}

		public static string SubstringSafe(this string self, int offset, int length)
		{
			return self == null
				? null
				: self.SubstringSafeRaw (offset, length);
		}

		public static string SubstringSafe(this IEnumerable<string> self, int offset, int length)
		{
			int _;
			return self.SubstringSafe (offset, length, out _);
		}

		/// <summary>
		/// offset counts into the concatenation of the non-empty strings, but the result never runs
		/// on into the next string. index counts non-empty strings only. Example: ["ab", "",
		/// "cde"], offset 3, length 2 gives "de" with index 1. An offset past the end gives null,
		/// with index equal to the number of non-empty strings.
		/// </summary>
		public static string SubstringSafe(this IEnumerable<string> self, int offset, int length, out int index)
		{
			// This overload throws on negative length, while the single-string overloads return
			// null for it.
			if (length < 0)
			{
				throw new ArgumentOutOfRangeException ("length", "length should be greater or equal to zero");
			}

			index = 0;

			foreach (var s in self.NonNullNorEmpty ())
			{
				if (offset < s.Length)
				{
					return s.SubstringSafe (offset, length);
				}

				offset -= s.Length;
				index += 1;
			}

			return null;
		}

		public static IEnumerable<string> NonNullNorEmpty(this IEnumerable<string> self)
		{
			if (self == null)
			{
				return Enumerable.Empty<string> ();
			}

			return self.Where (s => !string.IsNullOrEmpty (s));
		}

		public static string Join(this IEnumerable<string> self, string separator)
		{
			return string.Join (separator, self);
		}

		/// <summary>
		/// Yields the matched text, not the whole candidate. Matching ignores case and culture.
		/// ToArray runs every match at once instead of on each enumeration.
		/// </summary>
		public static IEnumerable<string> BestMatches(this IEnumerable<string> self, string regexPattern)
		{
			return self
				.Select (candidate => new MatchInfo (candidate, regexPattern))
				.BestMatches ()
				.ToArray ();
		}

		/// <summary>
		/// Results are ordered by pattern, then by candidate. A candidate that matches several
		/// patterns appears once per match.
		/// </summary>
		public static IEnumerable<string> BestMatches(this IEnumerable<string> self, IEnumerable<string> regexPatterns)
		{
			return regexPatterns
				.SelectMany (regexPattern => self.Select (candidate => new MatchInfo (candidate, regexPattern)))
				.BestMatches ()
				.ToArray ();
		}

		public static int IndexOfAnyWildcard(this string self)
		{
			return self.IndexOfAny (WildCards);
		}

		public static bool ContainsWildcards(this string self)
		{
			return self.IndexOfAnyWildcard () >= 0;
		}

		/// <summary>
		/// Converts a wildcard pattern into a regular expression pattern which matches anywhere,
		/// optionally anchored with &quot;^&quot; and &quot;$&quot; in order to make
		/// Regex do prefix matching or full-string matching (see Regex.IsMatch remarks).
		/// </summary>
		/// <param name="self">Input literal or wildcard pattern</param>
		/// <param name="matchFromStart">If set to <c>true</c> match from start</param>
		/// <param name="matchToEnd">If set to <c>true</c> match to end</param>
		/// <returns>
		/// String representing a regular expression pattern (no longer a wildcard),
		/// relevant for using it with Regex.Match or Regex.IsMatch and derivates thereof.
		/// </returns>
		public static string Wildcard2RegexPattern(this string self, bool matchFromStart = false, bool matchToEnd = false)
		{
			var pattern = self.Wildcard2RegexMatchAnyPositionPattern ();

			if (matchFromStart)
			{
				pattern = "^" + pattern;
			}

			if (matchToEnd)
			{
				pattern = pattern + "$";
			}

			return pattern;
		}

		/// <summary>
		/// Only spaces and tabs trigger quoting. Quotes already inside the text are left as they
		/// are.
		/// </summary>
		public static string QuoteIfContainsWhiteSpace(this string self)
		{
			if (string.IsNullOrEmpty (self) || !self.Contains (' ') && !self.Contains ('\t'))
			{
				return self;
			}
			return string.Concat ('"', self, '"');
		}

		/// <summary>
		/// Examples: "0042" gives "42"; "000" and "" give "0".
		/// </summary>
		public static string TrimLeadingZeros(this string self)
		{
			self = self.TrimStart ('0');
			return string.IsNullOrEmpty (self) ? "0" : self;
		}

		/// <summary>
		/// Only "" becomes null and sets changed. null leaves changed untouched, and changed is
		/// never reset, so a caller can gather the flag over several calls.
		/// </summary>
		internal static string NullifyIfEmpty(this string self, ref bool changed)
		{
			if (string.IsNullOrEmpty (self) && self != null)
			{
				changed = true;
				return null;
			}
			return self;
		}

		/// <summary>
		/// The requested span is clipped to the string's bounds, so overruns shorten the result
		/// instead of throwing.
		/// </summary>
		private static string SubstringSafeRaw(this string self, int offset, int length)
		{
			if (length < 0)
			{
				return null;
			}
			// An empty string with offset 0 gives "" before any range arithmetic.
			if (self.Length == 0 && offset == 0)
			{
				return string.Empty;
			}

			var all   = Quanotra.Range.Create (0, self.Length);
			var range = Quanotra.Range.Create (offset, offset + length).Intersect (all);

			if (range.IsEmpty ())
			{
				if (all.Contains (offset))
				{
					return string.Empty;
				}
			}
			else
			{
				return self.Substring ((int) range.Begin, (int) range.End - (int) range.Begin);
			}

			return null;
		}

		private struct MatchInfo
		{
			public readonly string Candidate;
			public readonly string Pattern;

			public MatchInfo(string candidate, string pattern)
			{
				this.Candidate = candidate;
				this.Pattern = pattern;
			}
		}

		/// <summary>
		/// Model a string representation of a POSIX shell wildcard pattern as a regular
		/// expression.
		/// </summary>
		/// <param name="self">string Input wildcard pattern</param>
		/// <returns>
		/// String representing a regular expression pattern (no longer a wildcard),
		/// relevant for using it with Regex.Match or Regex.IsMatch and derivates thereof.
		/// </returns>
		private static string Wildcard2RegexMatchAnyPositionPattern(this string self)
		{
			if (string.IsNullOrEmpty (self))
			{
				return self;
			}

			// Escaping first makes every other regex metacharacter literal. Only the escaped ? and
			// * are turned back into wildcards. '.' does not match a newline.
			return Regex.Escape (self)
				.Replace (@"\?", "(?:.)")
				.Replace (@"\*", "(?:.*?)");
		}

		/// <summary>
		/// Patterns are not anchored here, and * is lazy. For example "a*" against "abc" yields
		/// just "a" unless matchToEnd added "$".
		/// </summary>
		private static IEnumerable<string> BestMatches(this IEnumerable<MatchInfo> self)
		{
			return self
				.Select (info => Regex.Match (info.Candidate, info.Pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
				.Where (x => x.Success)
				.Select (x => x.Value);
		}
	}
}
