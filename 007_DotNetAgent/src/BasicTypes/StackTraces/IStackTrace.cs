/*
 * A captured stack trace with an identifier, a frame list and a retrieval counter, filled from a
 * System.Diagnostics.StackTrace with a frame count and exported as a sequence of objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DotNetAgent.BasicTypes.StackTraces
{
    public interface IStackTrace
    {
        IStackTraceIdentifier StackTraceID { get; }
		IList<IStackFrame> Frames { get; }
        int RetrivelCount { get; }

        void IncrementRetrievelCount();

        IEnumerable<Object> GetJsonMap();

        IEnumerable<Object> GetJsonMapForAllTrace();

        void FillTrace(StackTrace stackTrace,int frameCount);
    }
}
