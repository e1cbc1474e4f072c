/*
 * Wraps a command's failure as an exception that is also a command event, its message being the
 * verb, " -- " and the inner exception's message.
 */
using System;
using System.Runtime.Serialization;

namespace Quanotra.Swissdec.Transmitter
{
	/// <summary>
	/// The failure of a command, as it goes on the <see cref="IEventBus"/>.
	/// </summary>
	[Serializable]
	public class CommandException : Exception, ICommandEvent
	{
		public CommandException(string commandVerb, object context, Guid commandId, Exception innerException)
			: base (string.Format ("{0} -- {1}", commandVerb, innerException.Message), innerException)
		{
			this.CommandVerb = commandVerb;
			this.Context     = context;
			this.CommandId   = commandId;
		}

		protected CommandException(SerializationInfo info, StreamingContext context)
			: base (info, context)
		{
			// Context is NonSerialized and not read back, so a deserialized exception has a null
			// Context.
			this.CommandVerb = info.GetString (nameof (CommandVerb));
			this.CommandId   = (Guid) info.GetValue (nameof (CommandId), typeof (Guid));
		}


		public string CommandVerb
		{
			get;
		}

		[field: NonSerialized]
		public object Context
		{
			get;
		}

		public Guid CommandId
		{
			get;
		}


		/// <summary>
		/// Stores the verb and command ID under their property names, matching the serialization
		/// constructor.
		/// </summary>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData (info, context);

			info.AddValue (nameof (CommandVerb), this.CommandVerb);
			info.AddValue (nameof (CommandId), this.CommandId);
		}
	}
}
