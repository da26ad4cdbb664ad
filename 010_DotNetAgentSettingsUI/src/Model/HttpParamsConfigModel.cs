/*
 * Provides editable section models for the HTTP-parameter and performance settings. Each class
 * derives from SubConfigModel. Each calls Initialize from its own constructor, after the base
 * constructor has stored the shared DotNetAgentConfig. Initialize copies values into plain
 * settable properties that the UI can change. If the config is null, nothing is copied and every
 * property keeps its default.
 */
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Config;

namespace DotNetAgent.SettingsUI.Model
{
    public class HttpParamsConfigModel : SubConfigModel, IHttpConfig
    {
        public HttpParamsConfigModel(DotNetAgentConfig config) : base(config)
        {
            this.Initialize();
        }

        protected override void Initialize()
        {
            // If the constructor received a null config, the properties stay false or null.
            if (this.configModel != null)
            {
                // Only these two values are copied. The header, wait-time, status-code and
                // extension properties start at their defaults and are changed only by callers.
                this.IgnoreKeys = configModel.IgnoreKeys;
                this.RecordHttpParams = configModel.RecordHttpParams;
            }
        }

        #region Properties
        public bool RecordHttpParams { get; set; }
        public string IgnoreKeys { get; set; }
        public bool RecordHttpHeaders { get; set; }
        public string IgnoreHttpHeaderKeys { get; set; }
        public bool RecordRequestWaitTime { get; set; }
        public string IgnoreHttpStatusCodes { get; set; }
        public bool SkipTransactionWithExtensionEnabled { get; set; }

        #endregion
    }

    public class PerformanceConfigModel : SubConfigModel, IAgentPreformanceConfig
    {
        public PerformanceConfigModel(DotNetAgentConfig config) : base(config)
        {
            this.Initialize();
        }

        protected override void Initialize()
        {
            // Same null guard as the HTTP model: if the config is null, the integer settings stay
            // 0 and the flags stay false.
            if (this.configModel != null)
            {
                // Each assignment copies one setting on its own, so their order makes no
                // difference.
                this.DisableFinishSequence = configModel.DisableFinishSequence;
                this.EnableMetricTraceCollectionOptimisation = configModel.EnableMetricTraceCollectionOptimisation;
                this.MetricCollectionRestInterval = configModel.MetricCollectionRestInterval;
                this.MetricCollectionThreshold = configModel.MetricCollectionThreshold;
                this.MetricStoreBucketSize = configModel.MetricStoreBucketSize;
                this.TraceCollectionRestInterval = configModel.TraceCollectionRestInterval;
                this.TraceCollectionThreshold = configModel.TraceCollectionThreshold;
                this.TransactionStoreBucketSize = configModel.TransactionStoreBucketSize;
                this.TraceCollectionThresholdMin = configModel.TraceCollectionThresholdMin;
                this.BgMetricStoreBucketSize = configModel.BgMetricStoreBucketSize;
                this.DbMetricStoreBucketSize = configModel.DbMetricStoreBucketSize;
            }
        }

        #region Properties
        public int MetricCollectionThreshold { get; set; }
        public int MetricCollectionRestInterval { get; set; }
        public int TraceCollectionThreshold { get; set; }
        public int TraceCollectionRestInterval { get; set; }
        public bool EnableMetricTraceCollectionOptimisation { get; set; }
        public int MetricStoreBucketSize { get; set; }
        public int TransactionStoreBucketSize { get; set; }
        public bool DisableFinishSequence { get; set; }
        public int TraceCollectionThresholdMin { get; set; }
        public int BgMetricStoreBucketSize { get; set; }
        public int DbMetricStoreBucketSize { get; set; }
        #endregion

    }
}
