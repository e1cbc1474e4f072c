/*
 * Keeps shared, reference-counted values in a dictionary that is guarded by a lock on that same
 * dictionary. GetOrAdd builds a missing value through the factory and adds one reference on every
 * call, whether the value was found or created. Release removes one reference and drops the entry
 * once the count reaches zero, so each GetOrAdd should be paired with one Release. Dispose
 * disposes every remaining value and empties the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quanotra;

namespace Quanotra.Collections
{
	public class Repository<TKey, TValue> : IEnumerable<TValue>, IDisposable where TValue : IDisposable
	{
		public Repository()
		{
			this.container = new Dictionary<TKey, TValue> ();
		}

		public Repository(IEqualityComparer<TKey> comparer)
		{
			this.container = new Dictionary<TKey, TValue> (comparer);
		}

		public bool ContainsKey(TKey key)
		{
			lock (this.SyncRoot)
			{
				return this.container.ContainsKey (key);
			}
		}

		public bool ContainsValue(TValue value)
		{
			lock (this.SyncRoot)
			{
				return this.container.ContainsValue (value);
			}
		}

		public IEnumerable<TKey> Keys
		{
			get
			{
				lock (this.SyncRoot)
				{
					// ToList copies the keys while the lock is held, so callers enumerate a
					// snapshot without holding the lock.
					return this.container.Keys.ToList ();
				}
			}
		}

		public IEnumerable<TValue> Values
		{
			get
			{
				lock (this.SyncRoot)
				{
					return this.container.Values.ToList ();
				}
			}
		}

		public int Count
		{
			get
			{
				lock (this.SyncRoot)
				{
					return this.container.Count;
				}
			}
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			lock (this.SyncRoot)
			{
				return this.container.TryGetValue (key, out value);
			}
		}

		public TValue GetOrAdd(TKey key, Func<TKey, TValue> valueFactory)
		{
			TValue value;

			lock (this.SyncRoot)
			{
				if (this.container.TryGetValue (key, out value) == false)
				{
					// The factory runs inside the lock, so concurrent callers asking for the same
					// key cannot both build a value.
					this.container[key] = value = valueFactory (key);
				}

				value.AddRef();
			}

			return value;
		}

		public TValue Release(TKey key)
		{
			int refCount;
			return this.Release (key, out refCount);
		}

		public TValue Release(TKey key, out int refCount)
		{
			refCount = 0;

			lock (this.SyncRoot)
			{
				TValue value;

				if (this.container.TryGetValue (key, out value))
				{
					refCount = value.Release ();

					if (refCount == 0)
					{
						this.container.Remove (key);
					}
				}

				// When the key is absent this returns default(TValue) and leaves refCount at 0.
				// This method does not call Dispose on a value it removes.
				return value;
			}
		}

		public void Dispose()
		{
			lock (this.SyncRoot)
			{
				this.container.Values.ForEach (x => x.Dispose ());
				this.container.Clear ();
			}
		}

		public IEnumerator<TValue> GetEnumerator()
		{
			return this.Values.GetEnumerator ();
		}

		private object SyncRoot
		{
			get
			{
				return this.container;
			}
		}
		
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator ();
		}
		
		readonly Dictionary<TKey, TValue>	container;
	}
}
