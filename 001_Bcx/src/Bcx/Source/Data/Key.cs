/*
 * Wraps one value in a reference type whose equality and hash follow the wrapped value, with a
 * static factory that infers the type argument.
 */
using System;

namespace Quanotra.Collections
{
	public static class Key
	{
		public static Key<T> Create<T>(T value)
		{
			return new Key<T> (value);
		}
	}

	public class Key<T> : IEquatable<Key<T>>
	{
		public Key(T value)
		{
			this.Value = value;
		}

		public T Value
		{
			get;
		}
		
		public override string ToString()
		{
			// This compares against default(T), not only null, so a Key<int> holding 0 also prints
			// <null>.
			if (object.Equals (this.Value, default (T)))
			{
				return "<null>";
			}
			else
			{
				return this.Value.ToString();
			}
		}
		
		public override int GetHashCode()
		{
			return this.Value.GetHashCodeEx ();
		}

		public override bool Equals(object obj)
		{
			return this.Equals(obj as Key<T>);
		}

		public bool Equals(Key<T> other)
		{
			return (other != null && object.Equals (this.Value, other.Value));
		}
	}
}
