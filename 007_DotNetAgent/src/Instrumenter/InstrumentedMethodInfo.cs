/*
 * Carries the assembly, full type name, method name and parameter count of one instrumented method
 * found in a stack trace; the count defaults to -1 when it is omitted.
 */
using System;

namespace DotNetAgent.Instrumenter
{
    internal class InstrumentedMethodInfo
    {
        public string Assembly { get; set; }
        public string Type { get; set; }
        public string Method { get; set; }
        public int ParamCount { get; set; }

        public InstrumentedMethodInfo(string assembly, string type, string method, int paramCount = -1)
        {
            Assembly = assembly;
            Type = type;
            Method = method;
            ParamCount = paramCount; // -1 means not specified
        }
    }
}
