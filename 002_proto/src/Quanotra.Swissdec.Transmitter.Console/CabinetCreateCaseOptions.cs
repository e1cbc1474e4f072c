/*
 * Parses the arguments of the create verb into receiver specs, an optional substitute-case spec, a
 * test flag and case settings, then builds the command for the cabinet the options name. The
 * constructor registers every option before Parse runs, because Parse invokes the callbacks that
 * fill the local configuration and polling values. CaseSettings is built from those locals only
 * after parsing.
 */
using System.Collections.Generic;
using Quanotra.Ch.Platform.Commands;
using Quanotra.Swissdec;

namespace Quanotra.Swissdec.Transmitter
{
	/// <summary>
	/// Provides the <see cref="CommandOptions"/> for the "sd create" command.
	/// </summary>
	public class CabinetCreateCaseOptions : CabinetCommandOptions, ICabinetCreateCaseOptions
	{
		internal const string Verb = "create";

		private readonly List<string> receiverSpecs = new List<string> ();


		public CabinetCreateCaseOptions(object context, string cwd, IEnumerable<string> args)
			: base (context, cwd, args)
		{
			// Debug stays in effect when no cfg option is given.
			Configuration configuration = Configuration.Debug;
			// Both stay null when -p or -k is absent, and the null is passed on to CaseSettings.
			PollingStrategyKind? pollingStrategyKind = null;
			PollingRateKind? pollingRateKind = null;

			AddCabinetReferenceIdOption ();

			// The value is parsed by CFG names and aliases, then cast by number to Configuration,
			// so "eiv" or "e" both give 1.
			OptionSet.Add<CFG>  ("f|cfg=",          "Case configuration (debug, release, eiv, eivPlain, showcase, debugnext, debugpatch, distributorstable, distributornext)",
                                                    v => configuration = (Configuration) v);
			OptionSet.Add       ("r|rcv=",          "Receiver specifications",                        v => receiverSpecs.Add (v));
			// A colon option takes an optional value; a bare -c yields null, which is stored as an
			// empty string.
			OptionSet.Add       ("c|csub:",         "Case to substitute (AVS mutations)",             v => CaseToSubstituteSpec = v ?? string.Empty);
			// TestCase stays null unless the flag appears; "-t" gives true and "-t-" gives false.
			OptionSet.Add       ("t|test",          "Test case",                                      v => TestCase = v != null);
			// The casts map PSK and PRK members by number, with None as 0, onto
			// PollingStrategyKind and PollingRateKind.
			OptionSet.Add<PSK>  ("p|poll=",         "Polling strategy (p[ause], e[rror]) on timeout", v => pollingStrategyKind = (PollingStrategyKind) v);
			OptionSet.Add<PRK>  ("k|rate=",         "Polling rate (s[tandard], f[ast])",              v => pollingRateKind     = (PollingRateKind) v);

			AddStatusOptions ();
			AddRunOption ();
			AddWaitOption ();

			Arguments = Parse (args);

			CaseSettings = new CaseSettings (configuration, pollingStrategyKind, pollingRateKind);
		}


		public IEnumerable<string> ReceiverSpecs
		{
			get
			{
				return this.receiverSpecs;
			}
		}

		public string CaseToSubstituteSpec
		{
			get;
			private set;
		}

		public CaseSettings CaseSettings
		{
			get;
			private set;
		}

		public bool? TestCase
		{
			get;
			private set;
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
				yield return "IN-DECLARATION-FILE";
			}
		}



		/// <summary>
		/// Opens the cabinet by its reference id to get its entity id, which is the target of the
		/// new command.
		/// </summary>
		public override ICommand CreateCommand()
		{
			var cabinet = Application.Current.Engine.OpenCabinet (this.CabinetReferenceId);

			return new CabinetCreateCaseCommand (this, Context, cabinet.EntityId);
		}


		/// <summary>
		/// The short aliases let the user write p, pause, e or error on the command line.
		/// </summary>
		private enum PSK
		{
			None,
			PauseOnTimeout, P = PauseOnTimeout, Pause = PauseOnTimeout,
			ErrorOnTimeout, E = ErrorOnTimeout, Error = ErrorOnTimeout
		}


		private enum PRK
		{
			None,
			Fast, F = Fast,
			Standard, S = Standard
		}
	}
}
