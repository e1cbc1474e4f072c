/*
 * Parses the open verb into what the engine needs to open a cabinet folder: default case settings,
 * completion and result integration modes, a client kind and a window handle. Defaults are
 * assigned before the options are registered, so any option left out keeps its default. Parse then
 * runs the callbacks, and DefaultCaseSettings is built from the parsed configuration afterwards.
 * The resulting command is addressed to the engine's entity.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Concurrency;
using Quanotra.Ch.Platform.Commands;
using Quanotra.Swissdec;
using Quanotra.Swissdec.Services;

namespace Quanotra.Swissdec.Transmitter
{
	/// <summary>
	/// Provides the <see cref="CommandOptions"/> for the "sd open" command.
	/// </summary>
	public class EngineOpenCabinetOptions : CabinetCommandOptions, IEngineOpenCabinetOptions
	{
		internal const string Verb = "open";


		public EngineOpenCabinetOptions(object context, string cwd, IEnumerable<string> args)
			: base (context, cwd, args)
		{
			Configuration configuration = Configuration.Debug;
			CompletionKind              = CompletionKind.Manual;
			ResultIntegrationServiceKind = ResultIntegrationServiceKind.Automatic;
			ClientKind                  = ClientKind.Default;
			ClientWipcHandle            = System.IntPtr.Zero;

			OptionSet.Add      ("hwnd=",   "WIPC handle", v =>
			{
				// The handle is read as plain hexadecimal without a 0x prefix, so "1A2B" gives
				// 6699; a non-hex value makes int.Parse throw FormatException.
				int hWnd = int.Parse (v, NumberStyles.HexNumber);
				ClientWipcHandle = new System.IntPtr (hWnd);
			});

			AddCabinetReferenceIdOption ();

			// Here the letter is p rather than f as in create; the CFG value is still cast by
			// number to Configuration, so "release" gives 8.
			OptionSet.Add<CFG> ("p|piv=",   "Default PIV configuration (debug, release, showcase, debugnext, debugpatch, distributorstable, distributornext)",
			                                v => configuration = (Configuration) v);

			AddStatusPathOption ();

			OptionSet.Add<CompletionKind> ("cr=",   "Completion release mode (manual, auto)",
			                                v => this.CompletionKind = v);
			OptionSet.Add<ResultIntegrationServiceKind> ("ri=",   "Result integration mode (auto, manual)",
			                                v => this.ResultIntegrationServiceKind = v);

			AddRunOption ();
			AddWaitOption ();

			Arguments = Parse (args);

			DefaultCaseSettings = new CaseSettings (configuration);
		}


		/// <summary>
		/// Always true, and no option here changes it.
		/// </summary>
		public bool InstantiateCantonsOfTaxation
		{
			get
			{
				return true;
			}
		}

		public CaseSettings DefaultCaseSettings
		{
			get;
		}

		public CompletionKind CompletionKind
		{
			get;
			private set;
		}

		public ResultIntegrationServiceKind ResultIntegrationServiceKind
		{
			get;
			private set;
		}

		public ClientKind ClientKind
		{
			get;
			private set;
		}

		public System.IntPtr ClientWipcHandle
		{
			get;
			private set;
		}

		/// <summary>
		/// Each read returns the shared task-pool scheduler, not a new instance.
		/// </summary>
		public IScheduler Scheduler
		{
			get
			{
				return TaskPoolScheduler.Default;
			}
		}

		public override string CommandVerb
		{
			get
			{
				return Verb;
			}
		}

		protected override IEnumerable<string> ArgumentPrototypes
		{
			get
			{
				yield return "CAB-FOLDER";
			}
		}


		public override ICommand CreateCommand()
		{
			return new EngineOpenCabinetCommand (this, Context, Application.Current.Engine.EntityId);
		}
	}
}
