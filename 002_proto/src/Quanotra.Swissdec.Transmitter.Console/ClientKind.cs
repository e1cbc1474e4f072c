/*
 * Declares three kinds; Auto and Automatic name the same value in both kind enums.
 */
namespace Quanotra.Swissdec.Services
{
	public enum ClientKind
	{
		Default,
		Production
	}

	public enum CompletionKind
	{
		Manual,
		Auto,
		Automatic = Auto
	}

	public enum ResultIntegrationServiceKind
	{
		Automatic,
		Auto = Automatic,
		Manual
	}
}
