using System;

namespace Quanotra.Net
{
	/// <summary>
	/// The <c>IEndpoint</c> interface is used to represent the target (or source) of data messages.
	/// </summary>
	public interface IEndpoint
	{
		/// <summary>
		/// Gets the endpoint url.
		/// </summary>
		string Url { get; }

		/// <summary>
		/// Gets a <see cref="Func"/> that transforms a network message into a business message (if there is one)
		/// </summary>
		Func<Exception, Exception> ToBusinessError { get; }

		/// <summary>
		/// Gets a <see cref="Func"/> that tests if a network message is a "business message"
		/// </summary>
		Func<Exception, bool> IsBusinessError { get; }

		/// <summary>
		/// The caller supplies the time service, so the ping uses the given clock rather than one
		/// the endpoint chooses.
		/// </summary>
		IPingOp CreatePingOp(ITimeService timeService);
	}
}
