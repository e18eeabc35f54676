/*
 * Wraps the Win32 GetSystemMetrics call behind an interface.
 */
using Diagnostics.Abstractions;
using System.Runtime.InteropServices;

namespace Diagnostics
{
    internal class User32Adapter : IUser32
    {
        private class User32Imports
        {
            /// <summary>
            /// The return is marshalled as bool, so callers learn only whether the metric is
            /// nonzero.
            /// </summary>
            [DllImport("user32", EntryPoint = "GetSystemMetrics", SetLastError = false)]
            public static extern bool GetSystemMetrics(int index);
        }

        public bool GetSystemMetrics(int index)
        {
            return User32Imports.GetSystemMetrics(index);
        }
    }
}
