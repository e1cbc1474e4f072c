/*
 * Adds a delay to a time service; a zero delay returns the same service without wrapping it.
 */
namespace Quanotra
{
	using System;

	public static class ITimeServiceExtensions
	{
		public static ITimeService Delayed(this ITimeService self, TimeSpan delay)
		{
			if (delay == TimeSpan.Zero)
			{
				return self;
			}

			return new DelayedTimeService (reference: self, delay: delay);
		}
	}
}
