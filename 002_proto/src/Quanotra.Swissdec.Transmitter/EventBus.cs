/*
 * Publishes every event to its subscribers through a Reactive subject, then sends command events
 * back to wherever the command came from. The event's context decides where it goes. An
 * ICommandContext client gets the event itself. A null context goes to a console context on the
 * server, and so does any value that is no ICommandEvent. Any other context gets nothing beyond
 * the subject. Forward turns output lines into WriteLine, command exceptions into OnError and
 * results into OnCompleted, and it ignores every other type.
 */
using System;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using Quanotra.ConsoleUI;

namespace Quanotra.Swissdec.Transmitter
{
    public interface IEventBus : IObservable<object>, IDisposable
    {
        void OnNext(object value);
    }

    /// <summary>
    /// An event of a command: it belongs to the command's context.
    /// </summary>
    public interface ICommandEvent
    {
        object Context { get; }
    }

    /// <summary>
    /// The client side of a command: the proxy that sent it.
    /// </summary>
    public interface ICommandContext
    {
        void WriteLine(ConsoleColor? color, string text);
        void OnError(Exception error);
        void OnCompleted();
    }

    /// <summary>
    /// An output line of a command.
    /// </summary>
    public sealed class CommandOutput : ICommandEvent
    {
        public CommandOutput(object context, ConsoleColor? color, string text)
        {
            this.Context = context;
            this.Color = color;
            this.Text = text;
        }

        public object Context { get; }
        public ConsoleColor? Color { get; }
        public string Text { get; }
    }

    /// <summary>
    /// The result of a command that is done.
    /// </summary>
    public sealed class CommandResult : ICommandEvent
    {
        public CommandResult(string commandVerb, object context, Guid commandId)
        {
            this.CommandVerb = commandVerb;
            this.Context = context;
            this.CommandId = commandId;
        }

        public string CommandVerb { get; }
        public object Context { get; }
        public Guid CommandId { get; }
    }

    /// <summary>
    /// Carries the events of the commands, and forwards each to its command's context.
    /// </summary>
    public sealed class EventBus : IEventBus
    {
        public void OnNext(object value)
        {
            // Subscribers get the event first, so they see it even when forwarding fails.
            this.subject.OnNext (value);

            var context = (value as ICommandEvent)?.Context;

            try
            {
                if (context is ICommandContext client)
                {
                    Forward (client, value);
                }
                else if (context == null)
                {
                    Forward (ServerConsole, value);
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown by a client's methods stop here, so OnNext itself does not
                // throw when a forward fails.
                Diagnostics.TraceMT.WriteLine ($"#### EventBus: {e.Message}");
            }
        }

        public IDisposable Subscribe(IObserver<object> observer)
        {
            return this.subject.Subscribe (observer);
        }

        public void Dispose()
        {
            // Completing comes before disposing because a disposed Rx Subject throws on
            // OnCompleted.
            this.subject.OnCompleted ();
            this.subject.Dispose ();
        }

        private static void Forward(ICommandContext client, object value)
        {
            switch (value)
            {
                case CommandOutput output:
                    client.WriteLine (output.Color, output.Text);
                    break;
                case CommandException exception:
                    // When the exception has an inner exception, the client sees the inner one.
                    var error = exception.InnerException ?? exception;
                    try
                    {
                        client.OnError (error);
                    }
                    catch (SerializationException)
                    {
                        // If passing the error fails with SerializationException, the client gets
                        // a plain Exception that keeps only the message.
                        client.OnError (new Exception (error.Message));
                    }
                    break;
                case CommandResult _:
                    // The result's fields are not read here; it only ends the client's command.
                    client.OnCompleted ();
                    break;
            }
        }

        private readonly Subject<object> subject = new Subject<object> ();

        /// <summary>
        /// One console context is shared by all buses and handles the events that have no context.
        /// </summary>
        private static readonly ICommandContext ServerConsole = new ConsoleContext ();

        private sealed class ConsoleContext : ICommandContext
        {
            public void WriteLine(ConsoleColor? color, string text) => Con.WriteLine (color, "{0}", text);
            public void OnError(Exception error) => Con.WriteLine (error, error is CommandLineException);
            /// <summary>
            /// The server console has nothing to do on completion.
            /// </summary>
            public void OnCompleted() { }
        }
    }
}
