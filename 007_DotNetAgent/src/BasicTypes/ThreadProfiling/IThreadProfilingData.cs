/*
 * Describes a profiled thread that reports whether it is alive and its CPU time as a long, and
 * captures a stack trace to a given depth.
 */
using DotNetAgent.Util;

namespace DotNetAgent.BasicTypes.ThreadProfiling
{
    public interface IThreadProfilingData
    {
        void SetStackTrace(int stackTraceDepth);

        bool IsAlive { get;}

        long GetCPUTime();

    }
}
