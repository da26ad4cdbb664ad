/*
 * A service returning its configuration multiplier map as an untyped Hashtable.
 */
using System.Collections;

namespace DotNetAgent.BasicTypes.Services
{
    public interface IPerformanceMonitorService : IService
    {
        Hashtable GetConfigMultiplierMap();
    }
}
