/*
 * Carries a Reasons value that says why signature checking failed, and keeps it across
 * serialization.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Quanotra.Security
{
	[Serializable]
	public sealed class SignatureException : Exception
	{
		public SignatureException(Reasons reason)
		{
			this.Reason = reason;
		}

		public SignatureException(Reasons reason, string message)
			: base(message)
		{
			this.Reason = reason;
		}

		public SignatureException(Reasons reason, string message, Exception innerException)
			: base(message, innerException)
		{
			this.Reason = reason;
		}

		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		private SignatureException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// Reads back the value written under the "Reason" key in GetObjectData, so both sides
			// must use the same key.
			this.Reason = (Reasons)info.GetValue("Reason", typeof(Reasons));
		}

		public Reasons Reason { get; private set; }

		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("Reason", this.Reason);
			base.GetObjectData(info, context);
		}

		/// <summary>
		/// Missing means there is no signature, Tampered that it does not match, and Expired that
		/// it is past its validity.
		/// </summary>
		public enum Reasons
		{
			Missing,
			Tampered,
			Expired
		}
	}
}
