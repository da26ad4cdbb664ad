/*
 * Carries one captured stack trace to handlers of a thread profiling event.
 */
using System;
using DotNetAgent.BasicTypes.StackTraces;

namespace DotNetAgent.Util.ThreadProfiling
{
    public class ThreadEventArgs : EventArgs
    {
        public ThreadEventArgs(IStackTrace data)
        {
            Data = data;
        }

        public IStackTrace Data { get; private set; }
    }
}
