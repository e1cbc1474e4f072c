/*
 * Declares a monitor that starts asynchronous work as observables, with or without a cancellation
 * token. The monitor is itself a disposable observable of Unit. Its Kind property reports either
 * Default or Waitable.
 */
using System;
using System.Reactive.Concurrency;

namespace Quanotra.Reactive
{
	public enum TaskPoolCompletionMonitorKind
	{
		Default,
		Waitable
	}

	public interface ITaskPoolCompletionMonitor : IObservable<System.Reactive.Unit>, IDisposable
	{
		TaskPoolCompletionMonitorKind Kind { get; }

		IObservable<TResult> StartAsync<TResult>(Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<TResult>> functionAsync);
		IObservable<TResult> StartAsync<TResult>(Func<System.Threading.Tasks.Task<TResult>> functionAsync);
		IObservable<System.Reactive.Unit> StartAsync(Func<System.Threading.CancellationToken, System.Threading.Tasks.Task> actionAsync);
		IObservable<System.Reactive.Unit> StartAsync(Func<System.Threading.Tasks.Task> actionAsync);
	}
}
