using System;

namespace DotNetAgent.BasicTypes.StackTraces
{
    /// <summary>
    /// One stack frame with method, type, assembly and source location.
    /// </summary>
    public interface IStackFrame
    {        
        /// <summary>
        /// Marks frames that belong to the profiler itself.
        /// </summary>
        bool IsDotNetProfilerFrame { get; }

        string MethodName { get; }

        /// <summary>
        /// The Operation name combines component code and vendor code.
        /// This is what we will use for grouping and calculate inclusive and exclusive time/CPU
        /// </summary>        
        string RawMethodName { get; }

        string AssemblyName { get; }
        string DeclaringType { get; }
        String FileName { get; }
        int FileLineNumber { get; }

        /// <summary>
        /// JSON map of the frame; a second form serves the all-trace output.
        /// </summary>
        Object GetJsonMap();

        Object GetJsonMapForAllTrace();
    }
}
