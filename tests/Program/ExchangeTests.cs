using System.Text.RegularExpressions;
using Xunit;

namespace Quanotra.Tests.Program
{
	public class ExchangeTests
	{
		[Fact]
		public void PingPrintsRoundTripAndShiftedClockOffset()
		{
			using (var standIn = new StandIn ())
			using (var sd = new Sd ())
			{
				sd.RunWith (standIn.Setup, "ping", "-n", "2", "-t", "0.1", "-d", "5");

				Assert.Equal (0, sd.ExitCode);
				// Exactly two ping lines must match, and the offset may read 299 or 300 whole
				// seconds.
				Assert.Equal (2, Regex.Matches (sd.Output, @"round trip \d+ ms, clock offset -(299|300)\.\d{3} s").Count);
			}
		}

		[Fact]
		public void PingToStoppedDistributorPrintsItsErrorAndFails()
		{
			var standIn = new StandIn ();
			standIn.Dispose ();

			using (var sd = new Sd ())
			{
				sd.RunWith (standIn.Setup, "ping");

				Assert.NotEqual (0, sd.ExitCode);
				Assert.Contains ("1 of 1 pings", sd.Output);
			}
		}

		[Theory]
		[InlineData ("1234.56 x 2.50 = 3086.40 (distributor), 3086.40 (sd): match", "-o", "2.50")]
		[InlineData ("1234,56 x 2,50 = 3086,40 (distributor), 3086,40 (sd): match", "--dsep=,", "-o", "2,50")]
		public void CheckComparesDistributorAnswerWithOwnResult(string expected, params string[] args)
		{
			using (var standIn = new StandIn ())
			using (var sd = new Sd ())
			{
				sd.RunWith (standIn.Setup, System.Linq.Enumerable.ToArray (System.Linq.Enumerable.Concat (new[] { "check" }, args)));

				Assert.Equal (0, sd.ExitCode);
				Assert.Contains (expected, sd.Output);
			}
		}
	}
}
