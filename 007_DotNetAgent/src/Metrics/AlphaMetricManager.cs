/*
 * Holds one process-wide MetricsManager instance. It is created when the class initializes, and
 * the private constructor means it is reached only through Instance as an IMetricManager.
 */
using System.Security;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.Metrics.MetricData;
using DotNetAgent.BasicTypes.Managers;

namespace DotNetAgent.Metrics
{
    internal class AlphaMetricManager : MetricsManager
    {
        private static volatile AlphaMetricManager instance = new AlphaMetricManager();

        private AlphaMetricManager() : base() { }

        public static IMetricManager Instance
        {
            get { return instance; }
        }
    }
}
