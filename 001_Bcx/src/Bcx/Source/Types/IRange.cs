using System;

namespace Quanotra
{
	/// <summary>
	/// The <c>IRange</c> interface is meant specify a first value, and a last value.
	/// </summary>
	public interface IRange : IEquatable<IRange>, IComparable<IRange>
	{
		Inty Begin { get; }
		Inty End { get; }

		Inty ToInt();

		/// <summary>
		/// Contains takes a plain int while Begin and End are Inty.
		/// </summary>
		bool Contains(int value);

		IRange Add(IRange other);
		IRange Subtract(IRange other);
		IRange Intersect(IRange other);
	}
}
