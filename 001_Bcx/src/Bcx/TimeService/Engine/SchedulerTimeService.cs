/*
 * Clock that reports an IScheduler's time plus a fixed offset, so it follows whatever time the
 * scheduler reports, virtual or real.
 */
namespace Quanotra
{
	using System;
	using System.Reactive.Concurrency;

	/// <summary>
	/// The <c>SchedulerTimeService</c> class is an <see cref="ITimeService" /> which is
	/// bound to a <see cref="IScheduler" /> as reference.
	/// </summary>
	public class SchedulerTimeService : ITimeService
	{
		public SchedulerTimeService(IScheduler scheduler)
			: this (scheduler, TimeSpan.Zero)
		{
		}

		/// <summary>
		/// The offset is measured once, as startTime minus the scheduler's time at construction, so
		/// Now starts at startTime and then advances with the scheduler.
		/// </summary>
		public SchedulerTimeService(IScheduler scheduler, DateTimeOffset startTime)
			: this (scheduler, startTime - scheduler.Now)
		{
		}

		public SchedulerTimeService(IScheduler scheduler, TimeSpan offset)
		{
			this.offset = offset;
			this.Scheduler = scheduler;
		}

		public DateTimeOffset Now
		{
			get
			{
				return this.Scheduler.Now + this.offset;
			}
		}

		public IScheduler Scheduler
		{
			get;
			private set;
		}

		public override string ToString()
		{
			return this.Now.ToXmlString ();
		}

		private readonly TimeSpan offset;

		/// <summary>
		/// Shared instance on Rx's DefaultScheduler with a zero offset.
		/// </summary>
		public static readonly ITimeService Default = new SchedulerTimeService (DefaultScheduler.Instance);
	}
}
