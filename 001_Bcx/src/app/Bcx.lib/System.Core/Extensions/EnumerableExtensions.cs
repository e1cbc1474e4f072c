/*
 * Adds helpers that skip nulls, convert to arrays, project to key/value pairs and dispose each
 * item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quanotra
{
	public static class EnumerableExtensions
	{
		public static IEnumerable<T> NonNull<T>(this IEnumerable<T> self)
		{
			// This filter is lazy, and for a non-nullable value type T the test is always true, so
			// nothing is removed.
			return self.Where (item => item != null);
		}

		/// <summary>
		/// Like <c>ToArray</c>, but returns the source itself when it already is an array.
		/// </summary>
		public static T[] ToArraySlim<T>(this IEnumerable<T> self)
		{
			var array = self as T[] ?? self.ToArray ();
			// An empty result becomes the shared Array.Empty instance, even when the source was
			// itself an empty array.
			return array.Length == 0 ? Array.Empty<T> () : array;
		}

		public static IEnumerable<KeyValuePair<TKey, TResult>> ToKeyValuePair<TValue, TKey, TResult>(this IEnumerable<TValue> self, Func<TValue, TKey> keySelector, Func<TValue, TResult> resultSelector)
		{
			return self.Select (value => new KeyValuePair<TKey, TResult> (keySelector (value), resultSelector (value)));
		}

		public static void Dispose<T>(this IEnumerable<T> self)
			where T : IDisposable
		{
			// Items are disposed in order, and an exception from one ends the loop.
			foreach (var item in self)
			{
				item.Dispose ();
			}
		}
	}
}
