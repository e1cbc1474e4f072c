/*
 * Turns the nullable online state of a channel into plain boolean streams. The unknown (null)
 * state is filtered out, and the result can gate an operation until the channel is online.
 */
using System;
using System.Reactive.Linq;

namespace Quanotra.Net
{
    public static class EndpointChannelExtensions
    {
        public static IObservable<bool> Online(this IEndpointChannel self)
        {
            // NonNull drops the initial unknown state, so the first value seen is a real answer.
            return self.OnlineState.NonNull().Select(x => x.Value);
        }

        public static IObservable<bool> Offline(this IEndpointChannel self)
        {
            return self.OnlineState.NonNull().Select(x => !x.Value);
        }

        public static IObservable<T> StartWhenOnline<T>(this IEndpointChannel self, IObservable<T> operation)
        {
            // Online() is passed to RunWhen, and only the first value is kept, so the returned
            // sequence completes after one element.
            return operation.RunWhen(self.Online()).FirstAsync();
        }
    }
}
