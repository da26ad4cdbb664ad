/*
 * Takes finished transactions off the application thread and processes their metrics on
 * thread-pool threads. FinishSequence first sends exporter connect info for a transaction not yet
 * connected in ExporterService mode, then queues each transaction that is not dropped. The worker
 * names its thread, normalizes the transaction name unless config says that happens on the
 * application thread, and routes the result in TrackMetric. Routing sends data to the old-format
 * metric processor, the exporter trace collector or both, depending on OldFormatEnabled,
 * CaptureAllTracesEnabled and the communication mode. Start registers the service as a prepare
 * listener, and its PrepareData and Clear do nothing.
 */
using System;
using System.Threading;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Listeners;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Metrics;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Util.PerfMon;
using DotNetAgent.BasicTypes.Communication;
namespace DotNetAgent.Services
{
    public class ParallelTrackMetricDataService : IMetricDataService, BasicTypes.Listeners.IPrepareListener
    {

        /// <summary>
        /// Only registers with the agent; prepare-listener registration waits for Start, which
        /// needs the agent as its argument.
        /// </summary>
        public ParallelTrackMetricDataService(IAgent dotNetAgent)
        {
            dotNetAgent.AddService(this);
        }

        #region IMetricDataService Members

        public bool IsAlive { get; set; }

        public bool CanPrepareData
        {
            get { return true; }
        }

        public void Start(object param)
        {
            IAgent dotNetAgent = param as IAgent;
            if (dotNetAgent != null)
            {
                // A param that is not an IAgent skips registration but still marks the service
                // alive.
                dotNetAgent.AgentService.AddPrepareListener(this);
            }
            IsAlive = true;
            if (AgentLogger.Instance.Log.IsInfoEnabled)
                AgentLogger.Instance.Log.Info("ParallelTrackMetricDataService started");
        }

        /// <summary>
        /// Runs on a pool thread. The dequeue counter is raised before the null check, so null
        /// items are counted too; any exception is logged with its stack trace, but only when error
        /// logging is enabled.
        /// </summary>
        protected void ProcessWork(ITransaction transaction)
        {
            try
            {
                PerfMonUtil.IncrementCounter("3.2-Sequence Dequeued");

                if (transaction != null)
                {
                    // Normalization is done here only when it was not already done on the
                    // application thread, and before TrackMetric, so both output paths see the
                    // normalized name.
                    if (!Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().NormalizeSeqInAppThread)
                    {
                        //Following code performs processing for normalizing transaction Name.
                        transaction.TransactionMetaData.TransactionName.NormalizeTransactionName();
                        if (AgentLogger.Instance.Log.IsDebugEnabled)
                            AgentLogger.Instance.Log.Debug("Url Normalizer Called in thread.");
                    }
                    //Following code tracks the metric.
                    TrackMetric(transaction);
                }
            }
            catch (Exception ex)
            {
                if (AgentLogger.Instance.Log.IsErrorEnabled)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exception occured while working with ParalleltrackerProcessor. {0}", ex.Message);
                    AgentLogger.Instance.Log.ErrorFormat("st: {0}",ex.StackTrace.ToString());
                }
            }
        }

        /// <summary>
        /// Chooses outputs from the current config: old-format metrics when OldFormatEnabled is set
        /// and the mode is not ExporterService, and exporter traces when CaptureAllTracesEnabled is
        /// set or the mode is ExporterService. For example, ExporterService mode with
        /// OldFormatEnabled sends only to the exporter, while another mode with both flags on sends
        /// to both.
        /// </summary>
        private void TrackMetric(ITransaction transaction)
        {
            try
            {
                if (transaction != null)
                {
                    PerfMonUtil.IncrementCounter("4-Track Metric Queue");
                    IAgentConfig agentConfig = Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>();
                    bool canSendOnlyExporter = agentConfig.AgentCommunicationMode == CommunicationMode.ExporterService; 
                    
                    if (agentConfig.OldFormatEnabled && !canSendOnlyExporter)
                    {
                        AgentLogger.Instance.Log.Debug("Sending data to Metric manager.");
                        transaction.TransactionMetricData.TrackCompositeMetricData();
                        MetricProcessor.Instance.SendToMetricProcessor(transaction);//final track metric in pp thread.
                    }

                    if (agentConfig.CaptureAllTracesEnabled | canSendOnlyExporter)
                    {
                        // Connection info is built across the whole tracker tree before the
                        // transaction is handed to the exporter collector.
                        TrackAllMetric(transaction.TransactionMetaData.RootTracker, agentConfig);
                        AgentLogger.Instance.Log.Debug("Sending data to Exporter service queue.");
                        Agent.Instance.TraceProcessorService.CollectAllTrace(transaction);
                    }
                }
                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("trackMetric from ParallelTrackMetricProcessor ended {0}", transaction.GetType());
            }
            catch (Exception e)
            {
                if (AgentLogger.Instance.Log.IsErrorEnabled)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exception in Parallel track metic {0}", e.Message);
                    AgentLogger.Instance.Log.ErrorFormat("st: {0}",e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Walks the tracker tree depth-first from the root and builds connection info on every
        /// tracker that has a builder; a null tracker or a null child list ends that branch.
        /// </summary>
        private void TrackAllMetric(ITracker tracker, IAgentConfig config)
        {
            if (tracker != null)
            {
                if (tracker.ConnectionInfoBuilder != null)
                {
                    tracker.ConstructConnectionInfo(config);
                }

                if (tracker.Children != null)
                {
                    foreach (ITracker childTracker in tracker.Children)
                    {
                        TrackAllMetric(childTracker, config);
                    }
                }
            }
        }

        /// <summary>
        /// Only clears IsAlive; nothing in this class reads it, so work items already queued still
        /// run.
        /// </summary>
        public virtual void Stop(object param)
        {
            IsAlive = false;

            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.Debug("ParallelTrackMetricDataService metrics cleared.");
        }


        #endregion

        #region IPrepareListener Members

        public void PrepareData()
        {

        }

        #endregion

        #region IMetricProcessor Members

        /// <summary>
        /// Connect info is sent on the caller's thread before queuing. Dropped transactions are not
        /// queued but still raise the enqueued counter.
        /// </summary>
        public virtual void FinishSequence(ITransaction processor)
        {

            if (processor != null)
            {
                IAgent dotNetAgent = Agent.Instance;
                if(dotNetAgent.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == CommunicationMode.ExporterService && !processor.IsConnectedToExporter)
                {
                    ExporterUtility.SendConnectInfoToExporter(dotNetAgent, processor);
                }

                if (!processor.TransactionMetaData.IsDropped)
                {
                    ThreadPool.QueueUserWorkItem(this.TrackMetricData, processor);
                    AgentLogger.Instance.Log.Debug("Transaction sent to ParallelTrackMetricDataService.");
                }

                PerfMonUtil.IncrementCounter("3.1-Sequence Enqueued");
             }
            else
            {
                AgentLogger.Instance.Log.CriticalError("Root tracker in paralleltrackMetric service is null.");
            }
        }

        /// <summary>
        /// Pool threads are reused, so the name is set only when empty; a failure to set it is
        /// logged and processing continues.
        /// </summary>
        private void TrackMetricData(object state)
        {
            try
            {
                if (String.IsNullOrEmpty(Thread.CurrentThread.Name))
                    Thread.CurrentThread.Name = "ParallelTrackMetricThread";
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0} ", e.ToString());
            }
            ProcessWork(state as ITransaction);
        }
        public void Clear()
        {

        }
        #endregion
    }
}
