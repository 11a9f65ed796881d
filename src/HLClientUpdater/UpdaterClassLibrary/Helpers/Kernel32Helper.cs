/*
 * Declares P/Invoke signatures for kernel32 functions that report disk space and read or write
 * INI-file values.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace HLClientUpdater.UpdaterClassLibrary.Helpers
{
    public static class Kernel32Helper
    {
        /// <summary>
        /// Returns false on failure; SetLastError lets the caller read the Win32 error code. The
        /// three outputs are the bytes free to the caller, the total bytes and the total free
        /// bytes.
        /// </summary>
        [DllImport(
            "kernel32.dll",
            CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool GetDiskFreeSpaceEx(
            string lpDirectoryName,
            out UInt64 lpFreeBytesAvailable,
            out UInt64 lpTotalNumberOfBytes,
            out UInt64 lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Copies at most nSize characters into lpReturnString, which needs at least that capacity,
        /// and returns the count copied.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW",
                       CallingConvention = CallingConvention.StdCall,
                       ExactSpelling = true, SetLastError = true,
                       CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string lpAppName,
            string lpKeyName, string lpDefault, StringBuilder lpReturnString,
            int nSize, string lpFilename);

        /// <summary>
        /// Returns nonzero on success.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "WritePrivateProfileStringW",
                       CallingConvention = CallingConvention.StdCall,
                       ExactSpelling = true, SetLastError = true,
                       CharSet = CharSet.Unicode)]
        public static extern int WritePrivateProfileString(string lpAppName,
           string lpKeyName, string lpString, string lpFilename);
    }
}
