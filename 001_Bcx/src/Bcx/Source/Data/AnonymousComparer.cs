/*
 * Builds IComparer<T> objects from delegates. The factory either wraps a Comparison<T> directly,
 * or projects both operands through a key selector and compares the keys with a given comparer or
 * the default one.
 */
using System;
using System.Collections.Generic;

namespace Quanotra.Collections
{
	public static class AnonymousComparer
	{
		public static IComparer<T> Create<T, TKey>(Func<T, TKey> selector)
		{
			return Create (selector, Comparer<TKey>.Default);
		}

		public static IComparer<T> Create<T, TKey>(Func<T, TKey> selector, IComparer<TKey> comparer)
		{
			// The selector runs once for each operand on every comparison, so a costly key is
			// recomputed each time a sort compares two items.
			return new AnonymousComparer<T> ((x, y) => comparer.Compare (selector (x), selector (y)));
		}
		
		public static IComparer<T> Create<T>(Comparison<T> comparison)
		{
			return new AnonymousComparer<T> (comparison);
		}
	}

	[Serializable]
	class AnonymousComparer<T> : Comparer<T>
	{
		public AnonymousComparer(Comparison<T> comparison)
		{
			this.comparison = comparison;
		}

		public override int Compare(T x, T y)
		{
			return this.comparison (x, y);
		}

		readonly Comparison<T>	comparison;
	}
}
