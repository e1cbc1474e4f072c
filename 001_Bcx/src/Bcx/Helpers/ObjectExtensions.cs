/*
 * Null-tolerant hashing and printing helpers: ToStringEx prints null as <null> and non-string
 * sequences recursively inside braces, and ToStringInline collapses whitespace runs in that text
 * and cuts long text around a middle ellipsis.
 */
namespace Quanotra
{
	using System;
	using System.Collections;
	using System.Linq;
	using System.Text.RegularExpressions;

	public static class ObjectExtensions
	{
		public static int GetHashCodeEx(this object self)
		{
			return (self != null)
				? self.GetHashCode ()
				: 0;
		}

		public static string ToStringEx(this object self)
		{
			// Checked first because string is also IEnumerable and would otherwise print as a list
			// of characters.
			if (self is string)
			{
				return self as string;
			}
			else if (self is IEnumerable)
			{
				return "{" + String.Join (", ", (self as IEnumerable)
					.Cast<object> ()
					.Select (x => x.ToStringEx ()))
					+ "}";
			}
			else
			{
				return (self == null)
					? "<null>"
					: self.ToString ();
			}
		}

		public static string ToStringInline(this object self, int maxLength = ObjectExtensions.MaxPrintLength)
		{
			var text = Regex.Replace (self.ToStringEx (), @"\s+", " ");

			if (text.Length > maxLength)
			{
				if (maxLength > 3)
				{
					int extra;
					// Example: maxLength 10 gives DivRem(7, 2) = 3 rest 1, keeping 3 leading and 4
					// trailing characters, for exactly 10 with the ellipsis.
					var startLength = Math.DivRem (maxLength - 3, 2, out extra);
					var endLength = startLength + extra;

					text = text.Substring (0, startLength) + "..." + text.Substring (text.Length - endLength, endLength);
				}
				else
				{
					text = text.Substring (0, maxLength);
				}
			}

			return text;
		}

		private const int MaxPrintLength = 360;
	}
}
