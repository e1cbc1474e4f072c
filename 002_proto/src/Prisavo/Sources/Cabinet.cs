using System;
using System.IO;

namespace Quanotra.Swissdec.Transmitter
{
    /// <summary>
    /// A cabinet: a folder holding cases, opened by the engine under a reference ID.
    /// </summary>
    public sealed class Cabinet : ICommandTarget
    {
        public Cabinet(Engine engine, string referenceId, DirectoryInfo folder)
        {
            this.Engine = engine;
            this.ReferenceId = referenceId;
            this.Folder = folder;
            this.EntityId = Guid.NewGuid ();
            this.registration = engine.CommandBus.Register (this, engine.CommandScheduler);
        }

        public Guid EntityId { get; }
        public Engine Engine { get; }
        public string ReferenceId { get; }
        public DirectoryInfo Folder { get; }

        /// <summary>
        /// Gets the case with that spec (e.g. "active\1"); throws when there is none.
        /// </summary>
        public Case GetCase(string caseSpec)
        {
            throw new NotImplementedException ();
        }

        public bool Equals(IEntity other)
        {
            return other != null && other.EntityId == this.EntityId;
        }

        public override string ToString()
        {
            return $"{this.ReferenceId} ({this.Folder.FullName})";
        }

        public void Dispose()
        {
            this.registration.Dispose ();
        }

        private readonly IDisposable registration;
    }

    /// <summary>
    /// A case of a cabinet: a folder "active/&lt;n&gt;" holding a declaration and its state.
    /// </summary>
    public sealed class Case
    {
        public string Spec { get; }
        public string DeclarationPath { get; }
    }
}
