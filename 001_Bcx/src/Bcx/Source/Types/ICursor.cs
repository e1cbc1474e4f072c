using System;
using System.Collections;
using System.Collections.Generic;

namespace Quanotra
{
	/// <summary>
	/// The <c>ICursor</c> interface provides an enumerator field to give direct access to the
	/// <c>AtEnd</c> method.
	/// </summary>
	/// <typeparam name="T">Type of objects to enumerate.</typeparam>
	public interface ICursor<T> : IEnumerator<T>
	{
		/// <summary>
		/// Reports the end without advancing, unlike MoveNext.
		/// </summary>
		bool AtEnd { get; }
	}
}
