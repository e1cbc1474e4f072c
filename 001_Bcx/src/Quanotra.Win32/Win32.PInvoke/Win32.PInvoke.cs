/*
 * Declares the Win32 calls and structures used to send a WM_COPYDATA message to another window
 * with a timeout and to open a file by name as a SafeFileHandle, plus a helper that turns the last
 * Win32 error into an exception.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

namespace Quanotra.Win32
{
	public static class Win32Native
	{
		[StructLayout(LayoutKind.Sequential)]
		public struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			public IntPtr lpData;
		}

		[Flags]
		public enum SendMessageTimeoutFlags : uint
		{
			Normal = 0x0,
			Block = 0x1,
			AbortIfHung = 0x2,
			NoTimeoutIfNotHung = 0x8,
			ErrorOnExit = 0x20
		}

		public enum WindowsMessages : uint
		{
			WM_COPYDATA = 0x4A
		}

		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern int SendMessageTimeout(IntPtr hWnd, WindowsMessages msg, IntPtr wParam, IntPtr lParam, SendMessageTimeoutFlags flags, int timeoutMs, out IntPtr result);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern SafeFileHandle CreateFile(string name, int access, FileShare share, IntPtr securityAttributes, FileMode mode, int flags, IntPtr template);

		/// <summary>
		/// Reads the error saved by the last call marked SetLastError, so it must run right after
		/// that call, before another native call can overwrite it.
		/// </summary>
		public static void ThrowLastError()
		{
			throw new Win32Exception(Marshal.GetLastWin32Error());
		}
	}
}
