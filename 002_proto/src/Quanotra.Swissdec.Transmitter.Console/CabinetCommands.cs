/*
 * Implements the commands that act on one cabinet. Each Execute receives the Cabinet, checks its
 * arguments, resolves specs and calls the cabinet through CommandMistake so that spec and state
 * errors reach the user as command-line errors, and reports through WriteLine. Commands that start
 * cases hand them to Cabinet.Complete, which runs them, waits with -w and writes the -s status;
 * the others call WriteStatus directly.
 */
using System;
using System.IO;
using System.Linq;
using Quanotra.Ch.Platform.Commands;

namespace Quanotra.Swissdec.Transmitter
{
	public class CabinetGetStatusCommand : Command<ICabinetGetStatusOptions, Cabinet>
	{
		public CabinetGetStatusCommand(ICabinetGetStatusOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Cabinet target)
		{
			// The -s status file is written before the state lines are printed.
			target.WriteStatus (this.Options);

			this.WriteLine (ConsoleColor.Cyan, "{0} -- {1}", this.CommandVerb, target);
			target.GetStates ().ForEach (line => this.WriteLine (null, "  {0}", line));
		}
	}

	public class CabinetCompleteCommand : Command<ICabinetCompleteOptions, Cabinet>
	{
		public CabinetCompleteCommand(ICabinetCompleteOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Cabinet target)
		{
			// The count is taken before running; Complete itself skips cases already completed.
			this.WriteLine (ConsoleColor.Cyan, "{0} -- {1}: {2} case(s) to complete.", this.CommandVerb, target, target.Cases.Count (c => !c.IsCompleted));

			target.Complete (this.Options, target.Cases);

			if (this.Options.Wait)
			{
				target.GetStates ().ForEach (line => this.WriteLine (null, "  {0}", line));
			}
		}
	}

	public class CabinetCreateCaseCommand : Command<ICabinetCreateCaseOptions, Cabinet>
	{
		public CabinetCreateCaseCommand(ICabinetCreateCaseOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Cabinet target)
		{
			if (this.Options.Arguments.Count () != 1)
			{
				throw new CommandLineException (this.Options, "One IN-DECLARATION-FILE expected");
			}

			var declarationPath = Path.Combine (this.Options.CurrentWorkingDirectory, this.Options.Arguments.Single ());
			// A null TestCase option counts as false; an unreadable declaration or an empty
			// receiver list comes back from CreateCase as ArgumentException and is turned into a
			// command-line error.
			var @case = CommandMistake.Check (this.Options, () => target.CreateCase (declarationPath, this.Options.ReceiverSpecs, this.Options.CaseSettings, this.Options.TestCase ?? false, this.Options.CaseToSubstituteSpec));

			this.WriteLine (ConsoleColor.Cyan, "{0} -- {1} created.", this.CommandVerb, @case.Spec);

			// Without --run an empty list is passed: nothing starts, the wait with -w returns at
			// once because all of no cases are completed, and the status is still written.
			target.Complete (this.Options, this.Options.Run ? new[] { @case } : Enumerable.Empty<Case> ());

			if (this.Options.Wait)
			{
				target.GetStates ().ForEach (line => this.WriteLine (null, "  {0}", line));
			}
		}
	}

	public class CabinetReleaseCompletionCommand : Command<ICabinetReleaseCompletionOptions, Cabinet>
	{
		public CabinetReleaseCompletionCommand(ICabinetReleaseCompletionOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Cabinet target)
		{
			if (!this.Options.CaseReceiverSpecs.Any ())
			{
				throw new CommandLineException (this.Options, "No case receiver: give one or more -r CASE:RCV");
			}

			// Every spec is resolved before the first release, so a bad spec changes nothing.
			foreach (var receiver in CommandMistake.Check (this.Options, () => this.Options.CaseReceiverSpecs.Select (target.GetReceiver).ToArray ()))
			{
				// A failing release stops the loop; receivers released earlier stay released.
				CommandMistake.Check (this.Options, receiver.Release);
				this.WriteLine (ConsoleColor.Cyan, "{0} -- {1} {2}.", this.CommandVerb, receiver.Spec, receiver.State);
			}

			target.WriteStatus (this.Options);
		}
	}

	public class CabinetNotifyCommand : Command<ICabinetNotifyOptions, Cabinet>
	{
		public CabinetNotifyCommand(ICabinetNotifyOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Cabinet target)
		{
			// Steps run in this table's order, so a receiver named under several options is
			// acknowledged before its completion starts, then completes, then resumes polling.
			var steps = new (System.Collections.Generic.IEnumerable<string> Specs, Action<Receiver> Step)[]
			{
				(this.Options.ResultIntegratedSpecs,    r => r.Acknowledge ()),
				(this.Options.CompletionStartedSpecs,   r => r.StartCompletion ()),
				(this.Options.CompletionCompletedSpecs, r => r.CompleteCompletion ()),
				(this.Options.ResumePollingSpecs,       r => r.Resume ())
			};

			// All receivers are resolved into (receiver, step) pairs first; a bad spec fails
			// before any step runs.
			foreach (var (receiver, step) in CommandMistake.Check (this.Options, () => steps.SelectMany (s => s.Specs.Select (spec => (target.GetReceiver (spec), s.Step))).ToArray ()))
			{
				CommandMistake.Check (this.Options, () => step (receiver));
				this.WriteLine (ConsoleColor.Cyan, "{0} -- {1} {2}.", this.CommandVerb, receiver.Spec, receiver.State);
			}

			target.WriteStatus (this.Options);
		}
	}

	public class CabinetStowCommand : Command<ICabinetStowOptions, Cabinet>
	{
		public CabinetStowCommand(ICabinetStowOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Cabinet target)
		{
			// Stow returns only the completed cases it moved.
			var stowed = target.Stow ().ToArray ();

			this.WriteLine (ConsoleColor.Cyan, "{0} -- {1} case(s) stowed.", this.CommandVerb, stowed.Length);
			stowed.ForEach (c => this.WriteLine (null, "  {0}", c.Spec));

			target.WriteStatus (this.Options);
		}
	}

	public class CabinetMergeCommand : Command<ICabinetMergeOptions, Cabinet>
	{
		public CabinetMergeCommand(ICabinetMergeOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Cabinet target)
		{
			if (this.Options.Arguments.Count () != 1)
			{
				throw new CommandLineException (this.Options, "One SWISSDEC-FOLDER expected");
			}

			// A relative SWISSDEC-FOLDER is taken from the client's folder.
			var merged = CommandMistake.Check (this.Options, () => target.Merge (Path.Combine (this.Options.CurrentWorkingDirectory, this.Options.Arguments.Single ()), this.Options.DeleteSource).ToArray ());

			this.WriteLine (ConsoleColor.Cyan, "{0} -- {1} case(s) merged.", this.CommandVerb, merged.Length);
			merged.ForEach (c => this.WriteLine (null, "  {0}", c.Spec));

			// As with create, merged cases are started only with --run, yet the status is written
			// either way.
			target.Complete (this.Options, this.Options.Run ? merged : Enumerable.Empty<Case> ());

			if (this.Options.Wait)
			{
				target.GetStates ().ForEach (line => this.WriteLine (null, "  {0}", line));
			}
		}
	}

	public class CabinetLogCommand : Command<ICabinetLogOptions, Cabinet>
	{
		public CabinetLogCommand(ICabinetLogOptions options, object context, Guid targetId)
			: base (options, context, targetId)
		{
		}


		protected override void Execute(Cabinet target)
		{
			target.ReadLog ().ForEach (line => this.WriteLine (null, "{0}", line));
		}
	}

	/// <summary>
	/// Runs a step of a command: a bad argument (spec, file, receiver state) becomes a <see cref="CommandLineException"/>.
	/// </summary>
	internal static class CommandMistake
	{
		/// <summary>
		/// Only ArgumentException and InvalidOperationException, with their subclasses, become a
		/// CommandLineException carrying the command's usage; any other exception passes through
		/// unchanged.
		/// </summary>
		public static T Check<T>(ICommandOptions options, Func<T> step)
		{
			try
			{
				return step ();
			}
			catch (Exception e)
				when (e is ArgumentException || e is InvalidOperationException)
			{
				throw new CommandLineException (options, e);
			}
		}

		public static void Check(ICommandOptions options, Action step)
		{
			// Wraps the action as a function returning a dummy value so both overloads share one
			// filter.
			Check (options, () => { step (); return true; });
		}
	}
}
