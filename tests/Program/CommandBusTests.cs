/*
 * Checks that a command is executed on the registered target whose EntityId it names, and that
 * each outcome reaches the event bus. Success gives a CommandResult and failure a
 * CommandException. The immediate scheduler runs each command within OnNext, so events arrive in
 * send order and can be read by index.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using Quanotra.Ch.Platform.Commands;
using Quanotra.Swissdec.Transmitter;
using Xunit;

namespace Quanotra.Tests.Program
{
	public class CommandBusTests
	{
		[Fact]
		public void CommandGoesToItsTargetAndItsOutcomeOnTheEventBus()
		{
			using (var eventBus = new EventBus ())
			using (var commandBus = new CommandBus (eventBus))
			using (var target = new Target ())
			{
				var events = new List<object> ();
				eventBus.Subscribe (events.Add);
				var context = new object ();

				using (commandBus.Register (target, ImmediateScheduler.Instance))
				{
					commandBus.OnNext (new TestCommand (context, target.EntityId, fail: false));
					commandBus.OnNext (new TestCommand (context, target.EntityId, fail: true));
				}
				// This command is sent after the registration is disposed. The target does not run
				// it (Executed stays 2), yet a CommandException is still published.
				commandBus.OnNext (new TestCommand (context, target.EntityId, fail: false));

				Assert.Equal (2, target.Executed);
				Assert.Equal (context, Assert.IsType<CommandResult> (events[0]).Context);
				Assert.Equal ("boom", Assert.IsType<CommandException> (events[1]).InnerException.Message);
				Assert.IsType<InvalidOperationException> (Assert.IsType<CommandException> (events[2]).InnerException);
			}
		}

		private sealed class Target : ICommandTarget
		{
			public Guid EntityId { get; } = Guid.NewGuid ();
			public int Executed;
			/// <summary>
			/// Equality is by EntityId only.
			/// </summary>
			public bool Equals(IEntity other) => other?.EntityId == this.EntityId;
			public void Dispose() { }
		}

		private sealed class TestCommand : Command<IApplicationExitOptions, Target>
		{
			private readonly bool fail;

			public TestCommand(object context, Guid targetId, bool fail)
				: base (new ApplicationExitOptions (context, "/", new[] { "exit" }), context, targetId)
			{
				this.fail = fail;
			}

			/// <summary>
			/// The exception thrown here becomes the second event, a CommandException whose inner
			/// message is "boom".
			/// </summary>
			protected override void Execute(Target target)
			{
				target.Executed++;
				if (this.fail)
				{
					throw new InvalidOperationException ("boom");
				}
			}
		}
	}
}
