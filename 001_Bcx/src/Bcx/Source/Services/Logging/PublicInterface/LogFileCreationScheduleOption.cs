/*
 * How often a new log file is created; PerDay is an alias of Daily.
 */
namespace Quanotra.Logging
{
	public enum LogFileCreationScheduleOption
	{
		None,
		Daily,
		PerDay = Daily,
		Weekly
	}
}
