/*
 * Names the supported Swissdec versions by their major number.
 */
namespace Quanotra.Swissdec
{
	public enum SwissdecVersion
	{
		V3 = 3,
		V4 = 4
	}
}
