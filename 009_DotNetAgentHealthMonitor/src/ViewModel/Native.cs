/*
 * Declares three advapi32 functions for copying a Windows event log to a file: open a log to get a
 * handle, back it up, then close that handle. SetLastError lets callers read the Win32 error code
 * after a call fails.
 */
using DotNetAgent.Util;
using System;
using System.Runtime.InteropServices;

namespace DotNetAgent.HealthMonitor.ViewModel
{
    /// <summary>
    /// Interop methods to access WIN32 API for Windows Event Logging
    /// </summary>
    internal static class Native
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        public extern static IntPtr OpenEventLog([MarshalAs(UnmanagedType.LPStr)] string lpUNCServerName, [MarshalAs(UnmanagedType.LPStr)] string lpSourceName);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static bool BackupEventLog(IntPtr hEventLog, string backupFile);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static bool CloseEventLog(IntPtr hEventLog);
    }
}
