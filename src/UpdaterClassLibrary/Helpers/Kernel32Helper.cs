/*
 * Platform-invoke declarations for three kernel32 functions: querying free disk space, and reading
 * and writing INI-style profile strings.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace UpdaterClassLibrary.Helpers
{
    public static class Kernel32Helper
    {
        /// <summary>
        /// Returns false on failure; SetLastError lets callers read the Win32 error through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool GetDiskFreeSpaceEx(
            string lpDirectoryName,
            out UInt64 lpFreeBytesAvailable,
            out UInt64 lpTotalNumberOfBytes,
            out UInt64 lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Copies at most nSize characters, terminator included, into lpReturnString and returns
        /// the count copied; lpDefault is returned when the key is absent.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW",
           SetLastError = true,
           CharSet = CharSet.Unicode, ExactSpelling = true,
           CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 GetPrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            StringBuilder lpReturnString,
            Int32 nSize,
            string lpFilename);

        /// <summary>
        /// A nonzero return means success; a null lpKeyName deletes the whole section, and a null
        /// lpString deletes the key.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "WritePrivateProfileStringW",
           SetLastError = true,
           CharSet = CharSet.Unicode, ExactSpelling = true,
           CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 WritePrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpString,
            string lpFilename);
    }
}
