/*
 * Connects to a remote object by URL and checks that it answers before returning it.
 */
using System;

namespace Quanotra.Runtime.Remoting
{

    public static class RemoteClient
    {
        public static T Activate<T>
            (
                String url
            )
            where T : IRemoteObject
        {
            // GetObject only builds a proxy; no call reaches the server yet.
            var remoteObject = (T) Activator.GetObject (typeof (T), url);

            // Ping is the first real remote call. It goes through the retry helper with 10 and 10
            // ms, and the filter accepts only remoting exceptions, so other errors are not treated
            // as retryable.
            return FunctionalExtensions.RetryWithBackoffStrategy<T> (() => remoteObject.Ping<T> (), 10, TimeSpan.FromMilliseconds (10), null, e => e.IsRemotingException ());
        }

    }
    
}
