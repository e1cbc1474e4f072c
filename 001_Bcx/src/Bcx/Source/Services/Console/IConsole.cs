/*
 * Console output contract with plain and colored Write and WriteLine overloads. In the shown
 * implementation, a null color leaves that console color unchanged.
 */
using System;

namespace Quanotra.ConsoleUI
{
	public interface IConsole
	{
		void Write(string format, params object[] args);
		void Write(ConsoleColor? foregroundColor, string format, params object[] args);
		void Write(ConsoleColor? foregroundColor, ConsoleColor? backgroundColor, string format, params object[] args);

		void WriteLine();
		void WriteLine(string format, params object[] args);
		void WriteLine(ConsoleColor? foregroundColor, string format, params object[] args);
		void WriteLine(ConsoleColor? foregroundColor, ConsoleColor? backgroundColor, string format, params object[] args);
	}
}
