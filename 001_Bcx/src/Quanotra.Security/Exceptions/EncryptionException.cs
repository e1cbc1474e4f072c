/*
 * Marks an encryption failure and can be serialized.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Quanotra.Security
{
	[Serializable]
	public sealed class EncryptionException : Exception
	{
		public EncryptionException()
		{
		}

		public EncryptionException(string message)
			: base(message)
		{
		}

		public EncryptionException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Rebuilds the exception on deserialization; it adds no state beyond the base exception.
		/// </summary>
		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		private EncryptionException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
