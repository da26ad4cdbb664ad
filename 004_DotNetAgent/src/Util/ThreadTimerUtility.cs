using System;
using System.Runtime.InteropServices;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Windows thread time profiling class, the twin of ThreadTimerUtilityLinux.
    /// </summary>
    public class ThreadTimerUtility
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThread();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetThreadTimes(IntPtr thread, out long creationTime, out long exitTime, out long kernelTime, out long userTime);

        /// <summary>
        /// CPU time (kernel + user) of the calling thread in TimeSpan ticks (100 ns), or 0 when the
        /// call fails; failures are logged, never rethrown. The pseudo-handle of the current thread
        /// needs no closing.
        /// </summary>
        public static Int64 GetThreadTime()
        {
            try
            {
                long creationTime, exitTime, kernelTime, userTime;
                if (GetThreadTimes(GetCurrentThread(), out creationTime, out exitTime, out kernelTime, out userTime))
                {
                    return kernelTime + userTime;
                }
                AgentLogger.Instance.Log.CriticalError("GetThreadTimes() Failed!");
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception: {0}", e.ToString());
            }
            return 0;
        }
    }
}
