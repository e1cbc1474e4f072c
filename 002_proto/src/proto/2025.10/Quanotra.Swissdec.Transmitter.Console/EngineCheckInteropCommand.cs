using System;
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
			throw new NotImplementedException ();
		}
	}

}
