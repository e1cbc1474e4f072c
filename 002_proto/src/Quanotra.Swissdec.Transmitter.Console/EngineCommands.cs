/*
 * Opens and closes cabinets on the engine: open reports the case count and can start and wait for
 * all cases, close looks up a cabinet by reference ID and closes it.
 */
using System;
using System.Linq;
using Quanotra.Ch.Platform.Commands;

namespace Quanotra.Swissdec.Transmitter
{
	public class EngineOpenCabinetCommand : Command<IEngineOpenCabinetOptions, Engine>
	{
		public EngineOpenCabinetCommand(IEngineOpenCabinetOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Engine target)
		{
			var cabinet = CommandMistake.Check (this.Options, () => target.Open (this.Options));

			this.WriteLine (ConsoleColor.Cyan, "{0} -- {1} open, {2} case(s).", this.CommandVerb, cabinet, cabinet.Cases.Count ());

			// Without --run an empty list goes to Complete, whose wait then returns at once, so it
			// only writes the status.
			cabinet.Complete (this.Options, this.Options.Run ? cabinet.Cases : Enumerable.Empty<Case> ());

			if (this.Options.Wait)
			{
				cabinet.GetStates ().ForEach (line => this.WriteLine (null, "  {0}", line));
			}
		}
	}

	public class EngineCloseCabinetCommand : Command<IEngineCloseCabinetOptions, Engine>
	{
		public EngineCloseCabinetCommand(IEngineCloseCabinetOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Engine target)
		{
			// A lookup failure becomes a command-line error; Close itself runs unguarded.
			var cabinet = CommandMistake.Check (this.Options, () => target.OpenCabinet (this.Options.CabinetReferenceId));

			target.Close (cabinet);

			this.WriteLine (ConsoleColor.Cyan, "{0} -- {1} closed.", this.CommandVerb, cabinet);
		}
	}

}
