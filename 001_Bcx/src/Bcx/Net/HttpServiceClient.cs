/*
 * Web client specialised for XML requests. It sets XML content-type and accept headers once in its
 * constructor and sends uploads with POST unless another method is named.
 */
using System;
using System.Net;

namespace Quanotra.Net
{
    public class HttpServiceClient : WebServiceClient
    {
        public HttpServiceClient()
        {
            this.WebClient.Headers.Add(HttpRequestHeader.ContentType, "text/xml;charset=\"utf-8\"");
            this.WebClient.Headers.Add(HttpRequestHeader.Accept, "text/xml");
        }

        public override IObservable<string> Upload(string url, Func<string> getData, string method = null)
        {
            // A null method becomes POST, so callers that pass nothing get a POST request.
            method = method ?? "POST";
            return this.WebClient.UploadStringObservable(url, getData, method);
        }
    }
}
