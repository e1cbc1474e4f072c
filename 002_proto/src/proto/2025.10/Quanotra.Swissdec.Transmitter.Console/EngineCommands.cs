using System;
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
			throw new NotImplementedException ();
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
			throw new NotImplementedException ();
		}
	}

}
