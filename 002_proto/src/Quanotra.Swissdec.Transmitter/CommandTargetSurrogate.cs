using System;
using System.Reactive.Concurrency;

namespace Quanotra.Swissdec.Transmitter
{
    /// <summary>
    /// A receiver of the commands addressed to its <see cref="IEntity.EntityId"/>.
    /// </summary>
    public interface ICommandTarget : IEntity, IDisposable
    {
    }

    /// <summary>
    /// Gives the application its command target identity: the commands addressed to it run against the application.
    /// </summary>
    public sealed class CommandTargetSurrogate : ICommandTarget
    {
        /// <summary>
        /// Registers at construction under a new random ID, so commands must carry this instance's
        /// EntityId.
        /// </summary>
        public CommandTargetSurrogate(IApplication application, IScheduler commandScheduler)
        {
            this.Application = application;
            this.EntityId = Guid.NewGuid ();
            this.registration = application.CommandBus.Register (this, commandScheduler);
        }

        public IApplication Application { get; }
        public Guid EntityId { get; }

        /// <summary>
        /// Identity is the EntityId alone.
        /// </summary>
        public bool Equals(IEntity other)
        {
            return other != null && other.EntityId == this.EntityId;
        }

        public override bool Equals(object obj)
        {
            return this.Equals (obj as IEntity);
        }

        public override int GetHashCode()
        {
            return this.EntityId.GetHashCode ();
        }

        /// <summary>
        /// Unregisters; later commands to this ID are reported as "target is gone".
        /// </summary>
        public void Dispose()
        {
            this.registration.Dispose ();
        }

        private readonly IDisposable registration;
    }
}
