using System;
using System.Diagnostics;

namespace Quanotra
{
	public static class TimeSpanEx
	{
		/// <summary>
		/// With a debugger attached, any timeout becomes whenDebugging, or one hour if that is not
		/// given.
		/// </summary>
		public static TimeSpan DebugAware(this TimeSpan self, TimeSpan? whenDebugging = null)
		{
			if (!Debugger.IsAttached)
			{
				return self;
			}
			return whenDebugging ?? TimeSpan.FromHours (1);
		}

		/// <summary>
		/// Uses the largest unit whose magnitude is at least 1, right-aligned in 10 characters.
		/// Example: 90 minutes is 0.0625 days but 1.5 hours, so it prints "1.5[hour]". Below 1 ms
		/// it prints whole microseconds.
		/// </summary>
		public static string Format(this TimeSpan t)
		{
			var d = t.TotalDays;
			if (Math.Abs (d) >= 1) return string.Format ("{0,10:0.0[day]}", d);

			var h = t.TotalHours;
			if (Math.Abs (h) >= 1) return string.Format ("{0,10:0.0[hour]}", h);

			var m = t.TotalMinutes;
			if (Math.Abs (m) >= 1) return string.Format ("{0,10:0.0[mn]}", m);

			var s = t.TotalSeconds;
			if (Math.Abs (s) >= 1) return string.Format ("{0,10:0.0 [s]}", s);

			var ms = t.TotalMilliseconds;
			if (Math.Abs (ms) >= 1) return string.Format ("{0,10:0.0[ms]}", ms);

			var us = ms * 1000;
			return string.Format ("{0,10:##0[us]}", us);
		}

		/// <summary>
		/// A non-positive t0 prints zero instead of a delta.
		/// </summary>
		public static string FormatDelta(this TimeSpan t, TimeSpan t0)
		{
			return t0.Ticks > 0
				? (t - t0).Format ()
				: TimeSpan.Zero.Format ();
		}

		public static TimeSpan AbsDiff(this TimeSpan t1, TimeSpan t2)
		{
			return t1 <= t2 ? t2 - t1 : t1 - t2;
		}

		/// <summary>
		/// Counts the number of microseconds in this TimeSpan
		/// </summary>
		/// <param name="t">TimeSpan to count</param>
		/// <returns>Returns the number of microseconds</returns>
		public static long Microseconds(this TimeSpan t)
		{
			// ticks*1000/10000 equals ticks/10, truncated toward zero. Example: 15 ticks gives 1
			// µs. Ticks*1000 must fit in a long, which holds up to roughly 29 years.
			var ticks = t.Ticks * 1000L;
			var microseconds = ticks / TimeSpan.TicksPerMillisecond;
			return microseconds;
		}

		/// <summary>
		/// Counts the number of microseconds in this TimeSpan as a double
		/// </summary>
		/// <param name="t">TimeSpan to count</param>
		/// <returns>Returns the number of microseconds</returns>
		public static double TotalMicroseconds(this TimeSpan t)
		{
			var microseconds = t.TotalMilliseconds * 1000.0d;
			return microseconds;
		}
	}
}
