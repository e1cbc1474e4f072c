/*
 * Clock that follows a reference ITimeService shifted by an adjustable offset; the offset is
 * stored as ticks in a long and read or replaced through Interlocked, so the 64-bit value is never
 * torn between threads.
 */
namespace Quanotra
{
	using Diagnostics;
	using System;
	using System.Threading;

	public class DelayedTimeService : ITimeService
	{
		public DelayedTimeService(ITimeService reference, TimeSpan delay)
		{
			this.reference = reference;
			this.delay = delay.Ticks;
		}

		public DelayedTimeService(ITimeService reference, DateTimeOffset startTime)
		{
			this.reference = reference;
			this.delay = (startTime - reference.Now).Ticks;
		}

		public DateTimeOffset Now
		{
			get
			{
				return this.reference.Now + this.Delay;
			}
			set
			{
				// Stores value minus the reference time, so an immediate read returns value and
				// later reads advance with the reference.
				this.Delay = value - this.reference.Now;
			}
		}

		public TimeSpan Delay
		{
			get
			{
				return TimeSpan.FromTicks (Interlocked.Read (ref this.delay));
			}
			set
			{
				var refTime = this.reference.Now;
				var ticks   = value.Ticks;

				Interlocked.Exchange (ref this.delay, ticks);

				TraceMT.WriteLine (">>>> Now => ref = {0:T}, now = {1:T}, delay = {2}", refTime, this.Now, value);
			}
		}

		public override string ToString()
		{
			return this.Now.ToXmlString ();
		}

		private readonly ITimeService reference;
		private          long         delay;
	}
}
