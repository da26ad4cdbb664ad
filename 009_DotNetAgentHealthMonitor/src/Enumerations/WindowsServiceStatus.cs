using System;

namespace DotNetAgent.HealthMonitor.Enumerations
{
    /// <summary>
    /// Windows Service Status Enum
    /// </summary>
    public enum WindowsServiceStatus
    {
        /// <summary>
        /// Starts at 1, so default(WindowsServiceStatus) is 0 and matches no member.
        /// </summary>
        Stopped = 1,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused
    }
}
