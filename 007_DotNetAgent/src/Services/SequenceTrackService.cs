/*
 * Keeps the slowest or most significant trace for each transaction name. FinishSequence hands each
 * finished transaction to a thread-pool worker, which looks up the stored track for the prefixed
 * transaction name. It replaces that track when there is none, when the new transaction took
 * longer or when its trace reason ranks higher, unless the manager says the trace can be dropped.
 * New names are refused once the manager holds 50 tracks. When trace-collection optimisation is
 * on, workers rest after every TraceCollectionThreshold counted transactions.
 */
using System;
using System.Threading;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Listeners;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.Config;
using DotNetAgent.Metrics;
using DotNetAgent.Transactions;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Services
{
    public class SequenceTrackService : ISequenceTrackService, BasicTypes.Listeners.IPrepareListener
    {
        /// <summary>
        /// Counts transactions processed since the last rest; shared by all pool workers and reset
        /// to 0 at the threshold.
        /// </summary>
        private int workerCount;
        /// <summary>
        /// Milliseconds a worker waits before reading the transaction name when normalization is
        /// not done on the application thread.
        /// </summary>
        private const int WAIT_TIME = 100;

        public SequenceTrackService(IAgent agent, ISequenceTrackManager seqTrackManager)
        {
            SequenceTrackManager = seqTrackManager;
            agent.AddService(this);
        }

        #region ISequenceTrackService Members

        public ISequenceTrackManager SequenceTrackManager { get; private set; }

        /// <summary>
        /// Registers as a prepare listener when given the agent; any other param only logs the
        /// start.
        /// </summary>
        public void Start(object param)
        {
            IAgent dotNetAgent = param as IAgent;
            if (dotNetAgent != null)
            {
                dotNetAgent.AgentService.AddPrepareListener(this);
            }

            if (AgentLogger.Instance.Log.IsInfoEnabled)
                AgentLogger.Instance.Log.InfoFormat("SequenceTrackService started");
        }

        #endregion


        /// <summary>
        /// Null transactions are logged and not queued.
        /// </summary>
        public void FinishSequence(ITransaction transaction)
        {
            if (transaction != null)
            {
                ThreadPool.QueueUserWorkItem(this.SequenceMetricData, transaction);
            }
            else
            {
                if (AgentLogger.Instance.Log.IsErrorEnabled)
                    AgentLogger.Instance.Log.Error("Finish sequence is null.");
            }
        }

        /// <summary>
        /// Pool threads are reused, so the name is set only if it is empty; failures are logged and
        /// processing continues.
        /// </summary>
        private void SequenceMetricData(object state)
        {
            try
            {
                if (String.IsNullOrEmpty(Thread.CurrentThread.Name))
                    Thread.CurrentThread.Name = "SequenceMetricThread";
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0} ", e.ToString());
            }
            ProcessWork(state as ITransaction);
        }

        private void ProcessWork(ITransaction transaction)
        {
            try
            {
                IConfigurationManager c = Agent.Instance.ConfigManager; 
                // In this mode ParallelTrackMetricDataService normalizes names on its own pool
                // thread, so the short wait gives it time before the prefixed name is read here.
                if (!c.GetCurrentConfig<IAgentConfig>().NormalizeSeqInAppThread)
                {
                    //normalizer will take place in paralleltrackmetricdataservice.
                    Thread.Sleep(WAIT_TIME);
                }

                ISequenceTrack curSeqTrack = this.SequenceTrackManager.GetSequenceTrack(transaction.TransactionMetaData.TransactionName.PrefixedTransactionName);
                // The 50-track cap blocks only new names, and existing names can still be
                // replaced. The exception is caught below and logged, so this transaction is
                // skipped.
                if (curSeqTrack == null && SequenceTrackManager.STCount  >= 50)
                {
                    throw new Exception("Sequence track limit exceeded");
                }

                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("curSeqTrack - {0}, curSeqTrack.Duration < RootTracker.Duration.TotalMilliseconds {1}", curSeqTrack != null, curSeqTrack != null ? (curSeqTrack.Duration < transaction.TransactionMetricData.TotalDurationInMilliSeconds).ToString() : "null");

                long tracereason = (long)transaction.TransactionMetricData.GetTraceType(c);
                // For example, a stored track of 200 ms is replaced by a 350 ms transaction with
                // the same name, and a shorter transaction still replaces it if its trace reason
                // value is higher.
                if (curSeqTrack == null
                    || curSeqTrack.Duration < transaction.TransactionMetricData.TotalDurationInMilliSeconds || tracereason > curSeqTrack.GetTraceReason(c))
                {
                    double remainingTime;

                    // CanDropTrace is asked only when a replacement is due; a dropped trace leaves
                    // the stored track untouched and skips the rest throttle below.
                    if (SequenceTrackManager.CanDropTrace(transaction, c, out remainingTime))
                    {
                        if (AgentLogger.Instance.Log.IsInfoEnabled)
                            AgentLogger.Instance.Log.InfoFormat("Trace dropped. Same trace will be collected in {0} mins", remainingTime.ToString());
                        return;
                    }

                    curSeqTrack = new SequenceTrack(transaction, new TransactionDetails(transaction.TransactionMetaData.TransactionName.PrefixedTransactionName));
                   
                    // The track is completed before it is stored under the prefixed name.
                    curSeqTrack.CreateCompleteSequenceTrack(c);
                    SequenceTrackManager.StoreSequenceTrack(transaction.TransactionMetaData.TransactionName.PrefixedTransactionName, curSeqTrack, c);
                }

                // Throttle: with a TraceCollectionThreshold of 10, the tenth counted transaction
                // resets the count to 0 and sleeps for TraceCollectionRestInterval; every
                // transaction reaching this point is counted, whether or not it replaced a track.
                if (((IAgentPreformanceConfig)Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>()).EnableMetricTraceCollectionOptimisation)
                {
                    var limit = ((IAgentPreformanceConfig)Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>()).TraceCollectionThreshold;
                    if (AgentLogger.Instance.Log.IsDebugEnabled)
                        AgentLogger.Instance.Log.DebugFormat("worker count: {0}, threshold {1}", workerCount.ToString(), limit.ToString());

                    if (++workerCount >= limit)
                    {
                        this.workerCount = 0;
                        System.Threading.Thread.Sleep(((IAgentPreformanceConfig)Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>()).TraceCollectionRestInterval);
                        if (AgentLogger.Instance.Log.IsDebugEnabled)
                            AgentLogger.Instance.Log.Debug("Sequence processer is processing.");
                    }
                }
            }
            catch (Exception e)
            {
                if (AgentLogger.Instance.Log.IsErrorEnabled)
                    AgentLogger.Instance.Log.ErrorFormat("Message: {1} {0}Stacktrace: {2} ", Environment.NewLine, e.Message, e.StackTrace);
            }
        }

       

        /// <summary>
        /// Only logs; queued work items still run after Stop.
        /// </summary>
        public void Stop(object param)
        {
            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat("SequenceTrackService sequences stopped");
        }
        #region IPrepareListener Members

        public bool CanPrepareData
        {
            get { return true; }
        }

        public void PrepareData()
        {

        }
        public void Clear()
        {

        }
        #endregion
    }
}
