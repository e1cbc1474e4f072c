namespace Quanotra
{
	using System;

	/// <summary>
	/// The <c>TimeService</c> class provides static properties to fetch
	/// well-known time services.
	/// </summary>
	public static class TimeService
	{
		public static ITimeService Local
		{
			get
			{
				return LocalTimeService.Default;
			}
		}

		/// <summary>
		/// Each call returns a new, independent instance. Its offset from Local is measured at the
		/// time of the call.
		/// </summary>
		public static ITimeService Delayed(DateTimeOffset startTime)
		{
			return new DelayedTimeService (reference: Local, startTime: startTime);
		}

		public static ITimeService Delayed(TimeSpan delay)
		{
			return new DelayedTimeService (reference: Local, delay: delay);
		}
	}
}
