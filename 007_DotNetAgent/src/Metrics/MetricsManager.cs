/*
 * Keeps the agent's metrics for one reporting cycle in six dictionaries, chosen by the metric
 * name's Name. Names "apdex", "bckgrnd", "db", "sum" and "average" are keyed by NameSpace, and
 * every other name is keyed by the whole name's string form. GetMetric finds or creates an entry,
 * while UpdateMetric finds an entry and merges incoming data into it or creates it. Creation stops
 * once a store reaches its configured bucket size. GetMetricsToSend, also reached through
 * Communicate, hands every stored metric out as a protocol writer, and Clear empties the stores
 * and the global metrics for the next cycle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.Metrics.MetricData;
using DotNetAgent.Util.PerfMon;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Metrics
{
    public class MetricsManager : IMetricManager
    {
        /// <summary>
        /// The constructor numbers are only initial capacities. The real limits come from config in
        /// the Create methods.
        /// </summary>
        private volatile Dictionary<string, IMetric> metricDictionary = new Dictionary<string, IMetric>(250);
        private volatile Dictionary<string, IMetric> metricDictionaryForApdex = new Dictionary<string, IMetric>(250);
        private volatile Dictionary<string, IMetric> metricDictionaryForBg = new Dictionary<string, IMetric>(100);
        private volatile Dictionary<string, IMetric> metricDictionaryForDb = new Dictionary<string, IMetric>(500);
        /// <summary>
        /// The two app-parameter stores have no configured limit; CreateAppParamSumMetric and
        /// CreateAppParamAverageMetric cap them with a fixed number.
        /// </summary>
        private volatile Dictionary<string, IMetric> metricDictionaryForAppParamSum = new Dictionary<string, IMetric>(1);
        private volatile Dictionary<string, IMetric> metricDictionaryForAppParamAverage = new Dictionary<string, IMetric>(1);
        private GlobalMetrics globalMetrics = new GlobalMetrics();
        /// <summary>
        /// There is one flag per capped store. It makes the capacity warning, and for the default
        /// and database stores the overflow entry, happen only once while the flag stays set.
        /// </summary>
        private volatile bool isMetricStoreLimitReached;
        private volatile bool isApdexMetricStoreLimitReached;
        private volatile bool isBgMetricStoreLimitReached;
        private volatile bool isDbMetricStoreLimitReached;

        #region Properties

        /// <summary>
        /// Each list property builds a new list from the dictionary's current values. Callers can
        /// iterate it without touching the store, but the metric objects in it are the stored ones.
        /// </summary>
        public IList<IMetric> Metrics
        {
            get
            {
                return new List<IMetric>(metricDictionary.Values);

            }
        }

        public IList<IMetric> MetricsForApdex
        {
            get
            {
                return new List<IMetric>(metricDictionaryForApdex.Values);
            }
        }

        public int MetricsCount
        {
            get
            {
                return metricDictionary.Count;
            }
        }

        public int MetricsForApdexCount
        {
            get
            {
                return metricDictionaryForApdex.Count;
            }
        }

        public IList<IMetric> MetricsForDb
        {
            get
            {
                return new List<IMetric>(metricDictionaryForDb.Values);
            }
        }

        public IList<IMetric> MetricsForBg
        {
            get
            {
                return new List<IMetric>(metricDictionaryForBg.Values);
            }
        }

        public int MetricsForBgCount
        {
            get
            {
                return metricDictionaryForBg.Count;
            }
        }

        public int MetricsForDbCount
        {
            get
            {
                return metricDictionaryForDb.Count;
            }
        }

        /// <summary>
        /// Set once in the constructor to the shared factory instance. It supplies the
        /// response-time data for the overflow metric.
        /// </summary>
        public IMetricDataFactory MetricDataFactory { get; private set; }
        #endregion
        #region Public Methods 

        /// <summary>
        /// Returns the data of the global response-time metric.
        /// </summary>
        public IMetricData DbAllMetricData
        {
            get
            {
                return globalMetrics.I_RESPONSE_TIME.MetricData;
            }
        }

        public MetricsManager()
        {
            MetricDataFactory = global::DotNetAgent.Metrics.MetricData.MetricDataFactory.Instance;
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Maps each of five fixed global names to its GlobalMetrics entry and resolves it through
        /// the general lookup. Any other name returns null with isNewEntry false.
        /// </summary>
        public IMetric GetMetric(string globalMetricName, IAgentConfig config, out bool isNewEntry)
        {
            IMetric metric = null;
            isNewEntry = false;
            switch (globalMetricName)
            {
                case "GLOBAL_COMPOSITE":
                    metric = GetMetric(globalMetrics.I_COMPOSITE, config, out isNewEntry);
                    break;
                case "GLOBAL_BG_COMPOSITE":
                    metric = GetMetric(globalMetrics.I_BG_COMPOSITE, config, out isNewEntry);
                    break;
                case "GLOBAL_RESPONSE_TIME":
                    metric = GetMetric(globalMetrics.I_RESPONSE_TIME, config, out isNewEntry);
                    break;
                case "GLOBAL_SUM_COMPOSITE":
                    metric = GetMetric(globalMetrics.I_SUM_COMPOSITE, config, out isNewEntry);
                    break;
                case "GLOBAL_AVG_COMPOSITE":
                    metric = GetMetric(globalMetrics.I_AVG_COMPOSITE, config, out isNewEntry);
                    break;
            }
            return metric;
        }

        /// <summary>
        /// Changes the threshold in place on the global apdex metric's data, so later samples are
        /// classified against the new value. If that data is not an ApdexMetricData, nothing
        /// changes.
        /// </summary>
        public void SetApdexThreshold(float apdexT)
        {
            MetricData.ApdexMetricData apdexMetricData = globalMetrics.I_APDEX.MetricData as ApdexMetricData;
            if (apdexMetricData != null)
                apdexMetricData.ApdexT = apdexT;
        }

        /// <summary>
        /// Looks up by the given metric's name. If that name is absent, the metric's own data
        /// object goes into the new entry.
        /// </summary>
        public IMetric GetMetric(IMetric metric, IAgentConfig config, out bool isNewEntry)
        {
            return GetMetric(metric.MetricName, metric.MetricData, config, out isNewEntry);
        }

        /// <summary>
        /// Finds or creates an entry but never merges: an existing entry comes back untouched and
        /// metricData is ignored. Otherwise a new entry is made with update=false, which is refused
        /// at the limit, so the result can be null even when isNewEntry is true. Any exception is
        /// logged, and the metric found so far is returned.
        /// </summary>
        public IMetric GetMetric(IMetricNameHolder metricName, IMetricData metricData, IAgentConfig config, out bool isNewEntry)
        {
            IMetric metric = null;
            isNewEntry = false;
            try
            {
                bool contains = false;
                switch (metricName.Name)
                {
                    case "apdex":
                        contains = metricDictionaryForApdex.TryGetValue(metricName.NameSpace, out metric);
                        if (metric == null)
                        {
                            isNewEntry = true;
                            metric = CreateApdexMetric(metricName, metricData, false, config);
                        }
                        break;
                    case "bckgrnd":
                        contains = metricDictionaryForBg.TryGetValue(metricName.NameSpace, out metric);
                        if (metric == null)
                        {
                            isNewEntry = true;
                            metric = CreateBackgroundMetric(metricName, metricData, false, config);
                        }
                        break;
                    case "db":
                        contains = metricDictionaryForDb.TryGetValue(metricName.NameSpace, out metric);
                        if (metric == null)
                        {
                            isNewEntry = true;
                            metric = CreateDatabaseMetric(metricName, metricData, false, config);
                        }
                        break;
                    case "sum":
                        contains = metricDictionaryForAppParamSum.TryGetValue(metricName.NameSpace, out metric);
                        if (metric == null)
                        {
                            isNewEntry = true;
                            metric = CreateAppParamSumMetric(metricName, metricData, false, config);
                        }
                        break;
                    case "average":
                        contains = metricDictionaryForAppParamAverage.TryGetValue(metricName.NameSpace, out metric);
                        if (metric == null)
                        {
                            isNewEntry = true;
                            metric = CreateAppParamAverageMetric(metricName, metricData, false, config);
                        }
                        break;
                    default:
                        // The default store's key is the whole name's string form, not just the
                        // NameSpace used by the other branches.
                        contains = metricDictionary.TryGetValue(metricName.ToString(), out metric);
                        if (metric == null)
                        {
                            isNewEntry = true;
                            metric = CreateMetric(metricName, metricData, false, config);
                        }
                        break;
                }
            }
            catch (Exception exp)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in GetMetric. {0}", exp.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", exp.StackTrace.ToString());
            }
            return metric;
        }

        /// <summary>
        /// Wraps the two strings in a MetricNameHolder and takes the general lookup path.
        /// </summary>
        public IMetric GetMetric(string nameSpace, string name, IMetricData metricData, IAgentConfig config, out bool isNewEntry)
        {
            return GetMetric(new MetricNameHolder(nameSpace, name), metricData, config, out isNewEntry);
        }

        /// <summary>
        /// If an entry exists, metricData is merged into the stored data. Otherwise the data is
        /// stored as a new entry with update=true, which lets a store go one entry past its limit
        /// (see CreateApdexMetric). Returns null if creation is refused, or if an exception is
        /// caught and logged before any entry is found.
        /// </summary>
        public IMetric UpdateMetric(IMetricNameHolder metricName, IMetricData metricData, IAgentConfig config)
        {
            IMetric metric = null;

            try
            {
                bool contains = false;
                switch (metricName.Name)
                {
                    case "apdex":
                        contains = metricDictionaryForApdex.TryGetValue(metricName.NameSpace, out metric);
                        if (metric == null)
                        {
                            metric = CreateApdexMetric(metricName, metricData, true, config);
                        }
                        else
                        {
                            // Apdex entries merge only through the composite path. If either side
                            // is not ICompositeMetricData, nothing is merged.
                            UpdateCompositeMetric(metricData, metric.MetricData);
                        }
                        break;
                    case "bckgrnd":
                        // The background and db branches look up by NameSpace, the same key the
                        // create methods store by.
                        contains = metricDictionaryForBg.TryGetValue(metricName.NameSpace, out metric);
                        if (metric == null)
                        {
                            metric = CreateBackgroundMetric(metricName, metricData, true, config);
                        }
                        else
                        {
                            // Background entries may hold apdex data or composite data. Apdex data
                            // is merged through IApdexMetricData so that bucket and error counts
                            // are included.
                            if (metric.MetricData is IApdexMetricData)
                            {
                                (metric.MetricData as IApdexMetricData).UpdateMetricData((metricData as IApdexMetricData));
                            }
                            else
                            {
                                UpdateCompositeMetric(metricData, metric.MetricData);
                            }
                        }
                        break;
                    case "db":
                        // Database and default entries merge as response-time data through the
                        // IResponseTimeMetricData casts. If the stored data does not implement
                        // that interface, the call throws and is logged by the catch below, and
                        // the existing entry is left as it was.
                        contains = metricDictionaryForDb.TryGetValue(metricName.NameSpace, out metric);
                        if (metric == null)
                        {
                            metric = CreateDatabaseMetric(metricName, metricData, true, config);
                        }
                        else
                        {
                            (metric.MetricData as IResponseTimeMetricData).UpdateMetricData(metricData as IResponseTimeMetricData);
                        }
                        break;
                    default:
                        contains = metricDictionary.TryGetValue(metricName.ToString(), out metric);
                        if (metric == null)
                        {
                            metric = CreateMetric(metricName, metricData, true, config);
                        }
                        else
                        {
                            (metric.MetricData as IResponseTimeMetricData).UpdateMetricData(metricData as IResponseTimeMetricData);
                        }
                        break;
                }
            }
            catch (Exception exp)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in UpdateMetric. {0}", exp.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", exp.StackTrace.ToString());
            }
            return metric;
        }

        /// <summary>
        /// Merges only when both the destination and the source are ICompositeMetricData; in every
        /// other case it does nothing.
        /// </summary>
        private void UpdateCompositeMetric(IMetricData source, IMetricData destination)
        {
            ICompositeMetricData compositeMetricData = destination as ICompositeMetricData;
            if (compositeMetricData != null)
            {
                if (source is ICompositeMetricData)
                {
                    compositeMetricData.UpdateMetricData(source as ICompositeMetricData);
                }
            }
        }
        /// <summary>
        /// Searches the apdex store, then the background store, by their NameSpace keys. Entries in
        /// the other four stores are not found here.
        /// </summary>
        public IMetric FindMetric(string seqName)
        {
            IMetric metric;
            metricDictionaryForApdex.TryGetValue(seqName, out metric);
            if (metric == null)
                metricDictionaryForBg.TryGetValue(seqName, out metric);
            return metric;
        }

        #region Metric Creation
        /// <summary>
        /// Two checks guard creation. The Full check refuses a new entry when the count equals the
        /// limit and this is not an update. The Count check refuses every call once the store is
        /// past the limit. With a limit of 250: at 249 entries a new one is added; at 250 only an
        /// update gets through, making a 251st; at 251 every call returns null. The apdex store
        /// uses MetricStoreBucketSize, the same setting as the default store, but is counted
        /// separately. An existing NameSpace key is overwritten rather than added.
        /// </summary>
        private IMetric CreateApdexMetric(IMetricNameHolder metricName, IMetricData metricData, bool update, IAgentConfig config)
        {
            if (IsApdexMetricStoreSizeFull(update, config))
                return null;
            if (metricDictionaryForApdex.Count > GetMetricOverFlowBucketSize(config.MetricStoreBucketSize))
                return null;
            IMetric metric = new Metric(metricName, metricData);
            metricDictionaryForApdex[metricName.NameSpace] = metric;
            return metric;
        }
        /// <summary>
        /// Uses the same two checks as CreateApdexMetric. However, the first refused non-update
        /// call also inserts the overflow metric. That normally moves the count from 250 to 251,
        /// after which the Count check refuses both new entries and updates.
        /// </summary>
        private IMetric CreateMetric(IMetricNameHolder metricName, IMetricData metricData, bool update, IAgentConfig config)
        {
            if (IsMetricStoreSizeFull(update, config))
            {
                return null;
            }
            if (metricDictionary.Count > config.MetricStoreBucketSize)
                return null;
            IMetric metric = new Metric(metricName, metricData);
            metricDictionary[metricName.ToString()] = metric;
            return metric;
        }

        /// <summary>
        /// Only an exact match with the limit counts as full, and only for non-update calls. A
        /// store already above the limit is left to the caller's Count check.
        /// </summary>
        private bool IsMetricStoreSizeFull(bool update, IAgentConfig config)
        {
            bool overCountLimit = false;
            if (metricDictionary.Count == config.MetricStoreBucketSize && !update)
            {
                if (!isMetricStoreLimitReached)
                {
                    if (AgentLogger.Instance.Log.IsWarnEnabled) AgentLogger.Instance.Log.WarnFormat("Metrics not created..! Apdex metric store capacity Reached. {0}", 
                        metricDictionary.Count.ToString());
                    isMetricStoreLimitReached = true;
                    // The overflow entry is keyed by its full name string and holds fresh
                    // response-time data.
                    IMetric overflowMetric = CreateOverFlowMetric(MetricDataFactory.CreateResponseTimeMetricData("time"));
                    metricDictionary[overflowMetric.MetricName.ToString()] = overflowMetric;
                }
                overCountLimit = true;
            }
            return overCountLimit;
        }

        private IMetric CreateBackgroundMetric(IMetricNameHolder metricName, IMetricData metricData, bool update, IAgentConfig config)
        {
            if (IsBgMetricStoreSizeFull(update, config))
                return null;
            if (metricDictionaryForBg.Count > GetMetricOverFlowBucketSize(config.BgMetricStoreBucketSize))
                return null;
            IMetric metric = new Metric(metricName, metricData);
            metricDictionaryForBg[metricName.NameSpace] = metric;
            return metric;
        }
        /// <summary>
        /// The database store follows the same pattern as the default store, including the one-time
        /// overflow entry added by IsDbMetricStoreSizeFull.
        /// </summary>
        private IMetric CreateDatabaseMetric(IMetricNameHolder metricName, IMetricData metricData, bool update, IAgentConfig config)
        {
            if (IsDbMetricStoreSizeFull(update, config))
                return null;
            if (metricDictionaryForDb.Count > GetMetricOverFlowBucketSize(config.DbMetricStoreBucketSize))
                return null;
            IMetric metric = new Metric(metricName, metricData);
            metricDictionaryForDb[metricName.NameSpace] = metric;
            return metric;
        }
        /// <summary>
        /// The limit is fixed at 1 through the Count &gt; 1 check, and there is no equality check.
        /// A new key is therefore accepted at 0 and at 1 entries and refused from 2 on. The update
        /// flag and config play no part here.
        /// </summary>
        private IMetric CreateAppParamSumMetric(IMetricNameHolder metricName, IMetricData metricData, bool update, IAgentConfig config)
        {
            if (metricDictionaryForAppParamSum.Count > GetMetricOverFlowBucketSize(1))
                return null;
            IMetric metric = new Metric(metricName, metricData);
            metricDictionaryForAppParamSum[metricName.NameSpace] = metric;
            return metric;
        }
        private IMetric CreateAppParamAverageMetric(IMetricNameHolder metricName, IMetricData metricData, bool update, IAgentConfig config)
        {
            if (metricDictionaryForAppParamAverage.Count > GetMetricOverFlowBucketSize(1))
                return null;
            IMetric metric = new Metric(metricName, metricData);
            metricDictionaryForAppParamAverage[metricName.NameSpace] = metric;
            return metric;
        }

        #endregion
        /// <summary>
        /// As in IsMetricStoreSizeFull, only an exact match with the limit on a non-update call
        /// counts as full. The apdex and background versions add no overflow entry.
        /// </summary>
        private bool IsApdexMetricStoreSizeFull(bool update, IAgentConfig config)
        {
            bool overCountLimit = false;
            if (metricDictionaryForApdex.Count == GetMetricOverFlowBucketSize(config.MetricStoreBucketSize) && !update)
            {
                if (!isApdexMetricStoreLimitReached)
                {
                    if (AgentLogger.Instance.Log.IsWarnEnabled) AgentLogger.Instance.Log.WarnFormat("Metrics not created..! metric store for Apdex capacity Reached. {0}", 
                        metricDictionaryForApdex.Count.ToString());
                    isApdexMetricStoreLimitReached = true;
                }
                overCountLimit = true;
            }
            return overCountLimit;
        }
        private bool IsBgMetricStoreSizeFull(bool update, IAgentConfig config)
        {
            bool overCountLimit = false;
            if (metricDictionaryForBg.Count == GetMetricOverFlowBucketSize(config.BgMetricStoreBucketSize) && !update)
            {
                if (!isBgMetricStoreLimitReached)
                {
                    if (AgentLogger.Instance.Log.IsWarnEnabled) AgentLogger.Instance.Log.WarnFormat("Metrics not created..! metric store for Background capacity Reached. {0}",
                        metricDictionaryForBg.Count.ToString());
                    isBgMetricStoreLimitReached = true;
                }
                overCountLimit = true;
            }
            return overCountLimit;
        }
        private bool IsDbMetricStoreSizeFull(bool update, IAgentConfig config)
        {
            bool overCountLimit = false;
            if (metricDictionaryForDb.Count == GetMetricOverFlowBucketSize(config.DbMetricStoreBucketSize) && !update)
            {
                if (!isDbMetricStoreLimitReached)
                {
                    if (AgentLogger.Instance.Log.IsWarnEnabled) AgentLogger.Instance.Log.WarnFormat("Metrics not created..! metric store for Database capacity Reached. {0}", 
                        metricDictionaryForDb.Count.ToString());
                    isDbMetricStoreLimitReached = true;
                    IMetric overflowMetric = CreateOverFlowMetric(MetricDataFactory.CreateResponseTimeMetricData("time"));
                    metricDictionaryForDb[overflowMetric.MetricName.ToString()] = overflowMetric;
                }
                overCountLimit = true;
            }
            return overCountLimit;
        }

        /// <summary>
        /// Returns the configured size unchanged. Every limit check goes through here except those
        /// for the default store, which read config.MetricStoreBucketSize directly.
        /// </summary>
        private int GetMetricOverFlowBucketSize(int metricStoreBucketSize)
        {
            return Convert.ToInt32(metricStoreBucketSize);
        }

        /// <summary>
        /// The name parts are constants, so every overflow metric gets the same key, and a second
        /// insertion would replace the first.
        /// </summary>
        private IMetric CreateOverFlowMetric(IMetricData metricData)
        {
            const string OVERFLOW_URL_PATH = "db/0verf10w//";
            const string OVERFLOW_METRIC_NAME = "0verf10w";
            return new Metric(new MetricNameHolder(OVERFLOW_METRIC_NAME, OVERFLOW_URL_PATH), metricData);
        }


        #region Sender
        /// <summary>
        /// Flattens all six stores into one list in a fixed order: apdex, background, database,
        /// default, sum, average. The list holds the stored metric objects themselves, so a later
        /// Clear removes them from the stores but not from the returned list.
        /// </summary>
        public List<IProtocolWriter> GetMetricsToSend()
        {
            DateTime startTime = DateTime.Now;

            int totalMetricCount = metricDictionary.Count + metricDictionaryForApdex.Count + metricDictionaryForBg.Count +
                        metricDictionaryForDb.Count + metricDictionaryForAppParamSum.Count + metricDictionaryForAppParamAverage.Count;

            List<IProtocolWriter> resultList = new List<IProtocolWriter>();

            foreach (var KeyValue in metricDictionaryForApdex)
            {
                resultList.Add(KeyValue.Value);
            }

            foreach (var keyValue in metricDictionaryForBg)
            {
                resultList.Add(keyValue.Value);
            }
            foreach (var keyValue in metricDictionaryForDb)
            {
                resultList.Add(keyValue.Value);
            }
            foreach (var KeyValue in metricDictionary)
            {
                resultList.Add(KeyValue.Value);
            }

            foreach (var keyValue in metricDictionaryForAppParamSum)
            {
                resultList.Add(keyValue.Value);
            }
            foreach (var KeyValue in metricDictionaryForAppParamAverage)
            {
                resultList.Add(KeyValue.Value);
            }

            AgentLogger.Instance.Log.DebugFormat("GetMetricsToSend no.of metrics.. {0}", resultList.Count);
            DateTime stopTime = DateTime.Now;
            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("GetMetricsToSend time taken {0}", (stopTime - startTime).TotalMilliseconds);

            return resultList;
        }

        #endregion

        #region IAgentCommunicator

        /// <summary>
        /// The communicator entry point; it returns the same list as GetMetricsToSend.
        /// </summary>
        public List<IProtocolWriter> Communicate()
        {
            return GetMetricsToSend();
        }

        /// <summary>
        /// Empties all six stores and clears the global metrics. Of the four limit flags, only
        /// isMetricStoreLimitReached is reset here.
        /// </summary>
        public void Clear()
        {
            if ((metricDictionary.Count > 0 || metricDictionaryForApdex.Count > 0) 
                && AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Clearing metrics. metric {0}, metricApdex {1}",
                metricDictionary.Count, metricDictionaryForApdex.Count);
            metricDictionary.Clear();
            metricDictionaryForApdex.Clear();
            metricDictionaryForBg.Clear();
            metricDictionaryForDb.Clear();
            isMetricStoreLimitReached = false;
            metricDictionaryForAppParamSum.Clear();
            metricDictionaryForAppParamAverage.Clear();
            globalMetrics.Clear();
        }

        /// <summary>
        /// True only when the default or apdex store holds entries. Data in the background,
        /// database or app-parameter stores alone leaves this false.
        /// </summary>
        public bool CanCommunicate
        {
            get { return (metricDictionary.Count > 0 || metricDictionaryForApdex.Count > 0); }
        }
        /// <summary>
        /// The fixed operation name this communicator reports.
        /// </summary>
        public string Operation
        {
            get { return "data"; }
        }
        #endregion
        #endregion
    }
}
