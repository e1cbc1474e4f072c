/*
 * Sends a string or a marshalable value to another window as a WM_COPYDATA message. Each public
 * Send variant supplies a lambda that copies the value into an unmanaged block and reports its
 * byte count. The private Send wraps that block in a COPYDATASTRUCT, marshals the struct into a
 * second block and calls SendMessageTimeout. It then frees both blocks in finally, whether or not
 * the send succeeded. The returned IntPtr is the result value that SendMessageTimeout reports from
 * the target window.
 */
using Quanotra.Runtime.InteropServices;
using Quanotra.Collections;
using System;
using System.Runtime.InteropServices;
using System.Text;


namespace Quanotra.Runtime.Remoting.Channels.Wipc
{
	using Win32 = Quanotra.Win32.Win32Native;
	/// <summary>
	/// Native interop library using WIPC
	/// </summary>
	public static class WipcNative
	{
		public static IntPtr SendAnsi(IntPtr targetWnd, IntPtr senderWnd, string value, TimeSpan? timeout = default(TimeSpan?))
		{
			var alloc = new Func<string, Tuple<int, IntPtr>>(v =>
			{
				var pV = Marshal.StringToHGlobalAnsi(v);
				// The byte count includes one byte for the terminating null that
				// StringToHGlobalAnsi writes.
				var r = Encoding.Default.GetByteCount(v) + 1;
				return Tuple.Create(r, pV);
			});
			return Send(targetWnd, senderWnd, value, timeout, alloc);
		}

		/// <summary>
		/// Sends the unicode string (UTF16 with a trailing null character) to target window using WIPC.
		/// </summary>
		public static IntPtr SendUnicode(IntPtr targetWnd, IntPtr senderWnd, string value, TimeSpan? timeout = default(TimeSpan?))
		{
			var alloc = new Func<string, Tuple<int, IntPtr>>(v =>
			{
				var pV = Marshal.StringToHGlobalUni(v);
				// UTF-16 uses two bytes per code unit plus a two-byte terminator, so "ab" gives 4
				// + 2 = 6 bytes.
				var r = Encoding.Unicode.GetByteCount(v) + 2;
				return Tuple.Create(r, pV);
			});
			return Send(targetWnd, senderWnd, value, timeout, alloc);
		}

		/// <summary>
		/// Sends the utf8 string (converted from UTF16 to UTF8) to target window using WIPC.
		/// A trailing zero is added to make it C compatible.
		/// </summary>
		public static IntPtr SendUtf8(IntPtr targetWnd, IntPtr senderWnd, string value, TimeSpan? timeout = default(TimeSpan?))
		{
			var alloc = new Func<string, Tuple<int, IntPtr>>(v =>
			{
				// The UTF-8 bytes are copied by hand and a single 0 byte is appended. For example,
				// "é" encodes to 2 bytes, so cbData is 3.
				var bytes = Encoding.UTF8.GetBytes(v);
				var r = bytes.Length + 1;
				var pV = Marshal.AllocHGlobal(r);
				Marshal.Copy(bytes, 0, pV, bytes.Length);
				Marshal.WriteByte(pV + bytes.Length, 0); // add C-null character
				return Tuple.Create(r, pV);
			});
			return Send(targetWnd, senderWnd, value, timeout, alloc);
		}

		/// <summary>
		/// cbData is Marshal.SizeOf of the value, because the block comes from
		/// MarshalEx.IntPtrAlloc.
		/// </summary>
		public static IntPtr Send<T>(IntPtr targetWnd, IntPtr senderWnd, T value, TimeSpan? timeout = default(TimeSpan?))
		{
			var alloc = new Func<T, Tuple<int, IntPtr>>(v =>
			{
				int vs;
				var pV = MarshalEx.IntPtrAlloc(v, out vs);
				return Tuple.Create(vs, pV);
			});
			return Send(targetWnd, senderWnd, value, timeout, alloc);
		}

		private static IntPtr Send<T>(IntPtr targetWnd, IntPtr senderWnd, T value, TimeSpan? timeout, Func<T, Tuple<int, IntPtr>> alloc)
		{
			// A null timeout becomes TimeSpanEx.DebugAware applied to 20 seconds.
			timeout = timeout ?? TimeSpanEx.DebugAware(TimeSpan.FromSeconds(20));

			var allocation = alloc(value);
			var size = allocation.Item1;
			var pV = allocation.Item2;

			var cds = new Win32.COPYDATASTRUCT
			{
				dwData = IntPtr.Zero,
				cbData = size,
				lpData = pV
			};
			var pCds = MarshalEx.IntPtrAlloc(cds);
			try
			{
				IntPtr result;
				// On Vista and later, the NoTimeoutIfNotHung and ErrorOnExit flags are used. Older
				// systems send with Normal.
				var sendOptions = Platform.VistaAndHigher ? Win32.SendMessageTimeoutFlags.NoTimeoutIfNotHung | Win32.SendMessageTimeoutFlags.ErrorOnExit : Win32.SendMessageTimeoutFlags.Normal;
				// The timeout is truncated to whole milliseconds as an int. A zero return value
				// makes Win32.ThrowLastError run, and the finally block still frees both blocks.
				if (0 == Win32.SendMessageTimeout(targetWnd, Win32.WindowsMessages.WM_COPYDATA, senderWnd, pCds, sendOptions, (int)timeout.Value.TotalMilliseconds, out result))
				{
					Win32.ThrowLastError();
				}
				return result;
			}
			finally
			{
				MarshalEx.IntPtrFree(ref pCds);
				// Non-string values were written by StructureToPtr, so DestroyStructure releases
				// the memory their fields own before the block itself is freed. String blocks hold
				// raw characters only and are simply freed.
				if (!(value is string))
				{
					Marshal.DestroyStructure(pV, value.GetType());
				}
				MarshalEx.IntPtrFree(ref pV);
			}
		}
	}
}
