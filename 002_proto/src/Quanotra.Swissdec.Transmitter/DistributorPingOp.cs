/*
 * Measures one ping: CreateRequestData starts a stopwatch, and SetResponse reads the elapsed round
 * trip and compares the distributor's reported time with the local clock. The offset assumes that
 * the distributor stamped its time halfway through the round trip. SetError records a failure
 * instead of a response.
 */
using System;
using System.Diagnostics;
using System.Xml.Linq;
using Quanotra.Net;

namespace Quanotra.Swissdec
{
    /// <summary>
    /// A ping of the distributor: its round trip and the distributor's clock against the local one.
    /// </summary>
    public sealed class DistributorPingOp : IPingOp
    {
        public DistributorPingOp(ITimeService timeService)
        {
            // With no time service given, the local one is used.
            this.timeService = timeService ?? TimeService.Local;
        }

        public TimeSpan RoundTrip { get; private set; }

        /// <summary>The distributor's clock minus the local clock.</summary>
        public TimeSpan ClockOffset { get; private set; }

        public Exception Error { get; private set; }

        public string CreateRequestData()
        {
            this.stopwatch.Start ();

            return Distributor.ToSoap (new XElement (Distributor.Namespace + "Ping"));
        }

        public IPingOp SetResponse(string response)
        {
            this.RoundTrip = this.stopwatch.Elapsed;

            var distributorTime = (DateTimeOffset) Distributor.FromSoap (response).Element (Distributor.Namespace + "Time");
            // The local time at the midpoint is now minus half the round trip: 200 ms round trip,
            // local 12:00:00.300 and distributor 12:00:00.250 give a midpoint of 12:00:00.200 and
            // an offset of +50 ms.
            this.ClockOffset = distributorTime - (this.timeService.Now - TimeSpan.FromTicks (this.RoundTrip.Ticks / 2));

            return this;
        }

        public IPingOp SetError(Exception error)
        {
            this.Error = error;

            return this;
        }

        private readonly ITimeService timeService;
        private readonly Stopwatch stopwatch = new Stopwatch ();
    }
}
