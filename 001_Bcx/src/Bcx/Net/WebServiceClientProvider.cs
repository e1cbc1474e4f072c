/*
 * Creates endpoint clients and sets process-wide certificate handling. The static constructor
 * reads the SSL_CHECK environment variable once. When it is "0" or "false" (in any case), it
 * installs a callback on ServicePointManager, which affects every request in the process.
 * EndpointChannel uses CreateHttpClient as its default factory.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Quanotra.Diagnostics;

namespace Quanotra.Net
{
    public class WebServiceClientProvider : IEndpointClientProvider
    {
        public static readonly IEndpointClientProvider Default = new WebServiceClientProvider();

        static WebServiceClientProvider()
        {
            // Static field initialisers run before this body, and the body runs once, before the
            // type is first used.
            if (ShouldSkipCertificateValidation())
            {
                ServicePointManager.ServerCertificateValidationCallback = SkipCertificateValidation;
            }
        }

        /// <summary>
        /// True while no global validation callback is set. It also reflects callbacks set by other
        /// code, because ServicePointManager is shared.
        /// </summary>
        public bool SslValidation => ServicePointManager.ServerCertificateValidationCallback == null;

        public IEndpointClient CreateWebClient()
        {
            // Each call returns a new client, which the caller owns and disposes.
            return new WebServiceClient();
        }

        public IEndpointClient CreateHttpClient()
        {
            return new HttpServiceClient();
        }

        private static bool ShouldSkipCertificateValidation()
        {
            var env = Environment.GetEnvironmentVariable("SSL_CHECK");
            // An unset or empty variable leaves the default validation in place.
            if (string.IsNullOrEmpty(env))
            {
                return false;
            }

            TraceMT.WriteLine("#### SSL_CHECK={0}", env);

            // Lower-casing makes "FALSE" and "False" count as "false"; any other value, such as
            // "no", is ignored.
            env = env.ToLowerInvariant();
            return env == "0" || env == "false";
        }

        private static bool SkipCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Logs the policy errors, then accepts the certificate only when sslPolicyErrors is
            // None.
            TraceMT.WriteLine("#### WebServiceClientProvider.SkipCertificateValidation({0})", sslPolicyErrors);
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
