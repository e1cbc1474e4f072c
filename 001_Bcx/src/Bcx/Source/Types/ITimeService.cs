/*
 * Supplies the current time as a DateTimeOffset behind an interface that can be swapped.
 */
using System;

namespace Quanotra
{
	public interface ITimeService
	{
		DateTimeOffset Now { get; }
	}
}
