/*
 * Builds IEqualityComparer<T> objects from delegates. The factory either wraps separate equality
 * and hash functions, or projects items through one key selector and hands the keys to a given key
 * comparer or the default one.
 */
using System;
using System.Collections.Generic;

namespace Quanotra.Collections
{
	public static class AnonymousEqualityComparer
	{
		public static IEqualityComparer<T> Create<T, TKey>(Func<T, TKey> selector)
		{
			return Create (selector, EqualityComparer<TKey>.Default);
		}

		public static IEqualityComparer<T> Create<T, TKey>(Func<T, TKey> selector, IEqualityComparer<TKey> comparer)
		{
			// Equality and hash both go through the same selector and key comparer. Items that are
			// equal by key therefore share a hash code whenever the key comparer keeps that
			// contract.
			return new AnonymousEqualityComparer<T>(
				(x, y) => comparer.Equals(selector (x), selector (y)),
				x => comparer.GetHashCode(selector (x)));
		}
		
		public static IEqualityComparer<T> Create<T>(Func<T, T, bool> equals, Func<T, int> getHashCode)
		{
			return new AnonymousEqualityComparer<T>(equals, getHashCode);
		}
	}

	[Serializable]
	class AnonymousEqualityComparer<T> : EqualityComparer<T>
	{
		public AnonymousEqualityComparer(Func<T, T, bool> equals, Func<T, int> getHashCode)
		{
			this.equals = equals;
			this.getHashCode = getHashCode;
		}

		public override bool Equals(T x, T y)
		{
			return this.equals (x, y);
		}

		public override int GetHashCode(T obj)
		{
			return this.getHashCode (obj);
		}

		readonly Func<T, T, bool>	equals;
		readonly Func<T, int>		getHashCode;
	}
}
