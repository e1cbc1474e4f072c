/*
 * Keeps a per-object reference count in a weak table: AddRef creates the count at zero if needed
 * and increments it, and Release decrements it and disposes the object when it reaches zero.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Quanotra
{
	public static class DisposableExtensions
	{
		public static int AddRef(this IDisposable self)
		{
			return Interlocked.Increment (ref DisposableExtensions.refCounts.GetOrCreateValue (self).Value);
		}

		public static int Release(this IDisposable self)
		{
			StrongBox<int> refCount;

			// An object never passed to AddRef, or already disposed by Release, yields 0 and is
			// not disposed again.
			if (DisposableExtensions.refCounts.TryGetValue (self, out refCount) == false)
			{
				return 0;
			}

			var count = Interlocked.Decrement (ref refCount.Value);

			if (count == 0)
			{
				DisposableExtensions.refCounts.Remove (self);
				self.Dispose ();
			}

			return count;
		}

		private static readonly ConditionalWeakTable<IDisposable, StrongBox<int>> refCounts = new ConditionalWeakTable<IDisposable, StrongBox<int>> ();
	}
}
