/*
 * Owns one native thread handle and closes it through the kernel32 CloseHandle call when the
 * handle is disposed or finalized. The handle starts as zero and is attached afterwards with
 * InitialSetHandle, so the release runs only after a valid value has been set.
 */
using System;
using System.Security;
using System.Security.Permissions;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Wrapper class to perform thread closing operation in Dispose()
    /// </summary>
    [SecurityCritical]
    [SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    [SuppressUnmanagedCodeSecurity]
    public sealed class SafeThreadHandle : SafeHandle
    {
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = true)]
        public static extern bool CloseHandle(IntPtr handle);

        internal SafeThreadHandle()
            : base(IntPtr.Zero, true)
        {
        }

        [SecurityCritical]
        internal void InitialSetHandle(IntPtr h)
        {
            SetHandle(h);
        }

        [SecurityCritical]
        protected override bool ReleaseHandle()
        {
            return CloseHandle(handle);
        }

        /// <summary>
        /// Both zero and -1 count as invalid, so ReleaseHandle is skipped for either one and
        /// CloseHandle never receives them.
        /// </summary>
        public override bool IsInvalid
        {
            [SecurityCritical]
            get { return handle == IntPtr.Zero || handle == new IntPtr(-1); }
        }
    }
}
