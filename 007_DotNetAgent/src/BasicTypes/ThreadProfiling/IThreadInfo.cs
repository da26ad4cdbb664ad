/*
 * Declares a sampled thread as an integer thread id paired with an IStackTrace.
 */
using DotNetAgent.BasicTypes.AdditionalData;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.StackTraces;

namespace DotNetAgent.BasicTypes.ThreadProfiling
{
   public interface IThreadInfo
    {
        int ThreadId { get;}

        IStackTrace StackTrace { get;}

    }
}
