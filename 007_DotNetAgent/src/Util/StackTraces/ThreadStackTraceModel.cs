/*
 * Narrows the profiling stack trace to application methods. It drops frames from System,
 * Microsoft, mscorlib, Instrumenter and JSONAdaptor assemblies, and frames for constructors,
 * Dispose, property accessors, lambda_method and names containing '<'.
 */
using DotNetAgent.BasicTypes.StackTraces;
using System;
using System.Diagnostics;

namespace DotNetAgent.Util.StackTraces
{
    public class ThreadStackTraceModel : StackTraceModel
    {
        public ThreadStackTraceModel(int frameCount, StackTrace st) : base(frameCount, st)
        {
        }

        protected override bool IsIgnoreFrame(IStackFrame frame)
        {
            if (frame == null) return false;
            string assemblyName = frame.AssemblyName;
            string methodName = frame.RawMethodName;
            // Returns true to ignore the frame: assembly "System.Web" or method "get_Name" is
            // ignored, while method "Run" in "MyApp" is kept. The test reads RawMethodName, which
            // has no "()" suffix.
            if (!(!assemblyName.StartsWith("Instrumenter") &&
                !assemblyName.StartsWith("JSONAdaptor") &&
                !assemblyName.StartsWith("System.") &&
                !assemblyName.Equals("System") &&
                !assemblyName.Equals("mscorlib") &&
                !assemblyName.StartsWith("Microsoft.") &&
                !methodName.Equals(".ctor") && !methodName.Equals(".cctor") &&
                !methodName.Equals("Dispose") &&
				!methodName.Contains("<") &&
				!methodName.StartsWith("get_") &&
                !methodName.StartsWith("set_")) || methodName.Equals("lambda_method")  
                    )
                return true;

            return false;
        }
    }
}
