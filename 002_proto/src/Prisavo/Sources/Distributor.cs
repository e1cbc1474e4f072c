using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Quanotra.Swissdec
{
    /// <summary>
    /// The distributor (PIV server) of a configuration.
    /// </summary>
    public sealed class Distributor
    {
        public static Distributor Get(Configuration configuration)
        {
            throw new NotImplementedException ();
        }

        public Configuration Configuration { get; }
        public string Url { get; }

        /// <summary>True for the export/import procedure (Eiv, EivPlain): nothing is sent.</summary>
        public bool IsExport => this.Configuration == Configuration.Eiv || this.Configuration == Configuration.EivPlain;

        public string CreateDeclareSalaryRequest(XDocument declaration, IEnumerable<string> receivers, bool testCase, string caseToSubstitute)
        {
            throw new NotImplementedException ();
        }

        public string DeclareSalary(XDocument declaration, IEnumerable<string> receivers, bool testCase, string caseToSubstitute)
        {
            throw new NotImplementedException ();
        }

        public DistributorResult GetResult(string jobKey, string receiver)
        {
            throw new NotImplementedException ();
        }

        public void ReleaseCompletion(string jobKey, string receiver)
        {
            throw new NotImplementedException ();
        }

        public void Acknowledge(string jobKey, string receiver)
        {
            throw new NotImplementedException ();
        }
    }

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
