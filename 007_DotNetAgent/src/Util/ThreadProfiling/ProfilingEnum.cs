/*
 * Profiling mode; None is the zero default, followed by Regular and OnDemand.
 */
namespace DotNetAgent.Util.ThreadProfiling
{
    public enum ProfilingEnum
    {
        None,

        Regular,

        OnDemand
    }
}
