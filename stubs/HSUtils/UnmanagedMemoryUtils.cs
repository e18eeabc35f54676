// Stands in for the vendor HSUtils library: unmanaged memory for native calls.
using System;
using System.Runtime.InteropServices;

namespace HSUtils
{
    public static class UnmanagedMemoryUtils
    {
        public static IntPtr AllocateMemory(int size)
        {
            return Marshal.AllocHGlobal(size);
        }

        public static void FreeMemory(ref IntPtr memory)
        {
            if (memory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(memory);
                memory = IntPtr.Zero;
            }
        }
    }
}
