/*
 * Adapts System.Net.WebClient to the endpoint-client interface. Each instance owns one WebClient
 * and exposes observable upload and download calls on it. A static helper turns a WebException
 * that carries a server response into an exception holding the response body.
 */
using System;
using System.Net;
using Quanotra.Diagnostics;
using Quanotra.Win32;

namespace Quanotra.Net
{
    public class WebServiceClient : IEndpointClient
    {
        public WebServiceClient()
        {
            this.WebClient = new WebClient();
        }

        public virtual IObservable<string> Upload(string url, Func<string> getData, string method = null)
        {
            // The method argument is passed on unchanged, including null.
            return this.WebClient.UploadStringObservable(url, getData, method);
        }

        public IObservable<string> Download(string url)
        {
            return this.WebClient.DownloadStringObservable(url);
        }

        public void Dispose()
        {
            // Any pending asynchronous request is cancelled before the client is disposed.
            this.WebClient.CancelAsync();
            this.WebClient.Dispose();
        }

        /// <summary>
        /// Translates the <see cref="WebException"/> in a more descriptive <see cref="WebServiceClientException"/>.
        /// </summary>
        public static Exception TranslateException(Exception e)
        {
            var webEx = e as WebException;

            // Only web errors that carry a server response are translated; any other exception is
            // returned unchanged.
            if ((webEx != null) && (webEx.Response != null))
            {
                try
                {
                    // The response body is read into the new exception, and the original
                    // WebException is kept as its inner exception.
                    return new WebServiceClientException(webEx.Response.GetContent(), webEx);
                }
                catch
                {
                }
            }

            // If reading the response throws, that failure is ignored and the original exception
            // is returned.
            return e;
        }

        protected WebClient WebClient { get; }
    }
}
