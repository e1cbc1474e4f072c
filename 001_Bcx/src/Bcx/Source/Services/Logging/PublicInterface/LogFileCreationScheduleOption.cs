namespace Quanotra.Logging
{
	public enum LogFileCreationScheduleOption
	{
		None,
		Daily,
		Weekly
	}
}
