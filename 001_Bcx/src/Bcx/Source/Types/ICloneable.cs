using System;
using Quanotra;

namespace Quanotra
{
	/// <summary>
	/// The <c>ICloneable</c> is a strongly typed version of <see cref="ICloneable"/>.
	/// </summary>
	/// <typeparam name="T">Type of the clone.</typeparam>
	public interface ICloneable<T>
	{
		/// <summary>
		/// Creates a new object that is a copy of the current instance.
		/// </summary>
		/// <returns>A new object that is a copy of this instance.</returns>
		T Clone();
	}
}
