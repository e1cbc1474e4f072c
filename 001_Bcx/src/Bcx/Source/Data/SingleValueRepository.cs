/*
 * Holds at most one reference-counted value behind a private lock. GetOrAdd builds the value on
 * first use and adds a reference on every call. Release must be given that exact instance and
 * clears the slot when its count reaches zero. Enumeration yields zero or one item, and Dispose
 * disposes and clears any held value.
 */
using System;
using System.Collections.Generic;

namespace Quanotra.Collections
{
	public class SingleValueRepository<TValue> : IEnumerable<TValue>, IDisposable
		where TValue : IDisposable
	{
		public SingleValueRepository()
		{
		}

		public bool Contains(TValue value)
		{
			lock (this.gate)
			{
				return object.Equals (value, this.value);
			}
		}

		public TValue Value
		{
			get
			{
				lock (this.gate)
				{
					return this.value;
				}
			}
		}
		
		public int Count
		{
			get
			{
				lock (this.gate)
				{
					return this.value == null ? 0 : 1;
				}
			}
		}

		public TValue GetOrAdd(Func<TValue> valueFactory)
		{
			lock (this.gate)
			{
				if (this.value == null)
				{
					this.value = valueFactory ();
				}

				this.value.AddRef ();
				return this.value;
			}
		}

		public TValue Release(TValue value)
		{
			lock (this.gate)
			{
				// This is a reference comparison, so an equal but distinct instance is rejected
				// with ArgumentException.
				if ((object) value != (object) this.value)
				{
					throw new ArgumentException ("value");
				}

				if (this.value.Release () == 0)
				{
					this.value = default(TValue);
				}

				return value;
			}
		}

		public void Dispose()
		{
			lock (this.gate)
			{
				if (object.Equals (default(TValue), this.value) == false)
				{
					this.value.Dispose ();
					this.value = default(TValue);
				}
			}
		}

		public IEnumerator<TValue> GetEnumerator()
		{
			return this.Items.GetEnumerator ();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator ();
		}

		private IEnumerable<TValue> Items
		{
			get
			{
				// The value is read through the locked Value property, but the lock is not held
				// while the caller consumes the yielded item.
				var item = this.Value;

				if (item != null)
				{
					yield return item;
				}
			}
		}

		private TValue value;
		private readonly object gate = new object ();
	}
}
