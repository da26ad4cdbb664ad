/*
 * A single named long value: UpdatePerformanceMetricData replaces it, RecordData adds to it, and
 * ResetData sets it back to 0.
 */
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.Metrics;
using System.IO;
using System.Collections.Generic;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Metrics.MetricData
{
    public class PerformanceMetricData : IPerformanceMetricData
    {
        public PerformanceMetricData(string name)
        {
            Name = name;
            Value = 0;
        }
        public long Value { get; private set; }
        public string Name { get; private set; }
        public void UpdatePerformanceMetricData(long value)
        {
            Value = value;
        }

        /// <summary>
        /// DisplayName reads and writes the same property as Name, so setting either one renames
        /// the entry.
        /// </summary>
        public string DisplayName { get { return Name; } set { Name = value; } }

        /// <summary>
        /// Only a positive value counts as data.
        /// </summary>
        public bool HasData { get { return Value > 0; } }
        public void RecordData(long value)
        {
            Value += value;
        }
        public void ResetData()
        {
            Value = 0;
        }

        /// <summary>
        /// Both writer methods have empty bodies and produce no output.
        /// </summary>
        public void AddJSONObject(IList<object> jsonList)
        {
        }

        public void Write(TextWriter writer)
        {
        }
    }
}
