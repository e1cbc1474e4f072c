/*
 * Exception that carries the text of a failed web response. Its message is empty and the body is
 * in Response. The serialization constructor and GetObjectData store and restore that text under
 * the key "Response", so it survives serialization.
 */
using System;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Quanotra.Net
{
    [Serializable]
    public sealed class WebServiceClientException : Exception
    {
        public WebServiceClientException(string response, WebException innerException)
            : base(string.Empty, innerException)
        {
            this.Response = response;
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        private WebServiceClientException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The key must match the one written by GetObjectData, or deserialization fails to
            // find the value.
            this.Response = info.GetString("Response");
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Response", this.Response);
            base.GetObjectData(info, context);
        }

        public string Response { get; }
    }
}
