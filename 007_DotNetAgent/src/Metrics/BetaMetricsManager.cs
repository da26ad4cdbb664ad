/*
 * Holds one process-wide MetricsManager instance. It is created when the class initializes and
 * exposed only through Instance as an IMetricManager.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Managers;

namespace DotNetAgent.Metrics
{
    internal class BetaMetricsManager : MetricsManager
    {
        private static volatile BetaMetricsManager instance = new BetaMetricsManager();

        private BetaMetricsManager() : base() { }

        public static IMetricManager Instance
        {
            get { return instance; }
        }
    }
}
