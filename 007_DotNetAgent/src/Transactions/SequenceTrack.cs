/*
 * Pairs one finished transaction with its details and turns them into a trace that can be written
 * as text or added to a JSON list. CreateCompleteSequenceTrack must run first: it builds the root
 * trace item from the transaction's metric data and fills in the details, and until then Write and
 * AddJSONObject emit the details alone. With a null transaction, as for the placeholder the store
 * adds when it is full, duration is 0, the reason is None and no root item is built.
 */
using System;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.IO;

using WelreRel.DotNetAgent.Logging;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Transactions;
using DotNetAgent.BasicTypes.Protocol;

namespace DotNetAgent.Transactions
{
    public class SequenceTrack : ISequenceTrack
    {
        private SequenceTrackItem headerTraceItem;
        private ITransaction transaction;
        private ITransactionDetails transactionDetails;

        private readonly DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);

        public SequenceTrack(ITransaction transaction, ITransactionDetails transactionDetails)
        {
            this.transaction = transaction;
            this.transactionDetails = transactionDetails;
        }

        public long Duration
        {
            get
            {
                if (transaction != null)
                    return transaction.TransactionMetricData.TotalDurationInMilliSeconds;
                return 0;
            }
        }

        public long GetTraceReason(IConfigurationManager configManager)
        {
            StackTraceTypes stackTraceReason = StackTraceTypes.None;
            if (transaction != null)
            {
                stackTraceReason = transaction.TransactionMetricData.GetTraceType(configManager);
            }
            // The flags value is sent as its number, so several combined reasons travel together
            // in one value.
            return (long)stackTraceReason;
        }

        public void CreateCompleteSequenceTrack(IConfigurationManager configManager)
        {
            try
            {
                if (transaction == null)
                {
                    if(AgentLogger.Instance.Log.IsWarnEnabled)
                        AgentLogger.Instance.Log.Warn("Root tracker is null. Sequence store capacity may have been exceeded.");
                    return;
                }

                if(AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("Creating sequence track for sequence {0}", transactionDetails.TransactionName);

                // Built before the details are set, so a failure in SetTransactionDetails, caught
                // below, still leaves the root item in place.
                headerTraceItem = transaction.TransactionMetricData.GenerateTraceMetricData(transactionDetails);

                if (transactionDetails != null)
                {
                    transactionDetails.SetTransactionDetails(transaction, configManager);
                }
                else
                {
                    AgentLogger.Instance.Log.Error("ITransactionDetails not set");
                }

            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", e.ToString());
            }
        }

        public void Write(TextWriter writer)
        {
            transactionDetails.Write(writer);
            if (headerTraceItem == null)
                return;
            headerTraceItem.Write(writer);
            foreach (SequenceTrackItem seq in headerTraceItem.Children)
            {
                seq.Write(writer);
            }
        }

        public void AddJSONObject(IList<object> jsonList)
        {
            // Details and the root item go into one inner list, so each track becomes a single
            // element of the outer list.
            IList<object> jsonSequenceList = new List<object>();
            if (transactionDetails != null)
                transactionDetails.AddJSONObject(jsonSequenceList);
            if (headerTraceItem != null)
                headerTraceItem.AddJSONObject(jsonSequenceList);
            jsonList.Add(jsonSequenceList);
        }

        /// <summary>
        /// Only the details are cleared; the root item and its children stay referenced until this
        /// object is dropped.
        /// </summary>
        public void Clear()
        {
            transactionDetails.Clear();
        }
    }
}
