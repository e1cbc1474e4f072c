/*
 * Routes commands to registered targets by ID and reports every outcome on the event bus. Register
 * stores a target with its scheduler in a concurrent map and returns a disposable that removes it
 * again. OnNext looks up the command's target ID, then schedules Execute on that target's
 * scheduler. Execute publishes a CommandResult after success or a CommandException on any
 * exception. A command with no registered target yields a CommandException at once, on the
 * caller's thread.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;

namespace Quanotra.Swissdec.Transmitter
{
    public interface ICommandBus : IDisposable
    {
        void OnNext(ICommand command);

        IDisposable Register(ICommandTarget target, IScheduler commandScheduler);
    }

    /// <summary>
    /// Hands each command to the <see cref="ICommandTarget"/> with its target ID, on that target's scheduler;
    /// the outcome goes on the <see cref="IEventBus"/>.
    /// </summary>
    public sealed class CommandBus : ICommandBus
    {
        public CommandBus(IEventBus eventBus)
        {
            this.eventBus = eventBus;
        }

        public void OnNext(ICommand command)
        {
            Diagnostics.TraceMT.WriteLine ($"#### CommandBus.OnNext({command.CommandVerb})");

            // The lookup happens when the command is sent, so a target registered later does not
            // receive it.
            if (this.targets.TryGetValue (command.TargetId, out var registration))
            {
                // Execution runs on the scheduler given at registration, not on the sender's
                // thread.
                registration.Scheduler.Schedule (() => this.Execute (command, registration.Target));
            }
            else
            {
                // Reported synchronously; the command is never executed.
                this.eventBus.OnNext (new CommandException (command.CommandVerb, command.Context, command.EntityId, new InvalidOperationException ("The command's target is gone.")));
            }
        }

        public IDisposable Register(ICommandTarget target, IScheduler commandScheduler)
        {
            // A second registration with the same entity ID replaces the first one.
            this.targets[target.EntityId] = new Registration (target, commandScheduler);

            // Removes by key, so disposing removes whatever registration holds that ID at that
            // moment.
            return Disposable.Create (() => this.targets.TryRemove (target.EntityId, out _));
        }

        public void Dispose()
        {
            this.targets.Clear ();
        }

        /// <summary>
        /// Every exception is caught and published; a CommandResult is sent only when Execute
        /// returns normally.
        /// </summary>
        private void Execute(ICommand command, ICommandTarget target)
        {
            try
            {
                command.Execute (target, this.eventBus);
                this.eventBus.OnNext (new CommandResult (command.CommandVerb, command.Context, command.EntityId));
            }
            catch (Exception e)
            {
                Diagnostics.TraceMT.WriteLine (e.ToString ());
                this.eventBus.OnNext (new CommandException (command.CommandVerb, command.Context, command.EntityId, e));
            }
        }

        private readonly IEventBus eventBus;
        private readonly ConcurrentDictionary<Guid, Registration> targets = new ConcurrentDictionary<Guid, Registration> ();

        private sealed class Registration
        {
            public Registration(ICommandTarget target, IScheduler scheduler)
            {
                this.Target = target;
                this.Scheduler = scheduler;
            }

            public readonly ICommandTarget Target;
            public readonly IScheduler Scheduler;
        }
    }
}
