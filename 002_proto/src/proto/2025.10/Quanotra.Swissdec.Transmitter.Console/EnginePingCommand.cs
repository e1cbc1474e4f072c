using System;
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
			throw new NotImplementedException ();
		}
	}

}
