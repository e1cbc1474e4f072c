/*
 * Pings a distributor Count times, Period apart, printing each round trip and clock offset or
 * error, optionally saving all results as JSON, and failing the command when any ping failed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Quanotra.Ch.Platform.Commands;

namespace Quanotra.Swissdec.Transmitter
{
	public class EnginePingCommand : Command<IEnginePingOptions, Engine>
	{
		public EnginePingCommand(IEnginePingOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Engine target)
		{
			var distributor = Distributor.Get (this.Options.Configuration);
			var timeService = TimeService.Delayed (this.Options.Delay);
			var pings       = new DistributorPingOp[this.Options.Count];

			this.WriteLine (null, "ping {0}", distributor);

			for (var i = 0; i < pings.Length; i++)
			{
				// The pause comes between pings only, so Count 3 sleeps twice.
				if (i > 0)
				{
					Thread.Sleep (this.Options.Period);
				}

				pings[i] = distributor.Ping (timeService);

				if (pings[i].Error == null)
				{
					this.WriteLine (null, "{0}: round trip {1:0} ms, clock offset {2:+0.000;-0.000} s", i + 1, pings[i].RoundTrip.TotalMilliseconds, pings[i].ClockOffset.TotalSeconds);
				}
				else
				{
					this.WriteLine (ConsoleColor.Red, "{0}: {1}", i + 1, pings[i].Error.Message);
				}
			}

			if (this.Options.StatusPath != null)
			{
				var path = Cabinet.StatusPath (this.Options, 1);
				// Each ping, failed or not, gets an entry; Error is set only on failures.
				var status = new
				{
					Distributor = distributor.Url,
					Pings = pings.Select (p => new { RoundTripMs = p.RoundTrip.TotalMilliseconds, ClockOffsetSeconds = p.ClockOffset.TotalSeconds, Error = p.Error?.Message })
				};

				File.WriteAllText (path, JsonConvert.SerializeObject (status, Formatting.Indented));
			}

			// Raised after output and status, e.g. "2 of 5 pings to ... failed"; with Count 0
			// nothing is pinged and nothing fails.
			var failed = pings.Count (p => p.Error != null);
			if (failed > 0)
			{
				throw new InvalidOperationException ($"{failed} of {pings.Length} pings to {distributor} failed");
			}
		}
	}

}
