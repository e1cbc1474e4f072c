/*
 * Parses the close verb, which takes only a cabinet reference id. It creates a close command
 * addressed to the engine's entity, not to a cabinet's. The option is registered before Parse so
 * its callback fires during parsing.
 */
using System.Collections.Generic;
using Quanotra.Ch.Platform.Commands;

namespace Quanotra.Swissdec.Transmitter
{
	/// <summary>
	/// Provides the <see cref="CommandOptions"/> for the "sd close" command.
	/// </summary>
	public class EngineCloseCabinetOptions : CabinetCommandOptions, IEngineCloseCabinetOptions
	{
		internal const string Verb = "close";


		public EngineCloseCabinetOptions(object context, string cwd, IEnumerable<string> args)
			: base (context, cwd, args)
		{
			AddCabinetReferenceIdOption ();

			Arguments = Parse (args);
		}


		public override string CommandVerb
		{
			get
			{
				return Verb;
			}
		}


		public override ICommand CreateCommand()
		{
			var engine = Application.Current.Engine;

			return new EngineCloseCabinetCommand (this, Context, engine.EntityId);
		}
	}
}
