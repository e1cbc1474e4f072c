/*
 * Starts tasks as observables through one of two monitors chosen by kind. The shared default
 * monitor only wraps Observable.StartAsync. A waitable monitor records each started task by a
 * fresh Guid until it finishes. Its Dispose cancels the tokens it handed out, takes a snapshot of
 * the unfinished tasks and publishes their merged sequence. Subscribers complete once all of those
 * tasks end, with failures swallowed.
 */
using Quanotra.Diagnostics;
using Quanotra.Reactive.Subjects;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace Quanotra.Reactive
{
	public static class TaskPoolCompletionMonitor
	{
		public static ITaskPoolCompletionMonitor Create(TaskPoolCompletionMonitorKind? kind = null)
		{
			// A null kind falls back to DefaultKind; any kind not listed throws
			// NotImplementedException.
			switch (kind ?? DefaultKind)
			{
				case TaskPoolCompletionMonitorKind.Default: return Default;
				case TaskPoolCompletionMonitorKind.Waitable: return new WaitableMonitor();
				default: throw new NotImplementedException();
			}
		}
		private sealed class WaitableMonitor : ITaskPoolCompletionMonitor
		{
			private readonly object gate = new object();
			private readonly CancellationDisposable cancellable = new CancellationDisposable();
			/// <summary>
			/// Pending tasks keyed by the Guid each TaskCompletion draws; cleared in one step by
			/// Dispose.
			/// </summary>
			private readonly Dictionary<Guid, PendingTask> pendingTasks = new Dictionary<Guid, PendingTask>();
			/// <summary>
			/// Replays its single value, so observers that subscribe before or after Dispose all
			/// get the merged wait sequence.
			/// </summary>
			private readonly ReplaySubject<IObservable<Unit>> pendingTasksSubject = new ReplaySubject<IObservable<Unit>>(1);

			/// <summary>
			/// 0 while live, set to 1 exactly once by Dispose.
			/// </summary>
			private int disposed;

			public TaskPoolCompletionMonitorKind Kind
			{
				get { return TaskPoolCompletionMonitorKind.Waitable; }
			}

			public IObservable<TResult> StartAsync<TResult>(Func<CancellationToken, Task<TResult>> functionAsync)
			{
				// The unlocked check is a fast path; the recheck under gate keeps a task from
				// starting after Dispose has set the flag. Once disposed, the delegate is never
				// called and an empty sequence is returned.
				if (this.disposed == 0)
				{
					lock (this.gate)
					{
						if (this.disposed == 0)
						{
							// Per-call source; disposing the subscription cancels just this task,
							// while Run links it to the monitor's token as well.
							var cancellable = new CancellationDisposable();
							Task<TResult> task = null;
							try
							{
								task = this.Run(functionAsync, cancellable.Token);
								return new TaskCompletion<TResult>(this, task).ToObservable(cancellable);
							}
							catch (Exception ex)
							{
								// A delegate that throws before returning a task yields an error
								// sequence instead of an exception.
								return Observable.Throw<TResult>(ex);
							}
						}
					}
				}
				return Observable.Empty<TResult>();
			}

			public IObservable<TResult> StartAsync<TResult>(Func<Task<TResult>> functionAsync)
			{
				if (this.disposed == 0)
				{
					lock (this.gate)
					{
						if (this.disposed == 0)
						{
							Task<TResult> task = null;
							try
							{
								// Without a token this task can't be cancelled by Dispose; it is
								// only waited for.
								task = functionAsync();
								return new TaskCompletion<TResult>(this, task).ToObservable();
							}
							catch (Exception ex)
							{
								return Observable.Throw<TResult>(ex);
							}
						}
					}
				}
				return Observable.Empty<TResult>();
			}

			public IObservable<Unit> StartAsync(Func<CancellationToken, Task> actionAsync)
			{
				if (this.disposed == 0)
				{
					lock (this.gate)
					{
						if (this.disposed == 0)
						{
							var cancellable = new CancellationDisposable();
							Task task = null;
							try
							{
								task = this.Run(actionAsync, cancellable.Token);
								return new TaskCompletion(this, task).ToObservable(cancellable);
							}
							catch (Exception ex)
							{
								return Observable.Throw<Unit>(ex);
							}
						}
					}
				}
				return Observable.Empty<Unit>();
			}

			public IObservable<Unit> StartAsync(Func<Task> actionAsync)
			{
				if (this.disposed == 0)
				{
					lock (this.gate)
					{
						if (this.disposed == 0)
						{
							Task task = null;
							try
							{
								task = actionAsync();
								return new TaskCompletion(this, task).ToObservable();
							}
							catch (Exception ex)
							{
								return Observable.Throw<Unit>(ex);
							}
						}
					}
				}
				return Observable.Empty<Unit>();
			}

			public IDisposable Subscribe(IObserver<Unit> observer)
			{
				// FirstAsync takes the one sequence Dispose publishes and Merge subscribes to it.
				// The observer therefore completes only after Dispose and after every task pending
				// at that moment ends.
				var observable = this.pendingTasksSubject.FirstAsync().Merge();
				return observable.Catch(Observable.Empty<Unit>()).Subscribe(observer);
			}

			public void Dispose()
			{
				if (Interlocked.CompareExchange(ref this.disposed, 1, 0) == 0)
				{
					TraceMT.WriteLine(">> TaskPoolCompletionMonitor.WaitableMonitor.Dispose()");
					// Cancelling before the snapshot lets token-aware tasks start winding down
					// while the monitor waits on them.
					this.cancellable.Dispose();
					PendingTask[] pendingTaskArray;
					lock (gate)
					{
						pendingTaskArray = this.pendingTasks.Values.ToArray();
						this.pendingTasks.Clear();
					}

					// With no pending tasks the merged sequence is empty, so waiting subscribers
					// complete at once.
					var observable = pendingTaskArray.Select(pendingTask=> pendingTask.Sequence).Merge();
					this.pendingTasksSubject.OnNext(observable);

					// Subscribing and disposing immediately disposes, for the cancellable
					// variants, the per-call CancellationDisposable, cancelling each task's own
					// token.
					pendingTaskArray.ForEach(x => { x.Dispose(); });

					TraceMT.WriteLine("<< TaskPoolCompletionMonitor.WaitableMonitor.Dispose()");
				}
			}

			private CancellationToken CancellationToken
			{
				get { return this.cancellable.Token; }
			}

			private Task<TResult> Run<TResult>(Func<CancellationToken, Task<TResult>> functionAsync, CancellationToken cancellationToken)
			{
				// The linked token is cancelled if either the per-call token or the monitor token
				// is, and the source is disposed once the task finishes.
				var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.CancellationToken);
				var task = functionAsync(linkedSource.Token);
				task.ContinueWith(_ => linkedSource.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
				return task;
			}

			private Task Run(Func<CancellationToken, Task> actionAsync, CancellationToken cancellationToken)
			{
				var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.CancellationToken);
				var task = actionAsync(linkedSource.Token);
				task.ContinueWith(_ => linkedSource.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
				return task;
			}

			/// <summary>
			/// Ignored after Dispose, which has already taken its snapshot.
			/// </summary>
			private void Add(Guid key, PendingTask pendingTask)
			{
				if (this.disposed == 0)
				{
					lock (this.gate)
					{
						if (this.disposed == 0)
						{
							this.pendingTasks.Add(key, pendingTask);
						}
					}
				}
			}

			/// <summary>
			/// Returns false after Dispose or when the key was never added.
			/// </summary>
			private bool Remove(Guid key)
			{
				var result = false;
				if (this.disposed == 0)
				{
					lock (this.gate)
					{
						if (this.disposed == 0)
						{
							result = this.pendingTasks.Remove(key);
						}
					}
				}
				return result;
			}

			/// <summary>
			/// Tracks one non-generic task. shouldRegister starts at 1. Register swaps it to 0 and
			/// adds the entry, and the continuation clears it and removes the entry only if
			/// Register already ran. A task that finishes first sets the flag to 0, so Register
			/// then skips adding it.
			/// </summary>
			private sealed class TaskCompletion
			{
				private readonly Guid key;
				private readonly Task task;
				private readonly WaitableMonitor monitor;
				private int shouldRegister;

				public TaskCompletion(WaitableMonitor monitor, Task task)
				{
					this.shouldRegister = 1;
					this.key = Guid.NewGuid();
					this.monitor = monitor;
					this.task = task.ContinueWith(
						antecedent =>
						{
							if (Interlocked.Exchange(ref this.shouldRegister, 0) == 0)
							{
								monitor.Remove(key);
							}
							// Rethrows the task's own failure unwrapped, so the observable sees
							// the original exception rather than an AggregateException.
							antecedent.GetAwaiter().GetResult();
						}, TaskContinuationOptions.ExecuteSynchronously);
				}

				public IObservable<Unit> ToObservable(IDisposable cancellable)
				{
					// Each subscription owns the per-call canceller, so disposing it cancels this
					// task; the task itself is already running.
					var result = Observable.Create<Unit>(observer => new CompositeDisposable(cancellable, this.task.ToObservable().Subscribe(observer)));
					return this.Register(result);
				}

				public IObservable<Unit> ToObservable()
				{
					var result = this.task.ToObservable();
					return this.Register(result);
				}

				private IObservable<Unit> Register(IObservable<Unit> result)
				{
					if (Interlocked.CompareExchange(ref this.shouldRegister, 0, 1) == 1)
					{
						this.monitor.Add(this.key, new PendingTask(result));
					}
					return result;
				}
			}

			/// <summary>
			/// Same scheme as TaskCompletion, but removal happens only while the monitor is live
			/// and the result value flows through.
			/// </summary>
			private sealed class TaskCompletion<T>
			{
				private readonly Guid key;
				private readonly Task<T> task;
				private readonly WaitableMonitor monitor;
				private int shouldRegister;

				public TaskCompletion(WaitableMonitor monitor, Task<T> task)
				{
					this.shouldRegister = 1;
					this.key = Guid.NewGuid();
					this.monitor = monitor;
					this.task = task.ContinueWith(
						antecedent =>
						{
							if (monitor.disposed == 0)
							{
								if (Interlocked.Exchange(ref this.shouldRegister, 0) == 0)
								{
									monitor.Remove(key);
								}
							}
							try
							{
								return antecedent.Result;
							}
							catch (AggregateException e)
							{
								// Unwraps the first inner exception so subscribers get the task's
								// real error.
								throw e.InnerException;
							}
						}, TaskContinuationOptions.ExecuteSynchronously);
				}

				public IObservable<T> ToObservable(IDisposable cancellable)
				{
					var result = Observable.Create<T>(observer => new CompositeDisposable(cancellable, this.task.ToObservable().Subscribe(observer)));
					return this.Register(result);
				}

				public IObservable<T> ToObservable()
				{
					var result = this.task.ToObservable();
					return this.Register(result);
				}

				private IObservable<T> Register(IObservable<T> result)
				{
					if (Interlocked.CompareExchange(ref this.shouldRegister, 0, 1) == 1)
					{
						// Results are projected to Unit so every pending task can merge into one
						// wait sequence.
						this.monitor.Add(this.key, new PendingTask(result.Select(_ => Unit.Default)));
					}
					return result;
				}
			}

			private struct PendingTask : IDisposable
			{
				public readonly IObservable<Unit> Sequence;
				public PendingTask(IObservable<Unit> sequence)
				{
					// Catch turns a failed task into plain completion, so one failure can't end
					// the merged wait early.
					this.Sequence = sequence.Catch(Observable.Empty<Unit>());
				}
				public void Dispose()
				{
					// Errors are traced, not thrown, and completion needs no action.
					ObservableExtensions.Subscribe(this.Sequence, (Exception e) => TraceMT.WriteLine(e), Actions.Nop).Dispose();
				}
			}
		}

		/// <summary>
		/// Starts tasks without tracking them, so it has nothing to cancel or wait for.
		/// </summary>
		private sealed class DefaultMonitor : ITaskPoolCompletionMonitor
		{
			public TaskPoolCompletionMonitorKind Kind
			{
				get { return TaskPoolCompletionMonitorKind.Default; }
			}

			public IObservable<TResult> StartAsync<TResult>(Func<CancellationToken, Task<TResult>> functionAsync)
			{
				return Observable.StartAsync(functionAsync);
			}

			public IObservable<TResult> StartAsync<TResult>(Func<Task<TResult>> functionAsync)
			{
				return Observable.StartAsync(functionAsync);
			}

			public IObservable<Unit> StartAsync(Func<CancellationToken, Task> actionAsync)
			{
				return Observable.StartAsync(actionAsync);
			}

			public IObservable<Unit> StartAsync(Func<Task> actionAsync)
			{
				return Observable.StartAsync(actionAsync);
			}

			public IDisposable Subscribe(IObserver<Unit> observer)
			{
				// Completes at once because no tasks are tracked.
				return Observable.Empty<Unit>().Subscribe(observer);
			}

			public void Dispose()
			{

			}
		}

		/// <summary>
		/// Kind that Create uses when called with null.
		/// </summary>
		public static readonly TaskPoolCompletionMonitorKind DefaultKind = TaskPoolCompletionMonitorKind.Default;

		/// <summary>
		/// Single shared instance; Create returns it for every Default request.
		/// </summary>
		public static readonly ITaskPoolCompletionMonitor Default = new DefaultMonitor();
	}
}
