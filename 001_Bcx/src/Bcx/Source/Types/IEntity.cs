/*
 * An entity identified by a Guid and comparable for equality with other IEntity instances.
 */
using System;

namespace Quanotra
{
	public interface IEntity : IEquatable<IEntity>
	{
		Guid EntityId { get; }
	}
}
