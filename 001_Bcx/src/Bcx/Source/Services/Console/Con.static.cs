/*
 * Static console helpers. Writes can be colored through scoped color changes, and each change
 * returns a disposable that restores the previous color. Separators are sized to the console
 * buffer width, which falls back to 80 columns when the width is unavailable. Every Write and
 * WriteLine overload reduces to Console.Write or Console.WriteLine, with a background color
 * wrapped around a foreground color. AttachConsole lets a non-console process use its parent's
 * console, except on Mono.
 */
using System;
using System.Runtime.InteropServices;
using System.Reactive.Disposables;

namespace Quanotra.ConsoleUI
{
	/// <summary>
	/// The <c>Con</c> static class adds support for showing an console interface in situations
	/// where the model controller handling logic would normally be launched from a
	/// non console application.
	/// </summary>
	public static class Con
	{
		/// <summary>
		/// Named colors that callers can pass to the colored Write overloads.
		/// </summary>
		public const ConsoleColor	SuccessColor = ConsoleColor.Green;
		public const ConsoleColor	ErrorColor = ConsoleColor.Red;
		public const ConsoleColor	WarningColor = ConsoleColor.Yellow;
		public const ConsoleColor	InfoColor = ConsoleColor.Cyan;

		/// <summary>
		/// A width of 0 and any exception both fall back to 80 columns, so separator lengths stay
		/// positive.
		/// </summary>
		public static int BufferWidth
		{
			get
			{
				try
				{
					int width = Console.BufferWidth;

					if (width == 0)
					{
						return 80;
					}

					return width;
				}
				catch
				{
					return 80;
				}
			}
		}

		/// <summary>
		/// AttachConsole is not supported on mono.
		/// </summary>
		/// <returns>true if the console was attached; false otherwise</returns>
		public static bool AttachConsole()
		{
			if (Platform.Mono)
			{
				return false;
			}

			// Passing -1 asks Windows to attach to the parent process's console.
			return Interop.AttachConsole (-1);
		}

		private static class Interop
		{
			[DllImport ("kernel32.dll", EntryPoint="AttachConsole", SetLastError=true)]
			public static extern bool AttachConsole(int dwProcessId);
		}

		/// <summary>
		/// Disposing the result restores the color that was read before the change, even if a using
		/// body throws. Nested scopes must be disposed in reverse order to end on the original
		/// color.
		/// </summary>
		public static IDisposable SetForegroundColor(ConsoleColor color)
		{
			ConsoleColor previousColor	= Console.ForegroundColor;
			Console.ForegroundColor	= color;
			return Disposable.Create(() => Console.ForegroundColor = previousColor);
		}
		
		public static IDisposable SetBackgroundColor(ConsoleColor color)
		{
			ConsoleColor previousColor	= Console.BackgroundColor;
			Console.BackgroundColor	=	color;
			return Disposable.Create(() => Console.BackgroundColor = previousColor);
		}

		public static string GetSeparator(char c = '-', int margin = 0)
		{
			// The length is the buffer width minus one minus the margin, and never less than 1.
			// For example, 80 columns with margin 0 gives 79 characters, and a margin of 100 still
			// gives 1.
			return new string(c, Math.Max(1, BufferWidth - 1 - margin));
		}

		public static void WriteLine(Exception e, bool messageOnly = false)
		{
			// Prints the full exception text, including the stack trace, unless messageOnly is
			// set.
			Con.WriteLine(ConsoleColor.Red, "ERROR: {0}", messageOnly ? e.Message : e.ToString ());
		}

		public static void WriteLine(ConsoleColor? foregroundColor, string format, params object[] args)
		{
			if (foregroundColor.HasValue)
			{
				using (SetForegroundColor (foregroundColor.Value))
				{
					WriteLine (format, args);
				}
			}
			else
			{
				WriteLine (format, args);
			}
		}

		/// <summary>
		/// The background is set outermost and the foreground inside it. On exit the foreground is
		/// restored first, then the background.
		/// </summary>
		public static void WriteLine(ConsoleColor? foregroundColor, ConsoleColor? backgroundColor, string format, object[] args)
		{
			if (backgroundColor.HasValue)
			{
				using (SetBackgroundColor (backgroundColor.Value))
				{
					WriteLine (foregroundColor, format, args);
				}
			}
			else
			{
				WriteLine (foregroundColor, format, args);
			}
		}

		public static void Write(ConsoleColor? foregroundColor, string format, params object[] args)
		{
			if (foregroundColor.HasValue)
			{
				using (SetForegroundColor(foregroundColor.Value))
				{
					Write(format, args);
				}
			}
			else
			{
				Write(format, args);
			}
		}

		public static void Write(ConsoleColor? foregroundColor, ConsoleColor? backgroundColor, string format, params object[] args)
		{
			if (backgroundColor.HasValue)
			{
				using (SetBackgroundColor(backgroundColor.Value))
				{
					Write(foregroundColor, format, args);
				}
			}
			else
			{
				Write(foregroundColor, format, args);
			}
		}

		/// <summary>
		/// Every overload ends here or in Write. Format uses composite formatting, so literal
		/// braces in a message must be doubled.
		/// </summary>
		public static void WriteLine(string format, params object[] args)
		{
			Console.WriteLine (format, args);
		}

		public static void Write(string format, params object[] args)
		{
			Console.Write(format, args);
		}

		public static void WriteLine()
		{
			Console.WriteLine();
		}

		public static void WriteThinSeparator()
		{
			WriteLine (ThinSeparator);
		}

		public static void WriteThickSeparator()
		{
			WriteLine (ThickSeparator);
		}

		public static string ThinSeparator
		{
			get
			{
				return Con.GetSeparator ();
			}
		}

		public static string ThickSeparator
		{
			get
			{
				return Con.GetSeparator ('=');
			}
		}

		/// <summary>
		/// Shared IConsole adapter for code that takes the interface instead of calling Con
		/// directly.
		/// </summary>
		public static readonly IConsole Instance = new ConsoleInstance ();
	}
}
