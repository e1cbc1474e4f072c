/*
 * Lists the case configurations that the cfg and piv options accept. Long and short names share
 * numeric values, so every alias parses to one member. The option classes then cast that member by
 * number to Configuration.
 */
namespace Quanotra.Swissdec.Transmitter
{
	internal enum CFG
	{
		Mock					= 0,

		Eiv						= 1,
		E                       = Eiv,
		EivPlain				= 2,
		EP                      = EivPlain,

		Debug 					= 3,
		RefappsStable           = 3,
		RaStable                = RefappsStable,

		DebugNext 				= 4,
		RefappsNext             = 4,
		RaNext                  = RefappsNext,

		DebugPatch				= 5,
		RefappsPatch            = 5,
		RaPatch                 = RefappsPatch,

		ShowCase				= 6,
		RefappsDemo             = 6,
		RaDemo                  = RefappsDemo,

		ReleaseTest				= 7,

		/// <summary>
		/// Release shares 8 with DistributorProd, Prod and Rel, while RefappsProd and RaProd share
		/// 7 with ReleaseTest.
		/// </summary>
		Release					= 8,
		RefappsProd             = 7,
		RaProd                  = RefappsProd,

		DistributorStable 	    = 9,
		Stable                  = DistributorStable,

		DistributorNext 	    = 10,
		Next                    = DistributorNext,

		DistributorProd 	    = 8,
		Prod                    = DistributorProd,

		Demo                    = RefappsDemo,
		Dbg                     = 3,
		Rel                     = 8
	}
}
