/*
 * Parses the top-level sd command line. The few global options are consumed, and everything else
 * is gathered as the subcommand's arguments; their first word picks a factory from a static verb
 * table, which builds the matching options object. These options then decide which command the
 * application runs. Through GetInternalAction they can instead choose a local action: help, an
 * internal command, or a notice about the server. Parse errors surface as CommandLineException,
 * and when an application is current, Create and CreateCommand publish them on the event bus and
 * return null.
 */
using Quanotra.Ch.Platform.Commands;
using Quanotra.ConsoleUI;
using Quanotra.Runtime.Remoting;
using NDesk.Options;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;

namespace Quanotra.Swissdec.Transmitter
{
	/// <summary>
	/// Provides the <see cref="CommandOptions"/> for the "sd" command.
	/// </summary>
	public class RootCommandOptions : ICommandLineOptions, ICommandOptions, IEngineSettingsOptions
	{
		/// <summary>
		/// Assigned only when the command line has arguments, so it stays null for an empty one.
		/// </summary>
		private readonly OptionSet optionSet;

		/// <summary>
		/// Returns null instead of throwing when parsing fails while an application is current;
		/// with no current application the CommandLineException is rethrown unchanged.
		/// </summary>
		public static RootCommandOptions Create(object context, string[] args)
		{
			try
			{
				return new RootCommandOptions (context, args);
			}
			catch (CommandLineException ex)
			{
				var application = Application.Current;

				if (application == null)
				{
					throw;
				}

				var options   = ex.Options;
				// The published exception carries the verb and context of the options held by the
				// failing CommandLineException.
				var commandEx = new CommandException (options.CommandVerb, options.Context, System.Guid.Empty, ex);

				application.EventBus.OnNext (commandEx);

				return null;
			}
		}


		private RootCommandOptions(object context, string[] args)
		{
			this.Context      = context;
			this.CommandLine  = args;

			if (args.Any ())
			{
				var subcommandArgs = new List<string> ();

				// The help predicate holds only while no subcommand word has been collected, while
				// the cwd predicate always holds; "<>" collects every other argument for the
				// subcommand.
				this.optionSet = new VerbOptionSet ()
				{
					{ "h|help",  "Show this message",
					              (c) => (subcommandArgs.Count == 0),
					              v => this.Help = v != null},
					{ "cwd=",    "Current working directory (for internal use only)",
					              (c) => true,
					              v => this.CurrentWorkingDirectory = v},
					{ "<>",      v => subcommandArgs.Add (v) }
				};

				// Parsing fills Help, CurrentWorkingDirectory and subcommandArgs through the
				// callbacks above.
				Parse (args);

				if (subcommandArgs.Count > 0)
				{
					// A subcommand needs a working directory, so the process directory is used
					// when --cwd was not given.
					EnsureCurrentWorkingDirectory ();

					// The whole list, verb included, is handed to the factory.
					this.SubcommandOptions = ParseSubcommand (subcommandArgs);
				}
			}
			else
			{
				// With no arguments there is neither an option set nor a subcommand, but the
				// working directory is still filled.
				this.EnsureCurrentWorkingDirectory ();
			}
		}


		public object Context
		{
			get;
			private set;
		}

		public bool Help
		{
			get;
			private set;
		}

		/// <summary>
		/// Root options are never internal; GetInternalAction asks this of the subcommand instead.
		/// </summary>
		public bool IsInternal
		{
			get
			{
				return false;
			}
		}

		public bool IsExitSubcommand
		{
			get
			{
				return this.SubcommandOptions is ApplicationExitOptions;
			}
		}

		/// <summary>
		/// Only valid once a subcommand has been parsed.
		/// </summary>
		public string SubcommandVerb
		{
			get
			{
				return this.SubcommandOptions.CommandVerb;
			}
		}

		public string CurrentWorkingDirectory
		{
			get;
			private set;
		}

		public bool SslValidation
		{
			get;
			private set;
		}

		public IEnumerable<string> CommandLine
		{
			get;
			private set;
		}

		public string CommandVerb
		{
			get
			{
				return Constants.Verb;
			}
		}

		public ICommandOptions SubcommandOptions
		{
			get;
			private set;
		}


		public void ShowHelp()
		{
			Con.WriteLine (ConsoleColor.Cyan, Application.GetBanner () + GetUsage ());
		}

		/// <summary>
		/// Without a subcommand this builds a RootCommand for the application itself. If a
		/// subcommand's CreateCommand throws, the error is wrapped as a command-line error,
		/// published on the event bus, and null is returned.
		/// </summary>
		public ICommand CreateCommand()
		{
			var options = this.SubcommandOptions;

			if (options != null)
			{
				try
				{
					return options.CreateCommand ();
				}
				catch (Exception ex)
					when (!(ex is OperationCanceledException))
				{
					var commandEx = new CommandException (options.CommandVerb, options.Context, System.Guid.Empty, new CommandLineException (options, ex));

					Application.Current.EventBus.OnNext (commandEx);

					return null;
				}
			}
			else
			{
				return new RootCommand (this, this.Context, Application.Current.EntityId);
			}
		}


		/// <summary>
		/// Requires a parsed subcommand and delegates to it.
		/// </summary>
		public IInternalCommand CreateInternalCommand()
		{
			return this.SubcommandOptions.CreateInternalCommand ();
		}

		/// <summary>
		/// Returns the message followed by a blank line and the full usage text.
		/// </summary>
		public string CreateParsingErrorMessage(string innerMessage)
		{
			var stringWriter = new StringWriter ();

			WriteParsingError (innerMessage, stringWriter);

			return stringWriter.ToString ();
		}


		/// <summary>
		/// Returns an action for the client to run locally, or null to let the command proceed
		/// normally. The checks run in order: root help, subcommand help, an internal subcommand,
		/// exit with no server, and last a running server when this process should become the
		/// server or got no arguments. For example, "sd exit" with no server prints "exit -- Server
		/// not running."
		/// </summary>
		public Action GetInternalAction(string[] args, bool shouldRunAsServer, bool serverNotRunning)
		{
			if (Help)
			{
				return ShowHelp;
			}

			var options = this.SubcommandOptions;

			if (options != null)
			{
				if (options.Help)
				{
					return options.ShowHelp;
				}
				else if (options.IsInternal)
				{
					return () =>
					{
						options.CreateInternalCommand ().Execute ();
					};
				}
				else if ((options is ApplicationExitOptions) && serverNotRunning)
				{
					return () => Con.WriteLine (ConsoleColor.Cyan, "{0} -- Server not running.", this.SubcommandVerb);
				}
			}

			if (serverNotRunning == false)
			{
				// Starting a second server, or running a bare "sd" while one runs, only prints a
				// notice.
				if (shouldRunAsServer || (args.Length == 0))
				{
					return () => Con.WriteLine (ConsoleColor.Cyan, "{0} -- Server already running.", this.CommandVerb);
				}
			}

			return null;
		}


		public void OnError(Exception e)
		{
			Con.WriteLine (e, e is CommandLineException);
		}

		public override string ToString()
		{
			return this.CommandLine.Join (" ");
		}


		/// <summary>
		/// Converts the NDesk OptionException into a CommandLineException carrying these options,
		/// which Create catches.
		/// </summary>
		private void Parse(IEnumerable<string> args)
		{
			try
			{
				this.optionSet.Parse (args);
			}
			catch (OptionException ex)
			{
				throw new CommandLineException (this, ex);
			}
		}

		/// <summary>
		/// The first argument picks the factory by a case-sensitive key, so "Open" is not found.
		/// "sd -x" reaches this point through "&lt;&gt;" and gives "Unknown option '-x'", while "sd
		/// foo" gives "Unknown command 'foo'".
		/// </summary>
		private ICommandOptions ParseSubcommand(IEnumerable<string> commandArgs)
		{
			var command     = commandArgs.FirstOrDefault ();
			var context     = this.Context;
			var cwd         = this.CurrentWorkingDirectory;

			Func<object, string, IEnumerable<string>, CommandOptions> factory;

			if (!commandOptionsFactories.TryGetValue (command, out factory))
			{
				if (command.StartsWith ("-"))
				{
					throw new CommandLineException (this, string.Format ("Unknown option '{0}'", command));
				}

				throw new CommandLineException (this, string.Format ("Unknown command '{0}'", command));
			}

			return factory (context, cwd, commandArgs);
		}

		private string GetUsage()
		{
			var writer = new StringWriter ();

			this.WriteUsage (writer);

			return writer.ToString ();
		}


		private void WriteUsage(TextWriter output)
		{
			output.WriteLine ("Usage:");

			output.WriteLine ("  sd [OPTIONS]*");
			output.WriteLine ("  sd COMMAND [COMMAND-ARGS]*");
			output.WriteLine ();

			output.WriteLine ("Options:");

			output.WriteLine (this.optionSet.GetDescription ());
			output.WriteLine ();

			// The command list comes from the factory table, so registering a verb there also adds
			// it to the usage text.
			output.WriteLine ("Commands:                    " + string.Join (", ", commandOptionsFactories.Keys));
			output.WriteLine ();

			output.WriteLine ("Environment:");
			output.WriteLine ("  SD_TRACE_LISTENER          Trace listeners (default[;console.out;console.err;log]");
			output.WriteLine ("  SSL_CHECK                  Verify certificates (true, false)");
			output.WriteLine ("  SIG_CHECK                  Verify signatures (true, false)");
		}

		private void WriteParsingError(string message, TextWriter output)
		{
			output.WriteLine (message);
			output.WriteLine ();

			this.WriteUsage (output);
		}

		private void EnsureCurrentWorkingDirectory()
		{
			// Keeps a --cwd value when one was parsed.
			this.CurrentWorkingDirectory = this.CurrentWorkingDirectory ?? Directory.GetCurrentDirectory ();

		}


		/// <summary>
		/// Maps each verb to a factory that takes the context, the working directory and the full
		/// subcommand argument list. Some entries use the options classes' own Verb constants, so
		/// the key and the class's CommandVerb come from the same constant.
		/// </summary>
		private static readonly Dictionary<string, Func<object, string, IEnumerable<string>, CommandOptions>> commandOptionsFactories =
			new Dictionary<string, Func<object, string, IEnumerable<string>, CommandOptions>> ()
				{
					{ EngineOpenCabinetOptions.Verb,            (context, cwd, args) => new EngineOpenCabinetOptions          (context, cwd, args) },
					{ EngineCloseCabinetOptions.Verb,           (context, cwd, args) => new EngineCloseCabinetOptions         (context, cwd, args) },
					{ "ping",                                   (context, cwd, args) => new EnginePingOptions                 (context, cwd, args) },
					{ "check",                                  (context, cwd, args) => new EngineCheckInteropOptions         (context, cwd, args) },
					{ "status",                                 (context, cwd, args) => new CabinetGetStatusOptions           (context, cwd, args) },
					{ "run",                                    (context, cwd, args) => new CabinetCompleteOptions            (context, cwd, args) },
					{ CabinetCreateCaseOptions.Verb,            (context, cwd, args) => new CabinetCreateCaseOptions          (context, cwd, args) },
					{ "release",                                (context, cwd, args) => new CabinetReleaseCompletionOptions   (context, cwd, args) },
					{ "notify",                                 (context, cwd, args) => new CabinetNotifyOptions              (context, cwd, args) },
					{ "stow",                                   (context, cwd, args) => new CabinetStowOptions                (context, cwd, args) },
					{ "merge",                                  (context, cwd, args) => new CabinetMergeOptions               (context, cwd, args) },
					{ "log",                                    (context, cwd, args) => new CabinetLogOptions                 (context, cwd, args) },
					{ "barcode",                                (context, cwd, args) => new BarCode2DOptions                  (context, cwd, args) },
					{ "exit",                                   (context, cwd, args) => new ApplicationExitOptions            (context, cwd, args) },
				};

		internal static class Constants
		{
			public const string Verb = "sd";
		}
	}
}
