/*
 * Holds one distributed-trace record: a start time in milliseconds, a transaction name and an
 * instance id. It writes that record into a tracker's JSON maps in two shapes. AddJSONObject nests
 * the three values under "dtdata" for the caller map. AddJSONExportObject writes the same three
 * keys flat into the export map.
 */
using System;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.AdditionalData;
using DotNetAgent.BasicTypes.DistributedTracing;

namespace DotNetAgent.Trackers.DistributedTracing
{
    public class DistributedTraceData: AdditionalData, IDistributedTraceData
    {
        private static readonly DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);
        
        public DistributedTraceData(string instanceId, string transactionName, long startTimeInMilliSeconds)
        {
            InstanceId = instanceId;
            TransactionName = transactionName;
            StartTimeInMilliSeconds = startTimeInMilliSeconds;
        }
        
        public string InstanceId { get; private set; }
        public string TransactionName { get; private set; }
        public long StartTimeInMilliSeconds { get; private set; }
        
        public override void AddJSONObject(IDictionary<string, object> map)
        {
            // Only a concrete Dictionary is filled, so any other IDictionary implementation, or
            // null, gets nothing. Dictionary.Add throws if "dtdata" is already present, so each
            // map can hold this record only once.
            if(map != null && map is Dictionary<string, object> agentData)
            {
                // create the distributed trace
                Dictionary<string, object> distributedTraceData = new Dictionary<string, object>();
                distributedTraceData.Add("s_time", StartTimeInMilliSeconds);
                distributedTraceData.Add("t_name", TransactionName);
                distributedTraceData.Add("instance_id", InstanceId);

                agentData.Add("dtdata", distributedTraceData);
            }
        }
       
        public override void AddJSONExportObject(IDictionary<string, object> map)
        {
            // The keys go straight into the given map with no wrapper, so a caller that also holds
            // other records must not reuse the keys "s_time", "t_name" or "instance_id".
            if (map != null && map is Dictionary<string, object> exportData)
            {
                exportData.Add("s_time", StartTimeInMilliSeconds);
                exportData.Add("t_name", TransactionName);
                exportData.Add("instance_id", InstanceId);
            }
        }
    }
}
