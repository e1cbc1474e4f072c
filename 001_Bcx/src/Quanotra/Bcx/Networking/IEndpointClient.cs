using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace Quanotra.Net
{
	/// <summary>
	/// The <c>IEndpointClient</c> is the lowest level of the network layer.
	/// </summary>
	public interface IEndpointClient : IDisposable
	{
		/// <summary>
		/// Sends data to an endpoint selected at run-time. The method argument
		/// can be set to null if a default setting is wanted.
		/// </summary>
		IObservable<string> Upload(string url, Func<string> getData, string method = null);

		/// <summary>
		/// Reads data from an endpoint selected at run-time.
		/// </summary>
		IObservable<string> Download(string url);
	}

	/// <summary>
	/// The <c>IEndpointClientProvider</c> is responsible for creating concrete <see cref="IEndpointClient"/>
	/// instances.
	/// </summary>
	public interface IEndpointClientProvider
	{
		bool SslValidation { get; }

		/// <summary>
		/// Each call creates a client that is disposable, and the caller owns it and must dispose
		/// it.
		/// </summary>
		IEndpointClient CreateWebClient();
		IEndpointClient CreateHttpClient();
	}
}
