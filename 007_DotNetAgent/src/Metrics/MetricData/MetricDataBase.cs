/*
 * Abstract base for metric data: subclasses must supply Write, HasData and AddJSONObject.
 * RecordData throws NotImplementedException unless overridden, and ResetData does nothing by
 * default.
 */
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Protocol;
using System.Collections.Generic;
using System.IO;

namespace DotNetAgent.Metrics.MetricData
{
    public abstract class MetricDataBase : IMetricData, IJSONWriter, IProtocolWriter
    {
        public string DisplayName { get; set; }

        public virtual void RecordData(long value)
        {
            throw new System.NotImplementedException();
        }

        public virtual void ResetData()
        { }
        public abstract void Write(TextWriter writer);

        public abstract bool HasData { get; }

        public abstract void AddJSONObject(IList<object> jsonList);
    }
}
