/*
 * Keeps one set of process-level metrics, each created on first access of its property and reused
 * afterwards. The foreground and background composite metrics are built from the MetricData of
 * I_APDEX and I_BG_APDEX, so touching a composite property also creates its apdex counterpart.
 * SetApdexThreshold changes the threshold on the I_APDEX data. Clear resets the data of every
 * metric and creates any that were not built yet.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Metrics.MetricData;

namespace DotNetAgent.Metrics
{
    public class GlobalMetrics
    {
        private IMetric i_apdexMetric = null;
        private IMetric i_bg_apdexMetric = null;
        private IMetric i_response_time = null;
        private IMetric i_compositeMetric = null;
        private IMetric i_bg_compositeMetric = null;
        private IMetric i_sum_compositeMetric = null;
        private IMetric i_avg_compositeMetric = null;

        /// <summary>
        /// Takes effect only when the I_APDEX data is an ApdexMetricData; the first call creates
        /// the metric before assigning the threshold.
        /// </summary>
        public void SetApdexThreshold(float apdexT)
        {
            ApdexMetricData metric = this.I_APDEX.MetricData as ApdexMetricData;
            if (metric != null)
                metric.ApdexT = apdexT;
        }

        public IMetric I_APDEX
        {
            get
            {
                // Lazy creation: later reads return the same Metric, so threshold changes and
                // resets act on one object.
                if (i_apdexMetric == null)
                {
                    i_apdexMetric = new Metric(new MetricNameHolder("", MetricConstants.APDEX), new ApdexMetricData(500));
                }
                return i_apdexMetric;
            }
        }

        /// <summary>
        /// Private, so background apdex data is reached from outside only through I_BG_COMPOSITE
        /// and reset through Clear.
        /// </summary>
        private IMetric I_BG_APDEX
        {
            get
            {
                if (i_bg_apdexMetric == null)
                    i_bg_apdexMetric = new Metric(new MetricNameHolder("", MetricConstants.BACKGROUND), new BackgroundMetricData());
                return i_bg_apdexMetric;
            }
        }

        public IMetric I_RESPONSE_TIME
        {
            get
            {
                if (i_response_time == null)
                    i_response_time = new Metric(new MetricNameHolder("", MetricConstants.RESPONSETIME), new ResponseTimeMetricData());
                return i_response_time;
            }
        }

        public IMetric I_COMPOSITE
        {
            get
            {
                if (i_compositeMetric == null)
                {
                    // Going through the property makes sure the apdex metric exists, and the
                    // composite is given that existing data rather than a new instance; a
                    // non-apdex MetricData would arrive as null after the cast.
                    IMetric apdexMetric = this.I_APDEX;
                    IApdexMetricData apdexMetricData = apdexMetric.MetricData as IApdexMetricData;
                    // Uses the same empty namespace and apdex name as I_APDEX, so both metrics
                    // report under one name.
                    i_compositeMetric = new Metric(new MetricNameHolder("", MetricConstants.APDEX), new CompositeMetricData(apdexMetricData));
                }
                return i_compositeMetric;
            }
        }

        public IMetric I_BG_COMPOSITE
        {
            get
            {
                if (i_bg_compositeMetric == null)
                {
                    IMetric apdexMetric = this.I_BG_APDEX;
                    IApdexMetricData apdexMetricData = apdexMetric.MetricData as IApdexMetricData;
                    i_bg_compositeMetric = new Metric(new MetricNameHolder("", MetricConstants.BACKGROUND), new CompositeMetricData(apdexMetricData));
                }
                return i_bg_compositeMetric;
            }
        }

        public IMetric I_SUM_COMPOSITE
        {
            get
            {
                if (i_sum_compositeMetric == null)
                {
                    // The sum and average metrics both use the appparam namespace but each owns a
                    // separate AppParameterCompositeMetricData with its own store.
                    i_sum_compositeMetric = new Metric(new MetricNameHolder(MetricConstants.APPPARAM_NAMESPACE, MetricConstants.SUM), new AppParameterCompositeMetricData());
                }
                return i_sum_compositeMetric;
            }
        }

        public IMetric I_AVG_COMPOSITE
        {
            get
            {
                if (i_avg_compositeMetric == null)
                {
                    i_avg_compositeMetric = new Metric(new MetricNameHolder(MetricConstants.APPPARAM_NAMESPACE, MetricConstants.AVERAGE), new AppParameterCompositeMetricData());
                }
                return i_avg_compositeMetric;
            }
        }
        /// <summary>
        /// Each property access creates its metric if needed, so after Clear all seven metrics
        /// exist with reset data.
        /// </summary>
        public void Clear()
        {
            this.I_APDEX.MetricData.ResetData();
            this.I_RESPONSE_TIME.MetricData.ResetData();
            this.I_BG_APDEX.MetricData.ResetData();
            this.I_COMPOSITE.MetricData.ResetData();
            this.I_BG_COMPOSITE.MetricData.ResetData();
            this.I_SUM_COMPOSITE.MetricData.ResetData();
            this.I_AVG_COMPOSITE.MetricData.ResetData();
        }
    }
}
