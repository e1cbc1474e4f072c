/*
 * Returns an enum's values, cached per type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quanotra
{
	public static class EnumEx
	{
		public static IEnumerable<T> GetValues<T>()
			where T : struct
		{
			return Values<T>.All;
		}

		private static class Values<T>
			where T : struct
		{
			/// <summary>
			/// Filled once per T; a non-enum T makes this throw TypeInitializationException.
			/// </summary>
			public static readonly IEnumerable<T> All = Enum.GetValues (typeof (T)).Cast<T> ().ToArray ();
		}
	}
}
