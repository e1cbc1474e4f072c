/*
 * Checks that a distributor's calculation matches the local one: it multiplies a fixed operand by
 * the given one, compares with its own rounded product, prints the result, optionally writes a
 * JSON status file, and throws on mismatch.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Quanotra.Ch.Platform.Commands;

namespace Quanotra.Swissdec.Transmitter
{
	public class EngineCheckInteropCommand : Command<IEngineCheckInteropOptions, Engine>
	{
		public EngineCheckInteropCommand(IEngineCheckInteropOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Engine target)
		{
			var distributor = Distributor.Get (this.Options.Configuration);
			var operand2    = this.Options.Operand2 ?? 1.00m;
			// Example: with Operand2 1.005 the product 1240.7328 rounds to 1240.73; without
			// Operand2 it is 1234.56.
			var expected    = Math.Round (Operand1 * operand2, 2, MidpointRounding.AwayFromZero);
			var culture     = (CultureInfo) CultureInfo.InvariantCulture.Clone ();

			// The chosen separator affects only the printed line; the JSON status keeps numeric
			// values.
			culture.NumberFormat.NumberDecimalSeparator = this.Options.DecimalSeparator;

			this.WriteLine (null, "check {0}", distributor);

			var result = distributor.CheckInteroperability (Operand1, operand2);
			this.WriteLine (result == expected ? (ConsoleColor?) null : ConsoleColor.Red, string.Format (culture, "{0} x {1} = {2} (distributor), {3} (sd): {4}",
				Operand1, operand2, result, expected, result == expected ? "match" : "MISMATCH"));

			if (this.Options.StatusPath != null)
			{
				var path = Cabinet.StatusPath (this.Options, 1);
				var status = new { Distributor = distributor.Url, Operand1, Operand2 = operand2, Result = result, Expected = expected, Match = result == expected };

				File.WriteAllText (path, JsonConvert.SerializeObject (status, Formatting.Indented));
			}

			// Thrown after the status file is written, so a mismatch is recorded before the
			// command fails.
			if (result != expected)
			{
				throw new InvalidOperationException ($"{distributor} computes {result}, sd {expected}");
			}
		}


		private const decimal Operand1 = 1234.56m;
	}

}
