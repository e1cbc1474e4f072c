/*
 * Holds the two application-level commands: the bare verb lists the engine's open cabinets, and
 * exit asks the application to end.
 */
using System;
using System.Linq;
using Quanotra.Ch.Platform.Commands;

namespace Quanotra.Swissdec.Transmitter
{
	/// <summary>
	/// "sd": reports that the server runs, with its open cabinets.
	/// </summary>
	public class RootCommand : Command<RootCommandOptions, CommandTargetSurrogate>
	{
		public RootCommand(RootCommandOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(CommandTargetSurrogate target)
		{
			// Snapshot to an array so the count checked below matches the cabinets printed.
			var cabinets = target.Application.Engine.Cabinets.ToArray ();

			this.WriteLine (ConsoleColor.Cyan, "{0} -- Server running.", this.CommandVerb);

			foreach (var cabinet in cabinets)
			{
				this.WriteLine (null, "  {0}", cabinet);
			}

			// With no cabinet open, a single placeholder line follows the header instead of an
			// empty list.
			if (cabinets.Length == 0)
			{
				this.WriteLine (null, "  No open cabinet.");
			}
		}
	}

	/// <summary>
	/// "sd exit": ends the server.
	/// </summary>
	public class ApplicationExitCommand : Command<IApplicationExitOptions, CommandTargetSurrogate>
	{
		/// <summary>
		/// Passes a null context to the base, and Execute writes no output of its own.
		/// </summary>
		public ApplicationExitCommand(IApplicationExitOptions options, Guid targetId)
			: base (options, null, targetId)
		{
		}


		protected override void Execute(CommandTargetSurrogate target)
		{
			target.Application.Exit ();
		}
	}
}
