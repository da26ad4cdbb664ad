// Stand-in for the native side of this call: in the product the CLR profiler that loads the agent
// (a native DLL, not in this repository) receives these requests and re-instruments or restores the
// methods named in the JSON. Without that profiler the requests are only logged.
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Util
{
    /// <summary>
    /// The agent's calls into the CLR profiler: instrument the methods of a custom-instrumentation
    /// update, or take the instrumentation out of methods (custom ones removed by the server, or
    /// ones whose instrumentation fails at run time). The payload is a JSON map of the methods.
    /// </summary>
    public static class ProfilerCallback
    {
        public static void CallProfilerMethodCore(string methodsJson)
        {
            AgentLogger.Instance.Log.InfoFormat("Profiler not available; instrumentation request not delivered: {0}", methodsJson);
        }

        public static void CallUninstrumentCore(string methodsJson)
        {
            AgentLogger.Instance.Log.InfoFormat("Profiler not available; uninstrumentation request not delivered: {0}", methodsJson);
        }
    }
}
