/*
 * Binds a few kernel32 functions so callers can load a native library, look up an export by name
 * as a delegate of type T, and free the library.
 */
using System;
using System.Runtime.InteropServices;

namespace GrouperCSharpAPI
{
    internal static class DllHost
    {
        /// <summary>
        /// SetLastError lets callers read the load failure code through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true)]
        public static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)] string lpLibFileName);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, [MarshalAs(UnmanagedType.LPStr)] string lpProcName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

        public static T LoadFunction<T>(IntPtr dll, string name) where T : class
        {
            return Marshal.GetDelegateForFunctionPointer(GetProcAddress(dll, name), typeof(T)) as T;
        }
    }
}
