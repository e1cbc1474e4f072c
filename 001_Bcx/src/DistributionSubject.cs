/*
 * Hands each value to exactly one observer, which then completes at once. A value with no waiting
 * observer is queued, and a subscriber arriving with no queued value waits in a first-in,
 * first-out list. OnCompleted and OnError end only the observers still waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Threading;

namespace Quanotra.Reactive.Subjects
{
	public class DistributionSubject<T> : ISubject<T>
	{
		public IDisposable Subscribe(IObserver<T> observer)
		{
			T item;
			// Both Subscribe and OnNext decide under this lock, so a queued value and a waiting
			// observer can never both exist at once; gate is always taken inside it, never the
			// reverse.
			lock (this.itemQueue)
			{
				if (!this.itemQueue.TryDequeue(out item))
				{
					this.Enqueue(observer);
					return Disposable.Create(() => this.Remove(observer));
				}
			}
			observer.OnNext(item);
			observer.OnCompleted();
			return Disposable.Empty;
		}

		public void OnCompleted()
		{
			IObserver<T>[] observers;
			using (this.gate.Writer())
			{
				observers = this.observers.ToArray();
				this.observers.Clear();
			}
			// Observers are notified outside the gate, from a snapshot, so their callbacks can't
			// deadlock on it.
			Array.ForEach(observers, o => o.OnCompleted());
		}

		public void OnError(Exception error)
		{
			IObserver<T>[] observers;
			using (this.gate.Writer())
			{
				observers = this.observers.ToArray();
				this.observers.Clear();
			}
			Array.ForEach(observers, o => o.OnError(error));
		}

		public void OnNext(T value)
		{
			IObserver<T> observer;
			lock (this.itemQueue)
			{
				observer = this.Dequeue();
				if (observer == null)
				{
					this.itemQueue.Enqueue(value);
					return;
				}
			}
			observer.OnNext(value);
			observer.OnCompleted();
		}

		public void Dispose() 
		{
			OnCompleted();
		}

		private void Enqueue(IObserver<T> observer)
		{
			using (this.gate.Writer())
			{
				this.observers.Add(observer);
			}
		}

		private void Remove(IObserver<T> observer)
		{
			using (this.gate.Writer())
			{
				this.observers.Remove(observer);
			}
		}

		private IObserver<T> Dequeue()
		{
			IObserver<T> firstObserver = null;
			using (this.gate.Writer())
			{
				if (observers.Count > 0)
				{
					firstObserver = this.observers[0];
					this.observers.RemoveAt(0);
				}
			}
			return firstObserver;
		}

		private readonly ReaderWriterLockSlim gate = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
		private readonly List<IObserver<T>> observers = new List<IObserver<T>>();
		private readonly ConcurrentQueue<T> itemQueue = new ConcurrentQueue<T>();
	}
}
