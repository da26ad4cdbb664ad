/*
 * Exposes metrics in several lists (general, Apdex, background, database), each paired with a
 * count property, and hands out IMetric entries through GetMetric overloads that report through an
 * out flag whether the entry is new. GetMetricsToSend returns them as IProtocolWriter objects,
 * which every IMetric already is through IJSONWriter.
 */
using System;
using System.Collections.Generic;

using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Protocol;


namespace DotNetAgent.BasicTypes.Managers
{
    public interface IMetricManager :IAgentCommunicator
    {
        IList<IMetric> Metrics { get; }        

        IList<IMetric> MetricsForApdex { get; }

        IMetricDataFactory MetricDataFactory { get; }
        
        int MetricsCount { get; }

        int MetricsForApdexCount { get; }

        IList<IMetric> MetricsForBg { get;}

        IList<IMetric> MetricsForDb{get;}

        int MetricsForBgCount { get; }
        
        int MetricsForDbCount{get; }

        IMetricData DbAllMetricData { get; }
                             
        /// <summary>
        /// All four overloads assign isNewEntry, since C# requires an out argument to be set before
        /// a normal return.
        /// </summary>
        IMetric GetMetric(string nameSpace, string name, IMetricData metricData, IAgentConfig config, out bool isNewEntry);

        IMetric GetMetric(IMetricNameHolder metricName, IMetricData metricData, IAgentConfig config, out bool isNewEntry);
        
        IMetric GetMetric(IMetric metric, IAgentConfig config, out bool isNewEntry);
        IMetric GetMetric(string globalMetricName, IAgentConfig config, out bool isNewEntry);

        void SetApdexThreshold(float apdexT);

        IMetric UpdateMetric(IMetricNameHolder metricName, IMetricData metricData, IAgentConfig config);        

        List<IProtocolWriter> GetMetricsToSend();

        IMetric FindMetric(String seqName);
    }
}
