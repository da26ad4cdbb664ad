/*
 * Base contract for metric data: a settable display name, a has-data flag, single-value recording,
 * reset and JSON output.
 */
using System;
using DotNetAgent.BasicTypes.JSON;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IMetricData : IJSONWriter
    {
        String DisplayName { get; set; }

        bool HasData { get; }

        void RecordData(long value);

        void ResetData();


    }
}
