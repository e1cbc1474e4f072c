/*
 * Service tied to a target window handle. Send converts a message to a string and a string reply
 * to TOut, filters input and output pairs with a predicate, and accepts an optional timeout.
 */
using System;
using System.Reactive.Linq;
using Quanotra.Runtime.Remoting.Channels.Wipc;

namespace Quanotra.Runtime.Remoting.Services.Wipc
{
	public interface IWipcService : IDisposable
	{
		IntPtr TargetWindowHandle { get; }
		WipcListener Listener { get; }

		IObservable<WipcBundle<TIn, TOut>> Send<TIn, TOut>(
			TIn message,
			Func<TIn, string> inputSelector,
			Func<string, TOut> outputSelector,
			Func<TIn, TOut, bool> bundlePredicate,
			TimeSpan? timeout = null);
	}
}
