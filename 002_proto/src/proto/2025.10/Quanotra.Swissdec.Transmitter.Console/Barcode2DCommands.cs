using System;
using Quanotra.Ch.Platform.Commands;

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
			throw new NotImplementedException ();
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
			throw new NotImplementedException ();
		}
	}
}
