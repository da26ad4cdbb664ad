/*
 * A single shared factory, created once when the type is initialized and reachable only through
 * Instance, that builds metric data objects. It sets each object's DisplayName before returning it
 * and keeps no state of its own.
 */
using DotNetAgent.BasicTypes.Metrics;

namespace DotNetAgent.Metrics.MetricData
{
    public class MetricDataFactory : IMetricDataFactory
    {
        static volatile MetricDataFactory instance = new MetricDataFactory();

        private MetricDataFactory()
        {
        }

        public static IMetricDataFactory Instance { get { return instance; } }

        public IMetricData CreateResponseTimeMetricData(string displayName)
        {
            IResponseTimeMetricData res = new ResponseTimeMetricData();
            res.DisplayName = displayName;
            return res;
        }

        /// <summary>
        /// apdexT is passed straight to the ApdexMetricData constructor.
        /// </summary>
        public IMetricData CreateApdexMetricData(string displayName, float apdexT)
        {
            IApdexMetricData apdexMetricData = new ApdexMetricData(apdexT);
            apdexMetricData.DisplayName = displayName;
            return apdexMetricData;
        }

        /// <summary>
        /// Returns a BackgroundMetricData typed as IApdexMetricData, the same type
        /// CreateCompositeMetricData takes.
        /// </summary>
        public IMetricData CreateBackgroundMetricData(string displayName)
        {
            IApdexMetricData apdexMetricData = new BackgroundMetricData();
            apdexMetricData.DisplayName = displayName;
            return apdexMetricData;
        }

        /// <summary>
        /// The composite is built around the apdex data object passed in.
        /// </summary>
        public IMetricData CreateCompositeMetricData(string displayName, IApdexMetricData apdexMetricData)
        {
            ICompositeMetricData compositeMetricData = new CompositeMetricData(apdexMetricData);
            compositeMetricData.DisplayName = displayName;
            return compositeMetricData;
        }
    }
}
