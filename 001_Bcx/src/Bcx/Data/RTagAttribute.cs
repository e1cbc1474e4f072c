/*
 * Attaches revision-tagged strings to any code element and parses them into RString values.
 * Doubled ";;" and "::" are first hidden as control characters. The text is then split on ';' into
 * entries, each either "revision:value" or a bare value, and the hidden characters are restored in
 * each value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quanotra.ComponentModel
{
	[AttributeUsage(AttributeTargets.All, Inherited = true, AllowMultiple = true)]
	public class RTagAttribute : System.ComponentModel.DescriptionAttribute
	{
		/// <param name="revisionStrings">Format is "<see cref="Range"/>:string;...;string,<see cref="Range"/>:string;...;string". ": ;" and ":;" are escape sequences for ":" and ";", respectively</param>
		public RTagAttribute(string revisionStrings) : base(revisionStrings)
		{
		}

		public IEnumerable<RString> EnumerateRStrings()
		{
			var revisionStrings = this.Description;
			// A null or empty description yields no entries.
			if (!string.IsNullOrEmpty(revisionStrings))
			{
				revisionStrings = EncodeDuplicatedChars(this.Description);
				var revisionNameStrings = revisionStrings.Split(';');
				foreach (var s in revisionNameStrings)
				{
					var revNamePair = s.Split(':');
					if (revNamePair.Length > 1)
					{
						var revision = Range.Parse(revNamePair[0]);
						var name = DecodeToSingleChar(revNamePair[1]);
						yield return new RString(revision, name);
					}
					else
					{
						var name = DecodeToSingleChar(revNamePair[0]);
						yield return new RString(null, name);
					}
				}
			}
		}

		public override string ToString()
		{
			return this.Description ?? string.Empty;
		}

		/// <summary>
		/// An entry whose value is this marker is not emitted by RStringExtensions.Reduce. Its
		/// revision is instead subtracted from all other entries.
		/// </summary>
		public const string ExclusiveOperator = "(-)";

		private static string EncodeDuplicatedChars(string value)
		{
			return value.Replace(";;", "\u0001").Replace("::", "\u0002");
		}

		private static string DecodeToSingleChar(string value)
		{
			// The value is trimmed before the escaped characters are restored, so an escaped ':'
			// or ';' at either end survives the trimming.
			return value.Trim().Replace('\u0002', ':').Replace('\u0001', ';');
		}
	}
}
