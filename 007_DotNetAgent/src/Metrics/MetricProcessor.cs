/*
 * Folds finished transactions into aggregate metrics, either queued for a background worker or
 * processed at once on the caller's thread. One shared instance owns a ProcessingQueue, and the
 * queue's work handler passes each dequeued transaction to the same ProcessMetric routine that the
 * synchronous entry point calls. ProcessMetric first records the transaction into a global
 * composite metric, picked by whether the transaction is web or background. It then records into
 * the per-transaction metric only if that metric already existed, merges the three database maps,
 * and finally clears the transaction's metric data. Exceptions at each entry point are caught and
 * logged, never rethrown to the caller.
 */
using System;
using Dalvavio.Threading;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Metrics
{
    public class MetricProcessor : IMetricProcessor
    {
        /// <summary>
        /// Created eagerly when the type initializes, so the constructor has already built and
        /// wired the queue before any caller reads Instance.
        /// </summary>
        private static volatile MetricProcessor instance = new MetricProcessor();
        /// <summary>
        /// Assigned only in Initialize; the senders check it for null before queuing.
        /// </summary>
        ProcessingQueue<ITransaction> metricProcessorQueue;

        private MetricProcessor()
        {
            Initialize();
        }

        public static MetricProcessor Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Called only from the constructor, so each handler is attached exactly once; calling it
        /// again would attach duplicate handlers and process each item more than once.
        /// </summary>
        private void Initialize()
        {
            if (metricProcessorQueue == null) metricProcessorQueue = new ProcessingQueue<ITransaction>(AgentLogger.Instance.Log, "MetricProcessorThread");
            metricProcessorQueue.DoWork += metricProcessorQueue_DoWork;
            metricProcessorQueue.WorkException += metricProcessorQueue_WorkException;
        }


        /// <summary>
        /// Returns as soon as the transaction is handed to the queue, so the caller never waits for
        /// metric work; a failure to enqueue is logged and the transaction is dropped.
        /// </summary>
        public void SendToMetricProcessorQueue(ITransaction transaction)
        {
            try
            {
                if (metricProcessorQueue != null)
                {
                    metricProcessorQueue.QueueForWork(transaction);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("MetricProcessor: Failed to queue transaction for processing. {0}", e.ToString());
            }
        }

        /// <summary>
        /// Runs the full processing on the calling thread; any exception from ProcessMetric is
        /// absorbed here as well as inside it.
        /// </summary>
        public void SendToMetricProcessor(ITransaction transaction)
        {
            try
            {
                ProcessMetric(transaction);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("MetricProcessor: Failed to process metric synchronously. {0}", e.ToString());
            }
        }

        /// <summary>
        /// Invoked by the queue for each item; empty event args or a null work item are skipped
        /// silently.
        /// </summary>
        private void metricProcessorQueue_DoWork(object sender, ProcessingQueueEventArgs<ITransaction> args)
        {
            try
            {
                if (args != null && args.Work != null)
                {
                    if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("MetricProcessor: Dequeued transaction for processing.");
                    ProcessMetric(args.Work);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("MetricProcessor: Unhandled exception in queue worker. {0}", e.ToString());
            }
        }

        private void metricProcessorQueue_WorkException(object sender, ProcessingQueueExceptionEventArgs args)
        {
            AgentLogger.Instance.Log.ErrorFormat("MetricProcessor: Queue work exception. Message={0}, StackTrace={1}", args.Exception.Message, args.Exception.StackTrace);
        }

        private void ProcessMetric(ITransaction transaction)
        {
            try
            {
                if (transaction == null) return;

                // Read once per transaction, so every update below goes to the same manager even
                // if MetricsController.ChangeMetricManager swaps managers mid-run.
                IMetricManager metricManager = MetricsController.ActiveMetricManager;

                IAgentConfig globalConfig = Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>();
                // The per-transaction config, looked up by raw name, decides whether CPU
                // performance data is merged into both the global and the individual metric.
                bool sendCPUTimeToCompositeMetric = (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>(transaction.TransactionMetaData.TransactionName.RawTransactionName) as ISequenceTrackConfig).CPUTimeCaptureEnabled;
                IMetricData metricData = null;
                bool isNewMetric = false;

                // Web transactions feed GLOBAL_COMPOSITE and all others feed GLOBAL_BG_COMPOSITE;
                // the isNewMetric result is ignored for the global metric.
                if (!transaction.TransactionMetaData.IsWeb) metricData = metricManager.GetMetric("GLOBAL_BG_COMPOSITE", globalConfig, out isNewMetric).MetricData;
                else metricData = metricManager.GetMetric("GLOBAL_COMPOSITE", globalConfig, out isNewMetric).MetricData;

                // A failed transaction counts only as an error, and its duration is not added to
                // the timing data; the store merges below still run in both cases.
                if (transaction.TransactionMetricData.HasError)
                {
                    (metricData as IErrorMetricData).RecordError();
                    if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("MetricProcessor: Error recorded for global metric. MetricData={0}", metricData.ToString());
                }
                else
                {
                    metricData.RecordData(transaction.TransactionMetricData.TotalDurationInMilliSeconds);
                }

                // Merges happen regardless of error state; the Response store is merged only into
                // the global metric, not into the individual one.
                if (sendCPUTimeToCompositeMetric) (metricData as ICompositeMetricData).PerformanceStore.UpdateStore((transaction.TransactionMetricData.MetricData as ICompositeMetricData).PerformanceStore);

                (metricData as ICompositeMetricData).ComponentStore.UpdateStore((transaction.TransactionMetricData.MetricData as ICompositeMetricData).ComponentStore);
                (metricData as ICompositeMetricData).ExceptionStore.UpdateStore((transaction.TransactionMetricData.MetricData as ICompositeMetricData).ExceptionStore);
                (metricData as ICompositeMetricData).ResponseStore.UpdateStore((transaction.TransactionMetricData.MetricData as ICompositeMetricData).ResponseStore);

                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("MetricProcessor: Global metric stores updated (Performance={0}, Component, Exception, Response).", sendCPUTimeToCompositeMetric);

                // Reset so the flag reflects only the individual-metric lookup below.
                isNewMetric = false;

                IMetric IndividualMetric = metricManager.GetMetric(transaction.TransactionMetaData.TransactionName.PrefixedTransactionName, transaction.TransactionMetricData.MetricData.DisplayName, transaction.TransactionMetricData.MetricData, globalConfig, out isNewMetric);

                // Timing and stores are recorded only into a metric that already existed; for a
                // newly created one this block is skipped, and the MetricData passed to GetMetric
                // is the only input it gets here.
                if (!isNewMetric)
                {
                    if (IndividualMetric != null)
                    {
                        IMetricData indMetricData;
                        indMetricData = IndividualMetric.MetricData;

                        if (transaction.TransactionMetricData.HasError)
                        {
                            (indMetricData as IErrorMetricData).RecordError();
                        }
                        else indMetricData.RecordData(transaction.TransactionMetricData.TotalDurationInMilliSeconds);

                        if (sendCPUTimeToCompositeMetric) (indMetricData as ICompositeMetricData).PerformanceStore.UpdateStore((transaction.TransactionMetricData.MetricData as ICompositeMetricData).PerformanceStore);

                        (indMetricData as ICompositeMetricData).ComponentStore.UpdateStore((transaction.TransactionMetricData.MetricData as ICompositeMetricData).ComponentStore);
                        (indMetricData as ICompositeMetricData).ExceptionStore.UpdateStore((transaction.TransactionMetricData.MetricData as ICompositeMetricData).ExceptionStore);
                    }
                }

                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("MetricProcessor: DB metric processing starts. DBAllMap={0}, DBOpMap={1}, DBIndMap={2}", transaction.TransactionMetricData.MetricDataDBAllMapGlobal.Keys.Count, transaction.TransactionMetricData.MetricDataDBOperationGlobalMap.Keys.Count, transaction.TransactionMetricData.MetricDataDBMapIndividual.Keys.Count);

                // Global DB metrics use an empty prefix, so the same key from every transaction
                // updates one shared metric.
                foreach (string mapKey in transaction.TransactionMetricData.MetricDataDBAllMapGlobal.Keys)
                {
                    IMetricData tempMetricData = transaction.TransactionMetricData.MetricDataDBAllMapGlobal[mapKey];
                    IMetricNameHolder metricNameHolder = new MetricNameHolder("", mapKey);
                    metricManager.UpdateMetric(metricNameHolder, tempMetricData, globalConfig);
                }

                foreach (string mapKey in transaction.TransactionMetricData.MetricDataDBOperationGlobalMap.Keys)
                {
                    IMetricData tempMetricData = transaction.TransactionMetricData.MetricDataDBOperationGlobalMap[mapKey];
                    IMetricNameHolder metricNameHolder = new MetricNameHolder("", mapKey);
                    metricManager.UpdateMetric(metricNameHolder, tempMetricData, globalConfig);
                }

                foreach (string mapKey in transaction.TransactionMetricData.MetricDataDBMapIndividual.Keys)
                {
                    IMetricData tempMetricData = transaction.TransactionMetricData.MetricDataDBMapIndividual[mapKey];
                    // Prefixing with the transaction name keeps the same DB key separate per
                    // transaction, for example one metric per key for each transaction name.
                    IMetricNameHolder metricNameHolder = new MetricNameHolder(transaction.TransactionMetaData.TransactionName.PrefixedTransactionName, mapKey);
                    metricManager.UpdateMetric(metricNameHolder, tempMetricData, globalConfig);
                }

                // Runs only after every merge succeeds; if any step above throws, the
                // transaction's metric data is left uncleared.
                transaction.TransactionMetricData.ClearData();

                // IsNew here reports the individual-metric lookup, not the global one.
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("MetricProcessor: Completed processing for Transaction={0}, IsNew={1}", transaction.TransactionMetaData.TransactionName.PrefixedTransactionName, isNewMetric);
            }
            catch (Exception ex)
            {
                // Diagnostics are gathered only when error logging is on, so no extra work is done
                // otherwise.
                if (AgentLogger.Instance.Log.IsErrorEnabled)
                {
                    // UNKNOWN and -1 mean the value was never read; NULL means the transaction was
                    // present but that field was null.
                    string txnName = "UNKNOWN";
                    string txnId = "UNKNOWN";
                    long duration = -1;
                    bool hasError = false;
                    bool isWeb = false;
                    int trackerCount = -1;

                    int dbAllMapCount = -1;
                    int dbOpMapCount = -1;
                    int dbIndMapCount = -1;

                    // Nested so that a failure while reading diagnostics still lets the main error
                    // line below be written.
                    try
                    {
                        if (transaction != null)
                        {
                            if (transaction.TransactionMetaData?.TransactionName != null)
                                txnName = transaction.TransactionMetaData.TransactionName.PrefixedTransactionName ?? "NULL";
                            txnId = transaction.TransactionMetaData?.TransactionId ?? "NULL";
                            duration = transaction.TransactionMetricData?.TotalDurationInMilliSeconds ?? -1;
                            hasError = transaction.TransactionMetricData?.HasError ?? false;
                            isWeb = transaction.TransactionMetaData?.IsWeb ?? false;
                            // Only the concrete Transactions.Transaction exposes Trackers; any
                            // other implementation reports -1.
                            trackerCount = (transaction as Transactions.Transaction)?.Trackers?.Count ?? -1;

                            dbAllMapCount = transaction.TransactionMetricData?.MetricDataDBAllMapGlobal?.Keys.Count ?? -1;
                            dbOpMapCount = transaction.TransactionMetricData?.MetricDataDBOperationGlobalMap?.Keys.Count ?? -1;
                            dbIndMapCount = transaction.TransactionMetricData?.MetricDataDBMapIndividual?.Keys.Count ?? -1;
                        }
                    }
                    catch (Exception diagEx)
                    {
                        AgentLogger.Instance.Log.WarnFormat("MetricProcessor: Failed to collect diagnostic data. {0}", diagEx.Message);
                    }

                    // Concise, single-line error log for TRANSACTION_DATA_EXCEPTION
                    AgentLogger.Instance.Log.ErrorFormat(
                        "MetricProcessor: TRANSACTION_DATA_EXCEPTION | TxnName={0} | TxnId={1} | IsWeb={2} | Duration={3}ms | HasError={4} | TrackerCount={5} | DBAllMap={6} | DBOpMap={7} | DBIndMap={8} | Exception={9} | StackTrace={10}",
                        txnName,
                        txnId,
                        isWeb,
                        duration,
                        hasError,
                        trackerCount,
                        dbAllMapCount,
                        dbOpMapCount,
                        dbIndMapCount,
                        ex.Message,
                        ex.StackTrace);
                }
            }
        }
    }
}
