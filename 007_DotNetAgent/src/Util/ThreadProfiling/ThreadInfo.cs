/*
 * Pairs a thread id with a stack trace captured for it; the constructor sets both once and they
 * are read-only afterwards.
 */
using System.Security.Cryptography.X509Certificates;
using DotNetAgent.BasicTypes.StackTraces;
using DotNetAgent.BasicTypes.ThreadProfiling;

namespace DotNetAgent.Util.ThreadProfiling
{
    public class ThreadInfo : IThreadInfo
    {
        public ThreadInfo(int threadId, IStackTrace stackTrace)
        {
            ThreadId = threadId;
            StackTrace = stackTrace;
        }

        public int ThreadId { get; private set; }

        public IStackTrace StackTrace { get; private set; }
    }
}
