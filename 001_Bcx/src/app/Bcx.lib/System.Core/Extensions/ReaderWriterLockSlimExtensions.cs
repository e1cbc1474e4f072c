/*
 * Scoped locking for ReaderWriterLockSlim. Reader and Writer enter the lock when the struct is
 * built and exit it when it is disposed, so they fit a using block. The Assert methods throw
 * InvalidOperationException when the current thread holds no suitable lock mode.
 */
using System;
using System.Threading;

namespace Quanotra
{
	public static class ReaderWriterLockSlimExtensions
	{
		public static IDisposable Reader(this ReaderWriterLockSlim rwLock)
		{
			return new ReaderLock (rwLock);
		}

		public static IDisposable Writer(this ReaderWriterLockSlim rwLock)
		{
			return new WriterLock (rwLock);
		}

		public static void AssertCanRead(this ReaderWriterLockSlim rwLock)
		{
			// Any held mode permits reading: read, upgradeable read or write.
			if (!rwLock.IsReadLockHeld && !rwLock.IsUpgradeableReadLockHeld && !rwLock.IsWriteLockHeld)
			{
				throw new InvalidOperationException ();
			}
		}

		public static void AssertCanWrite(this ReaderWriterLockSlim rwLock)
		{
			if (!rwLock.IsWriteLockHeld)
			{
				throw new InvalidOperationException ();
			}
		}

		private struct ReaderLock : IDisposable
		{
			private readonly ReaderWriterLockSlim rwLock;

			public ReaderLock(ReaderWriterLockSlim rwLock)
			{
				this.rwLock = rwLock;
				rwLock.EnterReadLock ();
			}

			public void Dispose()
			{
				this.rwLock.ExitReadLock ();
			}
		}

		private struct WriterLock : IDisposable
		{
			private readonly ReaderWriterLockSlim rwLock;

			public WriterLock(ReaderWriterLockSlim rwLock)
			{
				this.rwLock = rwLock;
				rwLock.EnterWriteLock ();
			}

			public void Dispose()
			{
				this.rwLock.ExitWriteLock ();
			}
		}
	}
}
