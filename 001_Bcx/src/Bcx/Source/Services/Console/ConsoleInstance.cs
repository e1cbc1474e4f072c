/*
 * Forwards each IConsole call unchanged to the matching static Con method, so code that depends on
 * IConsole writes to the real console. Colors, formatting and color restoration all happen in Con.
 * The class holds no state, so one instance can be shared, as Con.Instance does.
 */
using System;

namespace Quanotra.ConsoleUI
{
	/// <summary>
	/// The <c>ConsoleInstance</c> class wraps the Con static implementation inside
	/// a class that does implement the <c>IConsole</c> interface.
	/// </summary>
	public class ConsoleInstance : IConsole
	{
		public void Write(string format, params object[] args)
		{
			Con.Write(format, args);
		}
		public void Write(ConsoleColor? foregroundColor, string format, params object[] args)
		{
			Con.Write(foregroundColor, format, args);
		}

		public void Write(ConsoleColor? foregroundColor, ConsoleColor? backgroundColor, string format, params object[] args)
		{
			Con.Write(foregroundColor, backgroundColor, format, args);
		}

		public void WriteLine()
		{
			Con.WriteLine();
		}

		public void WriteLine(string format, params object[] args)
		{
			Con.WriteLine(format, args);
		}

		public void WriteLine(ConsoleColor? foregroundColor, string format, params object[] args)
		{
			Con.WriteLine(foregroundColor, format, args);
		}

		public void WriteLine(ConsoleColor? foregroundColor, ConsoleColor? backgroundColor, string format, params object[] args)
		{
			Con.WriteLine (foregroundColor, backgroundColor, format, args);
		}
	}
}
