/*
 * Identifies each entity by a Guid. The parameterless constructor draws a new one, and JSON
 * deserialization passes the stored one through the Guid constructor. Hashing and equality use
 * only EntityId, so instances sharing a Guid are equal.
 */
using System;
using Newtonsoft.Json;

namespace Quanotra
{
    [Serializable]
	public class Entity : IEntity
	{
		public Entity()
			: this(Guid.NewGuid())
		{
		}

		[JsonConstructor]
		public Entity(Guid entityId)
		{
			this.EntityId = entityId;
		}

		#region IEntity Members

		[JsonProperty]
		public Guid EntityId
		{
			get;
		}

		#endregion

		#region Standard overrides

		public override string ToString()
		{
			return string.Format ("EntityId={0}", this.EntityId.ToStringInline());
		}

		public override int GetHashCode()
		{
			return this.EntityId.GetHashCode ();
		}

		public sealed override bool Equals(object obj)
		{
			// An object that is not an IEntity becomes null here, so the result is false.
			return this.Equals (obj as IEntity);
		}

		public virtual bool Equals(IEntity other)
		{
			if (other == null)
			{
				return false;
			}

			return (this.EntityId == other.EntityId);
		}

		#endregion
	}
}
