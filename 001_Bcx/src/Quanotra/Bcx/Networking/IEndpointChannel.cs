using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Quanotra.Net
{
	/// <summary>
	/// The <c>IEndpointChannel</c> interface is used to manage the communication with an <see cref="IEndpoint" />.
	/// </summary>
	public interface IEndpointChannel : IDisposable
	{
		/// <summary>
		/// Gets the target of this <see cref="IEndpointChannel"/>
		/// </summary>
		IEndpoint Endpoint { get;	}

		/// <summary>
		/// Gets an IObservable for observing the online state (true - online; false - offline; null - no data).
		/// </summary>
		IObservable<bool?> OnlineState { get; }

		/// <summary>
		/// Gets an IObservable for observing the ping operations.
		/// </summary>
		IObservable<IPingOp> PingStream { get; }

		/// <summary>
		/// The request comes from a factory rather than a fixed string, so it can be built again on
		/// each attempt. scheduler may be null.
		/// </summary>
		IObservable<string> Upload(Func<string> requestFactory, bool retryOnError, IScheduler scheduler = null);

		/// <summary>
		/// scheduler may be null; what is used then is up to the implementation.
		/// </summary>
		IObservable<IPingOp> Ping(ITimeService timeService, IScheduler scheduler = null);
	}
}
