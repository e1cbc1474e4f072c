using System.Collections.Generic;

namespace Quanotra
{
	/// <summary>
	/// The <c>IIndent</c> interface is used to implement indent strategies useful
	/// while dumping structured data.
	/// </summary>
	public interface IIndent
	{
		string Separator { get; }
			
		string Margin { get; }

		/// <summary>
		/// Both return an IIndent, so callers must use the result for the next level.
		/// </summary>
		IIndent Increment();
		IIndent Decrement();

		string Join(IEnumerable<string> values);
	}
}
