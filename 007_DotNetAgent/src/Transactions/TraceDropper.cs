/*
 * Tracks, for each transaction name and trace reason, the worst trace seen in the current
 * interval, so repeats that are no longer and raise no more handled exceptions can be dropped. The
 * first trace of each key is recorded and kept; later ones are compared through TraceData. Clear
 * empties the history only once the reset interval from config has passed.
 */
using System;
using System.Collections.Generic;

using WelreRel.DotNetAgent.Logging;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Config;
namespace DotNetAgent.Transactions
{
   public class TraceDropper : ITraceDropper
    {
        private DateTime nextTraceDropClearTime = DateTime.UtcNow;
       
        private Dictionary<string, ITraceData> traceDropMap = new Dictionary<string, ITraceData>();
        private IAgentConfig agentConfig = null;

        public TraceDropper(IAgentConfig agentConfig)
        {
            this.agentConfig = agentConfig;
            nextTraceDropClearTime = DateTime.UtcNow.AddMinutes(this.agentConfig.TraceDropResetIntervalInMins);
            AgentLogger.Instance.Log.DebugFormat("Duplicate trace dropping interval {0} mins", this.agentConfig.TraceDropResetIntervalInMins.ToString());
        }
       public double NextSameTraceCollectTimeInMins
       {
           get
           {
               if (nextTraceDropClearTime > DateTime.UtcNow)
               {
                   // Minutes until the history resets, for example 2.5 when the reset is 150
                   // seconds away, or 0 once it is due.
                   return (nextTraceDropClearTime- DateTime.UtcNow).TotalMinutes;
               }
               return 0;
           }
       }
        public void Clear()
        {
            try
            {
                // Runs at the end of every store cycle but clears only after the interval; the
                // next reset is then set a full interval from now.
                if (nextTraceDropClearTime < DateTime.UtcNow)
                {
                    traceDropMap.Clear();
                    nextTraceDropClearTime = DateTime.UtcNow.AddMinutes(agentConfig.TraceDropResetIntervalInMins);
                }
            }
            catch { }
        }

        public bool CanDropTrace(ITransaction transaction, IConfigurationManager configManager)
        {
            bool result = false;
            try
            {
                string transactionIdentifier = transaction.TransactionMetaData.TransactionName.PrefixedTransactionName;
                StackTraceTypes stackTraceReason = transaction.TransactionMetricData.GetTraceType(configManager);
                // Appending the reason name tracks traces of the same transaction with different
                // reasons apart, each with its own history.
                transactionIdentifier += stackTraceReason.ToString();

                if (!traceDropMap.ContainsKey(transactionIdentifier))
                {
                    ITraceData traceData = new TraceData(stackTraceReason, transaction.TransactionMetricData.TotalDurationInMilliSeconds, transaction.ComponentCountManager.CapturedTrackerCountInfo.ErrorCountInfo.ExceptionCount);
                    traceDropMap.Add(transactionIdentifier, traceData);
                }
                else
                {
                    ITraceData traceData = traceDropMap[transactionIdentifier];
                    result = traceData.CanDrop(stackTraceReason, transaction.TransactionMetricData.TotalDurationInMilliSeconds, transaction.ComponentCountManager.CapturedTrackerCountInfo.ErrorCountInfo.ExceptionCount);
                }
            }
            catch { }
            // Any failure while reading the transaction leaves the result false, so the trace is
            // kept.
            return result;
        }
    }
}
