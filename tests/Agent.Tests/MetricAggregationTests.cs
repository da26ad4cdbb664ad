/*
 * Exercises the metric data types directly. Apdex and response-time metrics record single calls
 * and merge whole intervals. Component calls are copied from a transaction into an interval map.
 * The agent service's JSON report is merged into the shared metric manager. Each expected value
 * below is traced from the recorded numbers.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.Config;
using DotNetAgent.Metrics;
using DotNetAgent.Metrics.MetricData;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// How response times fold into a metric within an interval and across intervals.
    /// </summary>
    public class MetricAggregationTests
    {
        [Fact]
        public void ApdexSortsResponseTimesAndKeepsMinMaxCountAndTotal()
        {
            // With T = 100, the calls 50 and 100 are satisfied, 300 is tolerating and 401 is
            // frustrated. That gives a total of 851 over 4 calls and an apdex of (2 + 1/2) / 4 =
            // 0.625. The error is counted apart and does not raise the count.
            ApdexMetricData metric = new ApdexMetricData(100);
            metric.RecordData(50);   // satisfied: up to T
            metric.RecordData(300);  // tolerating: up to 4T
            metric.RecordData(401);  // frustrated: above 4T
            metric.RecordData(100);
            metric.RecordError();

            List<object> json = new List<object>();
            metric.AddJSONObject(json);

            // [total, min, max, count, apdex, S, T, F, errors]
            Assert.Equal(new List<object> { 851L, 50L, 401L, 4L, 0.625f, 2, 1, 1, 1L }, (List<object>)json[0]);
        }

        [Fact]
        public void MergingIntervalsKeepsTheExtremesAndAddsCounts()
        {
            ApdexMetricData first = new ApdexMetricData(100);
            first.RecordData(80);
            first.RecordData(900);
            ApdexMetricData second = new ApdexMetricData(100);
            second.RecordData(20);
            second.RecordData(200);

            // Merging adds totals and buckets: 80+900+20+200 = 1200 over 4 calls. 80 and 20 are
            // satisfied, 200 is tolerating and 900 is frustrated. Min and max are taken from
            // either side.
            first.UpdateMetricData(second);

            Assert.Equal(20, first.MinResponseTime);
            Assert.Equal(900, first.MaxResponseTime);
            Assert.Equal(4, first.Count);
            Assert.Equal(1200, first.ResponseTime);
            Assert.Equal(new[] { 2, 1, 1 }, new[] { first.Satisfied, first.Toleration, first.Frustrated });

            // An empty metric takes the other's minimum rather than keeping its own zero.
            ResponseTimeMetricData empty = new ResponseTimeMetricData();
            empty.UpdateMetricData(second);
            Assert.Equal(20, empty.MinResponseTime);

            // An empty interval merged in keeps the minimum rather than bringing its zero.
            first.UpdateMetricData(new ApdexMetricData(100));
            Assert.Equal(20, first.MinResponseTime);

            // A transaction's component calls, merged into the interval: three calls and one failure on one host.
            ComponentStore transaction = new ComponentStore();
            // One component entry with rt 30, ct 3 and one error; the interval map is keyed by
            // component name, and each entry holds per-host entries.
            transaction.UpdateComponents(new ArrayList { new Hashtable { { "name", "MSSQL" }, { "rt", 30 }, { "ct", 3 }, { "isExt", true }, { "host", "localhost" }, { "error", 1 } } });
            ConcurrentDictionary<string, IComponentMetricData> interval = new ConcurrentDictionary<string, IComponentMetricData>();
            transaction.CopyToMetricData(interval);
            IExternalCompMetaData host = interval["MSSQL"].ExternalServerDataMap["localhost"];
            Assert.Equal(new[] { 3L, 30L, 1L }, new[] { interval["MSSQL"].ComponentCount, interval["MSSQL"].ResponseTime, interval["MSSQL"].ErrCount });
            Assert.Equal(new[] { 4L, 30L, 1L }, new[] { host.Count, host.ResponseTime, host.ErrCount });
        }

        [Fact]
        public void AgentServiceMergesTheSameBackgroundAndDbMetricsOfTwoReports()
        {
            IAgentConfig config = new ConfigurationManager(Path.GetTempPath()).GetCurrentConfig<IAgentConfig>();
            // Each report gives Merge.Job a total of 100 over 2 calls with 1 error, so converting
            // it twice must give 200, 4 and 2; the db metric's single call becomes 2.
            string report = "[0,0,[[{\"ns\":\"Merge.Job\",\"name\":\"bckgrnd\"},[100,40,60,2,1]],[{\"ns\":\"Merge.Db\",\"name\":\"db\"},[30,30,30,1]]]]";
            new MetricJSONConverter().ConvertToMetric(report, config);
            new MetricJSONConverter().ConvertToMetric(report, config);

            // Both conversions feed the static active manager, which is why the second one merges
            // into the first; the Merge.* names keep other metrics out of the lookups.
            IMetricManager manager = MetricsController.ActiveMetricManager;
            IApdexMetricData job = ((ICompositeMetricData)manager.FindMetric("Merge.Job").MetricData).ApdexMetricData;
            Assert.Equal(new[] { 4L, 200L, 2L }, new[] { job.Count, job.ResponseTime, job.ErrorCount });
            IMetric db = new List<IMetric>(manager.MetricsForDb).Find(m => m.MetricName.NameSpace == "Merge.Db");
            Assert.Equal(2, ((IResponseTimeMetricData)db.MetricData).Count);
        }
    }
}
