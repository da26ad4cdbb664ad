using System;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.Sequences
{
    /// <summary>
    /// This class is to handle the duplicate traces reporting drop
    /// </summary>
    public class TraceDropper : ITraceDropper
    {
        private DateTime nextTraceDropClearTime = DateTime.UtcNow;
        private Dictionary<string, ITraceData> traceDropMap = new Dictionary<string, ITraceData>();
        IAgentConfig agentConfig = null;

        /// <summary>
        /// Constructor for the duplicate trace dropper
        /// </summary>
        public TraceDropper(IAgentConfig agentConfig)
        {
            this.agentConfig = agentConfig;
            // The first reset happens one configured interval after construction.
            nextTraceDropClearTime = DateTime.UtcNow.AddMinutes(this.agentConfig.TraceDropResetIntervalInMins);
            WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.DebugFormat("Duplicate trace dropping interval {0} mins", this.agentConfig.TraceDropResetIntervalInMins.ToString());
        }

        /// <summary>
        /// This returns the duration in minutes after which the aggregated trace data will be sent to server
        /// </summary>
        public double NextSameTraceCollectTimeInMins
        {
            get
            {
                if (nextTraceDropClearTime > DateTime.UtcNow)
                {
                    // Gives the minutes left in the window, and 0 once the window has passed.
                    return (nextTraceDropClearTime - DateTime.UtcNow).TotalMinutes;
                }

                return 0;
            }
        }

        /// <summary>
        /// This is to clear the base map after each snapshot to reset and allow future traces to bubble up
        /// </summary>
        public void Clear()
        {
            try
            {
                // Purge the map based on the configured reset interval
                if (this.nextTraceDropClearTime < DateTime.UtcNow)
                {
                    traceDropMap.Clear();
                    nextTraceDropClearTime = DateTime.UtcNow.AddMinutes(agentConfig.TraceDropResetIntervalInMins);
                }
            }
            catch { }
        }

        /// <summary>
        /// This method checks whether the given trace is a duplicate one within the defined duration
        /// </summary>
        public bool CanDropTrace(IRootTracker rootTracker, IConfigurationManager configManager)
        {
            bool bCanDrop = false;
            try
            {
                string sequenceName = rootTracker.SequenceName;

                // trace reason is added to sequence name so that traces with different reasons are tracked separately
                StackTraceTypes traceReason = rootTracker.GetTraceType(configManager);
                // For example, the sequence "/a" with reason HandledException gives the key
                // "/aHandledException".
                sequenceName += traceReason.ToString();

                // Any new sequnceName should bubble up (Not Dropped)
                if (!traceDropMap.ContainsKey(sequenceName))
                {
                    ITraceData traceData = new TraceData(traceReason, rootTracker.DurationInMilliSeconds, rootTracker.TraceThresholdData.ExceptionCount);
                    traceDropMap.Add(sequenceName, traceData);
                }
                else
                {
                    ITraceData cachedTraceData = traceDropMap[sequenceName];
                    bCanDrop = cachedTraceData.CanDrop(traceReason, rootTracker.DurationInMilliSeconds, rootTracker.TraceThresholdData.ExceptionCount);
                }
            }
            catch { }
            return bCanDrop;
        }
    }
}
