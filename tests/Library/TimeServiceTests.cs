/*
 * Checks time services built on an Rx HistoricalScheduler, whose clock moves only when the test
 * advances it. An offset or delay is added to the scheduler time, and setting Now becomes a new
 * delay.
 */
using System;
using System.Reactive.Concurrency;
using Xunit;

namespace Quanotra.Tests.Library
{
	public class TimeServiceTests
	{
		static readonly DateTimeOffset Start = new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.FromHours(1));

		[Fact]
		public void TimeServicesFollowTheirReference()
		{
			var scheduler = new HistoricalScheduler(TimeServiceTests.Start);
			var time = new SchedulerTimeService(scheduler, TimeSpan.FromMinutes(1));
			var delayed = time.Delayed(TimeSpan.FromHours(2));

			scheduler.AdvanceBy(TimeSpan.FromSeconds(30));

			// Start, 03:04:05+01:00, is 02:04:05Z. Adding the one-minute offset and the 30 seconds
			// advanced gives 02:05:35Z, and the two-hour delay on top gives 04:05:35Z.
			Assert.Equal("2025-01-02T02:05:35.000Z", time.ToString());
			Assert.Equal("2025-01-02T04:05:35.000Z", delayed.ToString());
			Assert.True((LocalTimeService.Default.Now - DateTimeOffset.Now).Duration() < TimeSpan.FromSeconds(5));
			Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}Z$", TimeService.Local.ToString());
			Assert.Same(time, time.Delayed(TimeSpan.Zero));
		}

		[Fact]
		public void SettingNowShiftsTheDelayAndTimeGoesOn()
		{
			var scheduler = new HistoricalScheduler(TimeServiceTests.Start);
			var delayed = new DelayedTimeService(new SchedulerTimeService(scheduler), TimeSpan.Zero);
			var wanted = new DateTimeOffset(2020, 5, 6, 7, 8, 9, TimeSpan.Zero);

			delayed.Now = wanted;
			scheduler.AdvanceBy(TimeSpan.FromSeconds(1));

			Assert.Equal(wanted.AddSeconds(1), delayed.Now);
			// The delay is still wanted minus Start after the advance, because only the scheduler
			// moved.
			Assert.Equal(wanted - TimeServiceTests.Start, delayed.Delay);
			Assert.Equal(wanted, new SchedulerTimeService(new HistoricalScheduler(TimeServiceTests.Start), wanted).Now);
			Assert.Equal(wanted, new DelayedTimeService(new SchedulerTimeService(new HistoricalScheduler(TimeServiceTests.Start)), wanted).Now);
		}
	}
}
