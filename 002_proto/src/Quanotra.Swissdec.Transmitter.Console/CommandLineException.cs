using System;
using System.Runtime.Serialization;

namespace Quanotra.Swissdec.Transmitter
{
	/// <summary>
	/// A mistake in a command line: its message is the error followed by the command's usage.
	/// </summary>
	[Serializable]
	public class CommandLineException : Exception
	{
		/// <summary>
		/// The message is built by options, so options must not be null.
		/// </summary>
		public CommandLineException(ICommandOptions options, Exception innerException)
			: base (options.CreateParsingErrorMessage (innerException.Message), innerException)
		{
			this.Options = options;
		}

		public CommandLineException(ICommandOptions options, string message)
			: base (options.CreateParsingErrorMessage (message))
		{
			this.Options = options;
		}

		protected CommandLineException(SerializationInfo info, StreamingContext context)
			: base (info, context)
		{
		}


		/// <summary>
		/// Not serialized: after deserialization Options is null.
		/// </summary>
		[field: NonSerialized]
		public ICommandOptions Options
		{
			get;
		}
	}
}
