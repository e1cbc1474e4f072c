using System;
using Quanotra.Ch.Platform.Commands;

namespace Quanotra.Swissdec.Transmitter
{
	public class CabinetGetStatusCommand : Command<ICabinetGetStatusOptions, Cabinet>
	{
		public CabinetGetStatusCommand(ICabinetGetStatusOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Cabinet target)
		{
			throw new NotImplementedException ();
		}
	}

	public class CabinetCompleteCommand : Command<ICabinetCompleteOptions, Cabinet>
	{
		public CabinetCompleteCommand(ICabinetCompleteOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Cabinet target)
		{
			throw new NotImplementedException ();
		}
	}

	public class CabinetCreateCaseCommand : Command<ICabinetCreateCaseOptions, Cabinet>
	{
		public CabinetCreateCaseCommand(ICabinetCreateCaseOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Cabinet target)
		{
			throw new NotImplementedException ();
		}
	}

	public class CabinetReleaseCompletionCommand : Command<ICabinetReleaseCompletionOptions, Cabinet>
	{
		public CabinetReleaseCompletionCommand(ICabinetReleaseCompletionOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Cabinet target)
		{
			throw new NotImplementedException ();
		}
	}

	public class CabinetNotifyCommand : Command<ICabinetNotifyOptions, Cabinet>
	{
		public CabinetNotifyCommand(ICabinetNotifyOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Cabinet target)
		{
			throw new NotImplementedException ();
		}
	}

	public class CabinetStowCommand : Command<ICabinetStowOptions, Cabinet>
	{
		public CabinetStowCommand(ICabinetStowOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Cabinet target)
		{
			throw new NotImplementedException ();
		}
	}

	public class CabinetMergeCommand : Command<ICabinetMergeOptions, Cabinet>
	{
		public CabinetMergeCommand(ICabinetMergeOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Cabinet target)
		{
			throw new NotImplementedException ();
		}
	}

	public class CabinetLogCommand : Command<ICabinetLogOptions, Cabinet>
	{
		public CabinetLogCommand(ICabinetLogOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Cabinet target)
		{
			throw new NotImplementedException ();
		}
	}

}
