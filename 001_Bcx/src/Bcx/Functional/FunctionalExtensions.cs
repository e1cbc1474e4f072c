/*
 * Calls a function until it returns, sleeping with exponential backoff between failures and
 * rethrowing the mapped error once attempts run out or shouldRetry declines.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Quanotra
{
    public static class FunctionalExtensions
    {
        public static T RetryWithBackoffStrategy<T>(Func<T> func, int retryCount, TimeSpan delay, Func<Exception, Exception> toBusinessError, Func<Exception, bool> shouldRetry)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return func();
                }
                catch (Exception e)
                {
                    var error = toBusinessError?.Invoke(e) ?? e;

                    // retryCount counts every call, so 3 allows three, and shouldRetry is not
                    // asked after the last call.
                    if (attempt >= retryCount || !shouldRetry(error))
                    {
                        ExceptionDispatchInfo.Capture(error).Throw();
                    }
                }

                // With a 100 ms delay the waits are 100, 200 and 400 ms; the shift stops growing
                // at 16.
                Thread.Sleep(TimeSpan.FromTicks(delay.Ticks << Math.Min(attempt - 1, 16)));
            }
        }
    }
}
