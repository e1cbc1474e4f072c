/*
 * Clock reading Rx's static Scheduler.Now, with one shared Default instance that TimeService.Local
 * returns.
 */
namespace Quanotra
{
	using System;
	using System.Reactive.Concurrency;

	public class LocalTimeService : ITimeService
	{
		public DateTimeOffset Now
		{
			get
			{
				return Scheduler.Now;
			}
		}

		public override string ToString()
		{
			return this.Now.ToXmlString ();
		}

		public static readonly ITimeService Default = new LocalTimeService ();
	}
}
