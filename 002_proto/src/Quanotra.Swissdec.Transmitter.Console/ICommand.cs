using System;
using System.Collections.Generic;

namespace Quanotra.Swissdec.Transmitter
{
	/// <summary>
	/// A command sent on the <see cref="ICommandBus"/> to the target with the ID <see cref="TargetId"/>.
	/// </summary>
	public interface ICommand : IEntity
	{
		string CommandVerb { get; }

		object Context { get; }

		Guid TargetId { get; }

		/// <summary>
		/// Receives the target resolved from TargetId and the bus that carries the command's
		/// output.
		/// </summary>
		void Execute(ICommandTarget target, IEventBus eventBus);
	}

	/// <summary>
	/// A command run by the client itself, without the server.
	/// </summary>
	public interface IInternalCommand
	{
		void Execute();
	}

	/// <summary>
	/// The options of a command line.
	/// </summary>
	public interface ICommandOptions
	{
		string CommandVerb { get; }

		object Context { get; }

		string CurrentWorkingDirectory { get; }

		IEnumerable<string> CommandLine { get; }

		bool Help { get; }

		bool IsInternal { get; }

		void ShowHelp();

		ICommand CreateCommand();

		IInternalCommand CreateInternalCommand();

		/// <summary>
		/// Builds the message of a CommandLineException: the error followed by the usage.
		/// </summary>
		string CreateParsingErrorMessage(string innerMessage);
	}
}
