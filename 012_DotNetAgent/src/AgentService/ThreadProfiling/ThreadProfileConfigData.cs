/*
 * Holds the thread profiling duration, which can be read publicly but changed only through
 * SetThreadProfileDuration.
 */
using DotNetAgent.BasicTypes.ThreadProfiling;

namespace DotNetAgent.AgentService.ThreadProfiling
{
    public class ThreadProfileConfigData : IThreadProfileConfigData
    {
        public long ThreadProfileDuration { get; private set; }

        public void SetThreadProfileDuration(long duration)
        {
            this.ThreadProfileDuration = duration;
        }
    }
}
