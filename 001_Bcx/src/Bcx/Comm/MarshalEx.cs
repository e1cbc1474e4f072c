/*
 * Copies a value into a newly allocated HGlobal block sized by Marshal.SizeOf, and frees such a
 * block again. IntPtrFree rejects IntPtr.Zero and then sets the caller's pointer to IntPtr.Zero.
 */
using System;
using System.Runtime.InteropServices;


namespace Quanotra.Runtime.InteropServices
{
	/// <summary>
	/// Additional extensions for <see cref="Marshal"/>
	/// </summary>
	public static class MarshalEx
	{
		public static IntPtr IntPtrAlloc<T>(T value)
		{
			int valueSize;
			return IntPtrAlloc(value, out valueSize);
		}

		public static IntPtr IntPtrAlloc<T>(T value, out int valueSize)
		{
			valueSize = Marshal.SizeOf(value);
			var ptr = Marshal.AllocHGlobal(valueSize);
			// false: the new block holds no earlier structure whose fields would need destroying.
			Marshal.StructureToPtr(value, ptr, false);
			return ptr;
		}

		public static void IntPtrFree(ref IntPtr preAllocated)
		{
			if (IntPtr.Zero == preAllocated)
			{
				throw new NullReferenceException("preAllocated");
			}
			Marshal.FreeHGlobal(preAllocated);
			preAllocated = IntPtr.Zero;
		}
	}
}
