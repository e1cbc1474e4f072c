/*
 * Talks SOAP to the distributor of one configuration; instances are cached per configuration in a
 * static concurrent map. A non-export configuration takes its URL from SD_DISTRIBUTOR_URL or from
 * the app setting named after its enum value, and creates its channel lazily. Each operation
 * builds a body element in Namespace, wraps it with ToSoap, uploads it over the channel, unwraps
 * the answer with FromSoap and reads child elements. Export configurations get no URL and no
 * channel: CreateDeclareSalaryRequest still works, but every sending call throws
 * InvalidOperationException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Quanotra.Net;
using Quanotra.Xml;

namespace Quanotra.Swissdec
{
    /// <summary>
    /// The distributor (PIV server) of a configuration.
    /// </summary>
    public sealed class Distributor : IEndpoint
    {
        public static readonly XNamespace Namespace = "http://www.swissdec.ch/schema/sd/20200220/SalaryDeclarationService";

        public static Distributor Get(Configuration configuration)
        {
            // If the constructor throws, for example for a missing URL, nothing is cached, and the
            // next call tries again.
            return distributors.GetOrAdd (configuration, c => new Distributor (c));
        }

        private Distributor(Configuration configuration)
        {
            this.Configuration = configuration;

            if (!this.IsExport)
            {
                // The environment variable overrides the setting for every non-export
                // configuration; otherwise the first enum name whose value equals the
                // configuration and has a non-null app setting wins.
                this.Url = Environment.GetEnvironmentVariable ("SD_DISTRIBUTOR_URL")
                    ?? Enum.GetNames (typeof (Configuration))
                        .Where (name => Enum.Parse (typeof (Configuration), name).Equals (configuration))
                        .Select (name => ConfigurationManager.AppSettings[name])
                        .FirstOrDefault (url => url != null)
                    ?? throw new ConfigurationErrorsException ($"sd.exe.config gives no distributor URL for {configuration}");
                // Lazy defers channel creation until the first send or ping.
                this.channel = new Lazy<IEndpointChannel> (() => EndpointChannel.Create (this));
            }
        }

        public Configuration Configuration { get; }
        public string Url { get; }

        /// <summary>True for the export/import procedure (Eiv, EivPlain): nothing is sent.</summary>
        public bool IsExport => this.Configuration == Configuration.Eiv || this.Configuration == Configuration.EivPlain;

        /// <summary>
        /// Turns a web service failure with a SOAP fault body into a SoapFaultException that keeps
        /// the original as the inner exception; any other exception is returned unchanged.
        /// </summary>
        public Func<Exception, Exception> ToBusinessError => e =>
        {
            var response = (WebServiceClient.TranslateException (e) as WebServiceClientException)?.Response;
            var fault = Soap.IsSoap (response) ? SoapFault.TryCreate (FromSoap (response)) : null;

            return fault != null ? new SoapFaultException (fault, e) : e;
        };

        public Func<Exception, bool> IsBusinessError => e => e is SoapFaultException;

        public IPingOp CreatePingOp(ITimeService timeService)
        {
            return new DistributorPingOp (timeService);
        }

        public DistributorPingOp Ping(ITimeService timeService)
        {
            // Blocks until the ping completes; the cast relies on the channel using the op made by
            // CreatePingOp.
            return (DistributorPingOp) this.GetChannel ().Ping (timeService).WaitLast ();
        }

        /// <summary>Sends the operands; returns the distributor's result, their product rounded to 2 decimals.</summary>
        public decimal CheckInteroperability(decimal operand1, decimal operand2)
        {
            // Operands 2 and 3.5 are sent as the text of Operand1 and Operand2; a missing Result
            // element makes the decimal cast throw.
            var response = this.Send (ToSoap (new XElement (Namespace + "CheckInteroperability",
                new XElement (Namespace + "Operand1", operand1),
                new XElement (Namespace + "Operand2", operand2))));

            return (decimal) response.Element (Namespace + "Result");
        }

        public string CreateDeclareSalaryRequest(XDocument declaration, IEnumerable<string> receivers, bool testCase, string caseToSubstitute)
        {
            // LINQ to XML skips null content, so TestCase and CaseToSubstitute appear only when
            // set. The declaration root already has a parent, so it is added as a copy.
            return ToSoap (new XElement (Namespace + "DeclareSalary",
                receivers.Select (receiver => new XElement (Namespace + "Receiver", receiver)),
                testCase ? new XElement (Namespace + "TestCase", true) : null,
                caseToSubstitute != null ? new XElement (Namespace + "CaseToSubstitute", caseToSubstitute) : null,
                new XElement (Namespace + "SalaryDeclaration", declaration.Root)));
        }

        public string DeclareSalary(XDocument declaration, IEnumerable<string> receivers, bool testCase, string caseToSubstitute)
        {
            var response = this.Send (this.CreateDeclareSalaryRequest (declaration, receivers, testCase, caseToSubstitute));

            // Null when the response has no JobKey element.
            return (string) response.Element (Namespace + "JobKey");
        }

        public DistributorResult GetResult(string jobKey, string receiver)
        {
            var response = this.Send (JobRequest ("GetResult", jobKey, receiver));

            // Enum.Parse throws when State is missing or names no DistributorResultState member;
            // Document is null without a SalaryDeclarationResult element.
            return new DistributorResult (
                (DistributorResultState) Enum.Parse (typeof (DistributorResultState), (string) response.Element (Namespace + "State")),
                response.Element (Namespace + "SalaryDeclarationResult"));
        }

        public void ReleaseCompletion(string jobKey, string receiver)
        {
            this.Send (JobRequest ("ReleaseCompletion", jobKey, receiver));
        }

        public void Acknowledge(string jobKey, string receiver)
        {
            this.Send (JobRequest ("Acknowledge", jobKey, receiver));
        }

        public override string ToString()
        {
            // Shows "export" when there is no URL, as for export configurations.
            return $"{this.Configuration} ({this.Url ?? "export"})";
        }

        internal static string ToSoap(XElement body)
        {
            var document = new XmlDocument ();
            // Serialized without formatting and reloaded, because the envelope helper works on an
            // XmlDocument.
            document.LoadXml (body.ToString (SaveOptions.DisableFormatting));

            return document.ToSoap ().OuterXml;
        }

        internal static XElement FromSoap(string soap)
        {
            var document = new XmlDocument ();
            document.LoadXml (soap);

            // Unwraps the envelope, then reparses its document element as an XElement.
            return XElement.Parse (document.FromSoap ().DocumentElement.OuterXml);
        }

        private static string JobRequest(string operation, string jobKey, string receiver)
        {
            return ToSoap (new XElement (Namespace + operation,
                new XElement (Namespace + "JobKey", jobKey),
                new XElement (Namespace + "Receiver", receiver)));
        }

        private XElement Send(string request)
        {
            // Blocks until the upload yields its last value, the response text.
            return FromSoap (this.GetChannel ().Upload (() => request, false).WaitLast ());
        }

        private IEndpointChannel GetChannel()
        {
            // Export configurations have no channel, so any send fails here.
            return this.channel?.Value ?? throw new InvalidOperationException ($"{this.Configuration} sends nothing: its requests are exported");
        }

        private static readonly ConcurrentDictionary<Configuration, Distributor> distributors = new ConcurrentDictionary<Configuration, Distributor> ();
        private readonly Lazy<IEndpointChannel> channel;
    }

    /// <summary>
    /// Parsed by name from the State text of GetResult, so these names must match the response
    /// exactly.
    /// </summary>
    public enum DistributorResultState
    {
        Processing,
        CompletionReleaseRequired,
        Available
    }

    /// <summary>
    /// What GetResult answers for a receiver.
    /// </summary>
    public sealed class DistributorResult
    {
        public DistributorResult(DistributorResultState state, XElement document)
        {
            this.State = state;
            this.Document = document;
        }

        public DistributorResultState State { get; }
        public XElement Document { get; }
    }
}
