/*
 * Pairs a request with the response that was matched to it, as produced by WipcChannel.
 */
namespace Quanotra.Runtime.Remoting.Channels.Wipc
{

    public static class WipcBundle
    {
        /// <summary>
        /// The non-generic helper lets the type arguments be inferred from the two values.
        /// </summary>
        public static WipcBundle<TRequest, TResponse> Create<TRequest, TResponse>(TRequest request, TResponse response)
        {
            return new WipcBundle<TRequest, TResponse> (request, response);
        }
    }

    public class WipcBundle<TRequest, TResponse>
    {
        public WipcBundle(TRequest request, TResponse response)
        {
            this.Request    = request;
            this.Response   = response;
        }

        public TRequest Request { get; }
        public TResponse Response { get; }

        public override string ToString()
        {
            return $"Request = {this.Request}, Response = {this.Response}";
        }
    }

}
