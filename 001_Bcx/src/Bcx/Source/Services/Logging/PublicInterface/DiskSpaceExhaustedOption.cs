/*
 * Choices for the case where disk space runs out: throw an exception, or discard messages.
 */
namespace Quanotra.Logging
{
	public enum DiskSpaceExhaustedOption
	{
		ThrowException,
		DiscardMessages
	}
}
