/*
 * Runs monitored work against an agent started as if its connect had succeeded and checks what the
 * collector process receives or the stores would send: metrics and a trace after one polling
 * interval, a caught exception in its transaction's trace, a CustomTracker block as a transaction,
 * and metrics split between intervals. Metric, Count and Names walk the decoded JSON through
 * Run.Get paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetAgent;
using DotNetAgent.Api;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.Metrics;
using Mono.Data.Sqlite;
using Xunit;

namespace AgentRun.Tests
{
    /// <summary>
    /// Behind the licence check (an agent whose connect succeeded): what the hooked calls of a monitored program
    /// become and what the agent reports.
    /// </summary>
    public class ReportingTests
    {
        /// <summary>
        /// Finds the one metric whose first element's ns and name, joined by a slash, equal the
        /// name; Single throws when none or several match.
        /// </summary>
        private static object[] Metric(object metrics, string name)
        {
            return ((object[])metrics).Cast<object[]>().Single(m => Run.Get<string>(m, 0, "ns") + "/" + Run.Get<string>(m, 0, "name") == name);
        }

        private static long Count(string name)
        {
            var metric = MetricsController.ActiveMetricManager.FindMetric(name);
            // A metric not yet recorded counts as zero, otherwise its apdex count is read.
            return metric == null ? 0 : ((ICompositeMetricData)metric.MetricData).ApdexMetricData.Count;
        }

        private static IEnumerable<string> Names(object[] list, string key)
        {
            return list.Select(entry => Run.Get<string>(entry, key));
        }

        [Fact]
        public void DriverWorkIsATransactionWithItsComponentsSentAsDataAndTraceEachInterval()
        {
            // An in-memory SQLite database exists only while this connection stays open, so the
            // table is created on it first.
            using (var collector = new Collector())
            using (var database = new SqliteConnection("Data Source=:memory:"))
            {
                Agent agent = Run.StartConnectedAgent(collector);
                database.Open();
                new SqliteCommand("CREATE TABLE items (id INTEGER PRIMARY KEY, name TEXT)", database).ExecuteNonQuery();
                new ProfilerDriver.Program(database, collector.Url + "/").Work(1);
                // The metric and the trace are made on the agent's threads, so the test polls
                // until both exist.
                Run.WaitFor(() => MetricsController.ActiveMetricManager.FindMetric("transaction/http/profilerdriver.program.work") != null
                                  && agent.AgentManager.SeqeunceTrackManager.STCount > 0);

                // Runs the interval's steps directly instead of waiting out the hour-long polling
                // interval the config sets.
                Run.PollingInterval(agent);

                var data = Assert.Single(collector.Requests("data"));
                Assert.Equal("I1", Run.Get<string>(data, "query", "instance_id"));
                object metrics = Run.Get<object>(data, "body", 2);
                object[] work = Metric(metrics, "transaction/http/profilerdriver.program.work/apdex");
                // In an apdex metric [1][0][3] is the call count, 1 for one Work call, and [1][1]
                // holds the components.
                Assert.Equal(1, Run.Get<int>(work, 1, 0, 3));
                Assert.Equal(new[] { "HTTP_CLIENT", "SQLITE", "POCO", "HANDLED_EXCEPTIONS" }, Names(Run.Get<object[]>(work, 1, 1, "components"), "name"));
                Assert.Equal(1, Run.Get<int>(Metric(metrics, "transaction/http/profilerdriver.program.work/db/select/items"), 1, 3));

                var trace = Run.Get<object>(Assert.Single(collector.Requests("trace")), "body", 2, 0);
                Assert.Equal("transaction/http/profilerdriver.program.work", Run.Get<string>(trace, 0, "t_name"));
                // Walks down the trace's nested call tree to the root's child calls: first the SQL
                // query, then the HTTP request.
                object[] calls = Run.Get<object[]>(trace, 1, 6, 0, 6);
                Assert.StartsWith("SELECT name FROM items WHERE id = @id", Run.Get<string>(calls, 0, 1));
                Assert.Contains(collector.Url + "/items/1", Run.Get<string>(calls, 1, 1));

                // Each answer of the stand-in refuses the licence: the agent shuts down, as the code does on 701.
                Assert.False(agent.IsAgentEnabled);
            }
        }

        [Fact]
        public void CaughtExceptionIsCapturedWithItsTransaction()
        {
            using (var collector = new Collector())
            {
                Agent agent = Run.StartConnectedAgent(collector);
                // Sleeps 5 ms and throws a TimeoutException that HookedMethod catches and records
                // as a handled exception.
                Run.HookedMethod("Orders.Import", 5, fail: true);
                Run.WaitFor(() => agent.AgentManager.SeqeunceTrackManager.STCount > 0);

                // Builds the trace payload straight from the sequence store rather than from a
                // send.
                object trace = Run.Get<object>(Run.Payload(agent, agent.AgentManager.SeqeunceTrackManager), 0, 0);
                Assert.Equal("transaction/http/orders.import", Run.Get<string>(trace, "t_name"));
                object error = Run.Get<object>(trace, "loginfo", 0);
                Assert.Equal("System.TimeoutException", Run.Get<string>(error, "err_clz"));
                Assert.Equal("Orders.Import failed", Run.Get<string>(error, "str"));
            }
        }

        [Fact]
        public void CustomTrackerTimingIsACustomTransaction()
        {
            using (var collector = new Collector())
            {
                Agent agent = Run.StartConnectedAgent(collector);
                // The tracker times the using block; its Dispose at the block's end finishes the
                // timing.
                using (new CustomTracker(typeof(ReportingTests), "Timed"))
                {
                    System.Threading.Thread.Sleep(5);
                }

                // Named after the API's join point: type, class (the type again for this constructor) and method.
                const string name = "transaction/http/agentrun.tests.reportingtests.agentrun.tests.reportingtests.timed";
                Run.WaitFor(() => MetricsController.ActiveMetricManager.FindMetric(name) != null);
                Assert.Equal(1, Run.Get<int>(Metric(Run.Payload(agent, MetricsController.ActiveMetricManager), name + "/apdex"), 1, 0, 3));
            }
        }

        [Fact]
        public void MetricsOfOneIntervalAreReportedOnceAndTheNextIntervalStartsEmpty()
        {
            using (var collector = new Collector())
            {
                Agent agent = Run.StartConnectedAgent(collector);
                const string name = "transaction/http/interval.work";
                Run.HookedMethod("Interval.Work");
                Run.HookedMethod("Interval.Work");
                // Both calls must be counted in the active store before the swap, or the first
                // payload could miss one.
                Run.WaitFor(() => Count(name) == 2);
                // As AgentService.SendMetrics: swap the stores, send the previous one, clear it.
                var first = MetricsController.ChangeMetricManager();
                object firstMetrics = Run.Payload(agent, first);
                first.Clear();

                Run.HookedMethod("Interval.Work");
                // Count reads the new active store, which sees only the third call.
                Run.WaitFor(() => Count(name) == 1);
                var second = MetricsController.ChangeMetricManager();
                object secondMetrics = Run.Payload(agent, second);

                Assert.Equal(2, Run.Get<int>(Metric(firstMetrics, name + "/apdex"), 1, 0, 3));
                Assert.Equal(1, Run.Get<int>(Metric(secondMetrics, name + "/apdex"), 1, 0, 3));
                // The first store, cleared after its payload was made, holds nothing for the name
                // after the second swap.
                Assert.Null(first.FindMetric(name));
            }
        }
    }
}
