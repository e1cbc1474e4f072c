/*
 * Holds a case's configuration and its optional polling strategy and rate, which
 * Cabinet.CreateCase fills from the cabinet's defaults.
 */
using System;

namespace Quanotra.Swissdec
{
	public enum PollingStrategyKind
	{
		None           = 0,
		PauseOnTimeout = 1,
		ErrorOnTimeout = 2
	}

	public enum PollingRateKind
	{
		None     = 0,
		Fast     = 1,
		Standard = 2
	}

	/// <summary>
	/// The settings of a case; a null kind takes the cabinet's default.
	/// </summary>
	[Serializable]
	public class CaseSettings
	{
		/// <summary>
		/// Only null is replaced by a default: an explicit None kind is kept as given.
		/// </summary>
		public CaseSettings(Configuration configuration, PollingStrategyKind? pollingStrategyKind = null, PollingRateKind? pollingRateKind = null)
		{
			this.Configuration       = configuration;
			this.PollingStrategyKind = pollingStrategyKind;
			this.PollingRateKind     = pollingRateKind;
		}


		public Configuration Configuration
		{
			get;
		}

		public PollingStrategyKind? PollingStrategyKind
		{
			get;
		}

		public PollingRateKind? PollingRateKind
		{
			get;
		}
	}
}
