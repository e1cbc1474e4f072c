/*
 * Two entries to the barcode writer: one resolves case specs in a cabinet on the server and writes
 * images for each case's declaration, the other runs in the client on one declaration file.
 */
using System;
using System.Linq;
using Quanotra.Ch.Platform.Commands;
using Quanotra.ConsoleUI;

namespace Quanotra.Swissdec.Transmitter
{
	public class CabinetBarCode2DCommand : Command<IBarcode2DOptions, Cabinet>
	{
		public CabinetBarCode2DCommand(IBarcode2DOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Cabinet target)
		{
			if (!this.Options.CaseSpecs.Any ())
			{
				throw new CommandLineException (this.Options, "Missing case specification (-c)");
			}

			// All specs are resolved before any image is written, so an unknown case fails the
			// command with nothing produced.
			var cases = CommandMistake.Check (this.Options, () => this.Options.CaseSpecs.Select (target.GetCase).ToArray ());

			foreach (var path in cases.SelectMany (c => Barcode2D.Write (this.Options, c.DeclarationPath)))
			{
				this.WriteLine (null, path);
			}
		}
	}

	public class InternalBarcode2DCommand : IInternalCommand
	{
		public InternalBarcode2DCommand(IBarcode2DOptions options)
		{
			this.Options = options;
		}


		public IBarcode2DOptions Options
		{
			get;
		}


		public void Execute()
		{
			if (this.Options.Arguments.Count () != 1)
			{
				throw new CommandLineException (this.Options, "Expected one IN-DECLARATION-FILE");
			}

			// Path.Combine returns the argument itself when it is absolute; a relative one is
			// taken from the client's folder.
			var declarationPath = System.IO.Path.Combine (this.Options.CurrentWorkingDirectory, this.Options.Arguments.Single ());

			foreach (var path in Barcode2D.Write (this.Options, declarationPath))
			{
				Con.WriteLine ("{0}", path);
			}
		}
	}
}
