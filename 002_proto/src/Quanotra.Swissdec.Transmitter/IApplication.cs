using System;

namespace Quanotra.Swissdec.Transmitter
{
    /// <summary>
    /// What the engine and the command handlers see of the server application.
    /// </summary>
    public interface IApplication : IDisposable
    {
        Guid EntityId { get; }
        Engine Engine { get; }
        ICommandBus CommandBus { get; }
        IEventBus EventBus { get; }

        void Run();
        void Exit();
        void QueueAction(Action action);
    }

    /// <summary>
    /// The surface the server publishes for the proxies.
    /// </summary>
    public interface IRemoteApplication : Quanotra.Runtime.Remoting.IRemoteObject
    {
        void ExecuteCommand(object context, string[] args);
    }
}
