/*
 * Feeds finished transactions to a single worker queue instead of tracking them on the caller's
 * thread. FinishSequence runs on the finishing thread and only filters and enqueues. The actual
 * tracking happens in ProcessWork on the queue's thread.
 */
using Dalvavio.Threading;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Util;
using DotNetAgent.Util.PerfMon;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Services
{
    /// <summary>
    /// Sequential twin of ParallelTrackMetricDataService (the default, process.data.parallel.enabled
    /// false): finished transactions are queued to one thread of its own, "TrackMetricThread", and
    /// tracked there one after another, in the order they finished.
    /// </summary>
    public class TrackMetricDataService : ParallelTrackMetricDataService
    {
        private readonly ProcessingQueue<ITransaction> queue;

        public TrackMetricDataService(IAgent dotNetAgent) : base(dotNetAgent)
        {
            queue = new ProcessingQueue<ITransaction>(AgentLogger.Instance.Log, "TrackMetricThread");
            // An exception thrown by ProcessWork is logged by the WorkException handler, and the
            // worker goes on with the next transaction.
            queue.DoWork += (sender, args) => ProcessWork(args.Work);
            queue.WorkException += (sender, args) =>
                AgentLogger.Instance.Log.ErrorFormat("Exception in TrackMetricDataService queue. {0}", args.Exception);
        }

        public override void FinishSequence(ITransaction processor)
        {
            if (processor == null)
            {
                AgentLogger.Instance.Log.CriticalError("Transaction in trackMetric service is null.");
                return;
            }
            IAgent dotNetAgent = Agent.Instance;
            // In exporter mode, the connect info for a transaction not yet connected to the
            // exporter is sent on the caller's thread, before queueing.
            if (dotNetAgent.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == CommunicationMode.ExporterService && !processor.IsConnectedToExporter)
                ExporterUtility.SendConnectInfoToExporter(dotNetAgent, processor);

            if (!processor.TransactionMetaData.IsDropped)
                queue.QueueForWork(processor);
            // The counter goes up for every non-null transaction, including dropped ones that were
            // never queued.
            PerfMonUtil.IncrementCounter("3.1-Sequence Enqueued");
        }

        public override void Stop(object param)
        {
            // The queue is stopped first, dropping anything still waiting, before the base service
            // stops.
            queue.Stop();
            base.Stop(param);
        }
    }
}
