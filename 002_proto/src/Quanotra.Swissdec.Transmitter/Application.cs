/*
 * Builds one process-wide application object: it creates the service repositories, an event bus, a
 * command bus fed by that event bus, a command target and the engine, then runs a dispatcher loop
 * on the calling thread. Remote command lines are turned into options on a task-pool task and the
 * resulting command is pushed onto the command bus, while a CommandException raised while creating
 * it is published on the event bus instead. Current holds the most recently constructed instance,
 * and the option classes use it to reach the engine. Disposal tears the parts down in a fixed
 * order and disposes the dispatcher last.
 */
using Quanotra;
using System;
using System.Reflection;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Quanotra.Swissdec.Transmitter
{
    public sealed class Application : Quanotra.Runtime.Remoting.RemoteObject, IApplication, IRemoteApplication, ICommandTarget
    {
        public static Application Current { get; private set; }

        /// <summary>
        /// Needs the entry assembly to carry a product attribute, because the lookup result is
        /// dereferenced without a check.
        /// </summary>
        public static string Product => Assembly.GetEntryAssembly ().GetCustomAttribute<AssemblyProductAttribute> ().Product;
        
        public static string GetBanner()
        {
            var assembly = Assembly.GetEntryAssembly ();
            var company = assembly.GetCustomAttribute<AssemblyCompanyAttribute> ().Company;
            var product = assembly.GetCustomAttribute<AssemblyProductAttribute> ().Product;
            var version = assembly.GetCustomAttribute<AssemblyFileVersionAttribute> ().Version;
            var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute> ().Copyright;

            var output = new StringWriter ();

            output.WriteLine (string.Join (" ", new[] { company, product, version }));
            output.WriteLine (copyright);
            output.WriteLine ();

            return output.ToString ();
        }

        public Application(IScheduler commandScheduler)
        {
            // Assigned before any collaborator is built, so anything that reads
            // Application.Current while the constructor is still running sees this instance.
            Current = this;

            this.dispatcher = new Nito.Async.ActionDispatcher ();
            this.repositories = new Swissdec.Services.SwissdecServicesRepositories ();
            this.eventBus = new EventBus ();
            // The event bus must already exist here because the command bus is built on top of it.
            this.commandBus = new CommandBus (this.eventBus);
            this.commandTarget = new CommandTargetSurrogate (this, commandScheduler);
            this.engine = new Engine (this, this.repositories, this.commandBus, commandScheduler);
            // Teardown runs roughly in reverse of construction. After the repositories are
            // disposed, it subscribes to them on the task pool and blocks until they report an
            // error or completion, for at most five seconds, before disposing the dispatcher.
            this.disposable = System.Reactive.Disposables.Disposable.Create (() =>
            {
                this.commandTarget.Dispose ();
                this.engine.Dispose ();
                this.commandBus.Dispose ();
                this.eventBus.Dispose ();
                this.repositories.Dispose ();
                using (var done = new ManualResetEvent (false))
                using (this.repositories
                        .SubscribeOn (TaskPoolScheduler.Default)
                        .Subscribe (
                            (Exception e) => done.Set (),
                            () => done.Set ()
                        ))
                {
                    // On timeout the wait returns false, the result is ignored and shutdown
                    // carries on.
                    done.WaitOne (TimeSpan.FromSeconds (5));
                }
                this.dispatcher.Dispose ();
            });
        }

        public Guid EntityId => this.commandTarget.EntityId;
        public Engine Engine => this.engine;
        public ICommandBus CommandBus => this.commandBus;
        public IEventBus EventBus => this.eventBus;

        /// <summary>
        /// Blocks the calling thread and runs actions queued through QueueAction until the exit
        /// queued by Exit is reached.
        /// </summary>
        public void Run ()
        {
            this.dispatcher.Run ();
        }

        public void Exit ()
        {
            this.dispatcher.QueueExit ();
        }

        /// <summary>
        /// The teardown is wrapped in an Rx anonymous disposable, so repeated calls run it at most
        /// once.
        /// </summary>
        public void Dispose()
        {
            Diagnostics.TraceMT.WriteLine (">> Application.Dispose()");
            this.disposable.Dispose ();
            Diagnostics.TraceMT.WriteLine ("<< Application.Dispose()");
        }

        /// <summary>
        /// Returns at once. The arguments are parsed and dispatched by ExecuteRemoteCommand inside
        /// a Task.Run started through the task-pool completion monitor, and cancellation is mapped
        /// to an empty sequence.
        /// </summary>
        public void ExecuteCommand(object context, string[] args)
        {
            Diagnostics.TraceMT.WriteLine ($"#### {this}.ExecuteCommand({string.Join (", ", args)})");

            TaskPoolCompletionMonitor.StartAsync (ct => Task.Run (() => this.ExecuteRemoteCommand (context, args), ct))
                .Catch ((OperationCanceledException _) => Observable.Empty<Unit> ());
        }

        public void QueueAction(Action action)
        {
            this.dispatcher.QueueAction (action);
        }

        /// <summary>
        /// Identity comes from the command target, so two objects are equal when their command
        /// targets match.
        /// </summary>
        public bool Equals(IEntity other)
        {
            return other != null && this.commandTarget.Equals (other);
        }

        public sealed override bool Equals(object obj)
        {
            // Anything that is not an Application becomes null here and therefore compares
            // unequal.
            return this.Equals (obj as Application);
        }

        public override int GetHashCode()
        {
            return this.commandTarget.GetHashCode ();
        }

        public override string ToString()
        {
            return this.GetType ().Name;
        }

        /// <summary>
        /// Null options are ignored, and so is a null command. Only CommandException is turned into
        /// an event; any other exception propagates to the caller.
        /// </summary>
        internal void ExecuteCommand(RootCommandOptions rootOptions)
        {
            if (rootOptions != null)
            {
                try
                {
                    var command = rootOptions.CreateCommand ();
                    if (command != null)
                    {
                        this.CommandBus.OnNext (command);
                    }
                }
                catch (CommandException e)
                {
                    this.EventBus.OnNext (e);
                }
            }
        }

        private readonly Nito.Async.ActionDispatcher dispatcher;
        private readonly Services.SwissdecServicesRepositories repositories;
        private readonly IEventBus eventBus;
        private readonly ICommandBus commandBus;
        private readonly ICommandTarget commandTarget;
        private readonly Engine engine;
        private readonly IDisposable disposable;

        /// <summary>
        /// The monitor is fetched from its repository again on each access rather than cached.
        /// </summary>
        private Reactive.ITaskPoolCompletionMonitor TaskPoolCompletionMonitor => this.repositories.TaskPoolCompletionMonitorRepository.Get ();

        private void ExecuteRemoteCommand(object context, string[] args)
        {
            this.ExecuteCommand (RootCommandOptions.Create (context, args));
        }
    }
}
