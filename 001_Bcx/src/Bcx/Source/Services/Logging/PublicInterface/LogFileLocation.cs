/*
 * Places where log files can be stored, including a Custom choice.
 */
namespace Quanotra.Logging
{
	public enum LogFileLocation
	{
		TempDirectory,
		LocalUserApplicationDirectory,
		CommonApplicationDirectory,
		ExecutableDirectory,
		Custom
	}
}
