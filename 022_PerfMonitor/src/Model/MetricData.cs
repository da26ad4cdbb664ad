/*
 * Single metric value keyed by namespace and name, starting at zero and accumulating recorded
 * values until reset.
 */
using PerfMonitor.Interfaces;

namespace PerfMonitor.Model
{
    /// <summary>
    /// счет data base
    /// </summary>
    public class MetricData : IMetricData
    {
        public string Namespace { get; private set; }
        public string Name { get; private set; }
        public double Value { get; private set; }

        public MetricData(string metricNs, string metricName)
        {
            this.Namespace = metricNs;
            this.Name = metricName;
            this.Value = 0;
        }

        public void RecordData(double value)
        {
            // Both branches leave Value as the running sum since the last ResetData, e.g.
            // recording 2 then 3 gives 5.
            if (this.Value == 0) this.Value = value;
            else this.Value += value;
        }

        public void ResetData()
        {
            this.Value = 0;
        }
    }
}
