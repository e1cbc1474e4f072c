/*
 * Adds cancellation-token support to WebClient's task-based string download and upload, and
 * exposes both as Rx observables. Cancelling the token calls CancelAsync on the client while the
 * request runs. The observables start one request per subscription and cancel it when the
 * subscription is disposed.
 */
using System;
using System.Net;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Quanotra
{
    /// <see cref="https://stackoverflow.com/questions/45266613/httpclient-vs-webclient-when-should-we-use-httpclient-over-webclient/52966156?noredirect=1#comment119668425_52966156"/>
    public static class WebClientExtensions
    {
        public static IObservable<string> DownloadStringObservable(this WebClient self, string url)
        {
            // Disposing the subscription before the result arrives cancels the token, which
            // reaches CancelAsync through the overload below.
            return Observable.FromAsync(ct => self.DownloadStringTaskAsync(url, ct));
        }

        public static IObservable<string> UploadStringObservable(this WebClient self, string url, Func<string> getData, string method = null)
        {
            // getData runs at each subscription, so the payload is built only when a request
            // actually starts.
            return Observable.FromAsync(ct => self.UploadStringTaskAsync(url, method, getData(), ct));
        }

        public static async Task<string> DownloadStringTaskAsync(this WebClient self, string url, CancellationToken cancellationToken)
        {
            // The registration is removed in finally so that a later cancel of the same token no
            // longer aborts whatever the client is doing then.
            var ctRegistration = cancellationToken.Register(self.CancelAsync);
            try
            {
                return await self.DownloadStringTaskAsync(url);
            }
            finally
            {
                ctRegistration.Dispose();
            }
        }

        public static async Task<string> UploadStringTaskAsync(this WebClient self, string url, string method, string data, CancellationToken cancellationToken)
        {
            // Same registration pattern as the download: cancel maps to CancelAsync only while
            // this upload runs.
            var ctRegistration = cancellationToken.Register(self.CancelAsync);
            try
            {
                return await self.UploadStringTaskAsync(url, method, data);
            }
            finally
            {
                ctRegistration.Dispose();
            }
        }
    }
}
