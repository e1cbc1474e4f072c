/*
 * Base class for the commands run against a target: Execute(target, eventBus) stores the bus and
 * hands the cast target to the subclass, whose WriteLine calls publish CommandOutput events tagged
 * with the command's context.
 */
using System;
using Quanotra.Swissdec.Transmitter;

namespace Quanotra.Ch.Platform.Commands
{
	/// <summary>
	/// The base of the commands: their options, their context, and the target they run against.
	/// </summary>
	public abstract class Command<TOptions, TTarget> : ICommand
		where TOptions : ICommandOptions
		where TTarget : class, ICommandTarget
	{
		protected Command(TOptions options, object context, Guid targetId)
		{
			// A fresh ID per instance; Equals compares only these IDs.
			this.EntityId = Guid.NewGuid ();
			this.Options  = options;
			this.Context  = context;
			this.TargetId = targetId;
		}


		public Guid EntityId
		{
			get;
		}

		public TOptions Options
		{
			get;
		}

		public object Context
		{
			get;
		}

		public Guid TargetId
		{
			get;
		}

		public string CommandVerb
		{
			get
			{
				return this.Options.CommandVerb;
			}
		}

		protected IEventBus EventBus
		{
			get;
			private set;
		}


		public void Execute(ICommandTarget target, IEventBus eventBus)
		{
			// Set before the subclass runs, since WriteLine publishes through it.
			this.EventBus = eventBus;

			// A target of another type throws InvalidCastException here.
			this.Execute ((TTarget) target);
		}

		public bool Equals(IEntity other)
		{
			return other != null && other.EntityId == this.EntityId;
		}

		public override string ToString()
		{
			return this.CommandVerb;
		}


		protected abstract void Execute(TTarget target);

		/// <summary>
		/// Sends an output line to the command's context.
		/// </summary>
		protected void WriteLine(ConsoleColor? color, string format, params object[] args)
		{
			// With no arguments the text is sent as is, so a path containing braces, as passed by
			// CabinetBarCode2DCommand, is not parsed as a format.
			this.EventBus.OnNext (new CommandOutput (this.Context, color, args.Length == 0 ? format : string.Format (format, args)));
		}
	}
}
