namespace Quanotra.Swissdec
{
	/// <summary>
	/// The PIV configurations: each names a distributor (same values as <c>CFG</c>).
	/// </summary>
	public enum Configuration
	{
		/// <summary>
		/// Keep these values, since they match CFG; Distributor is only another name for Release
		/// (8).
		/// </summary>
		Mock              = 0,
		Eiv               = 1,
		EivPlain          = 2,
		Debug             = 3,
		DebugNext         = 4,
		DebugPatch        = 5,
		ShowCase          = 6,
		ReleaseTest       = 7,
		Release           = 8,
		DistributorStable = 9,
		DistributorNext   = 10,

		Distributor       = Release
	}
}
