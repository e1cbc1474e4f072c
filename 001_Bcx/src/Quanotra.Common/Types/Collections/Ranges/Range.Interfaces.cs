/*
 * Declares three memberless interfaces nested in Range: two extend IRange, and one enumerates
 * IRangeItem.
 */
using System.Collections.Generic;

namespace Quanotra
{
	public static partial class Range
	{
		interface IRangeElement : IRange
		{
		}

		interface IRangeRegular : IEnumerable<IRangeItem>
		{
		}

		interface IRangeSingular : IRange
		{
		}
	}
}
