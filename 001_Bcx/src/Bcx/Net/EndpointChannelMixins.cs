/*
 * Adds a short retry step used by both channel variants. A failing upload is retried through
 * RetryWithBackoffStrategy, using the endpoint's business-error rules, a count of 2 and a fixed
 * 200 ms period between attempts.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace Quanotra.Net
{
    internal static class EndpointChannelMixins
    {
        public static IObservable<string> Debounce(this IObservable<string> operation, IEndpoint endpoint, IScheduler scheduler)
        {
            return operation.RetryWithBackoffStrategy(Const.DebounceCount, endpoint.ToBusinessError, endpoint.IsBusinessError, _ => Const.DebouncePeriod, scheduler);
        }

        private static class Const
        {
            public const int DebounceCount = 2;
            public static readonly TimeSpan DebouncePeriod = TimeSpan.FromMilliseconds(200);
        }
    }
}
