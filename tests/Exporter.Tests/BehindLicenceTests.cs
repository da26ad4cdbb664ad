/*
 * Drives a running agent from the shared ExporterAgent fixture through trackers, a metric send,
 * the configuration check and thread profiling, and checks what the exporter receives. Tests in
 * the agent collection share one fixture and do not run in parallel. Each test therefore notes how
 * many exporter lines existed before acting and waits only for newer ones. Settings changed on the
 * shared agent, by reflection or through UpdateConfigFromServer, are put back in finally blocks so
 * later tests start from the same state. Received, Get, WaitFor and the JSON helpers come from the
 * statically imported test classes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading;
using DotNetAgent;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Instrumenter.Factories.Custom;
using DotNetAgent.Instrumenter.Factories.Db;
using DotNetAgent.Services;
using DotNetAgent.Util.ThreadProfiling;
using Xunit;
using static AgentRun.Tests.Run;
using static Exporter.Tests.ExporterAgent;

namespace Exporter.Tests
{
    /// <summary>What the agent does once connected (the tests begin behind the licence check).</summary>
    [Collection("agent")]
    public class BehindLicenceTests
    {
        private readonly ExporterAgent fixture;
        private readonly Agent agent;

        public BehindLicenceTests(ExporterAgent fixture)
        {
            this.fixture = fixture;
            agent = fixture.StartBehindLicenceCheck();
        }

        [Fact]
        public void AFinishedTransactionReachesTheExporterAsItsSpans()
        {
            int before = Received(fixture.Exporter.DataLines).Length;
            object outer = CustomMethodTrackerFactory.InvokeTracker(this, "Shop.Orders.Save", "POCO");
            object inner = CustomMethodTrackerFactory.InvokeTracker(this, "Shop.Stock.Reserve", "POCO");
            CustomMethodTrackerFactory.FinishTracker(inner, "Shop.Stock.Reserve");
            // Inner is opened after outer and finished before it, so it becomes the child span.
            // Its psi equals the outer si, and its start time is not earlier.
            CustomMethodTrackerFactory.FinishTracker(outer, "Shop.Orders.Save");

            Dictionary<string, object> line = fixture.WaitForData(before, "Shop.Orders.Save");
            object[] spans = Get<object[]>(line, "apm", "method_info", "span_info");
            // The transaction name is expected in lower case.
            Assert.Equal("shop.orders.save", Get<string>(line, "apm", "transaction_info", "t_name"));
            Assert.Equal("ExporterTests", Get<string>(line, "apm", "application_info", "application_name"));
            Assert.Equal(2, spans.Length);
            Assert.Contains("Reserve", Get<string>(spans[1], "fn"));
            Assert.Equal(Get<string>(spans[0], "si"), Get<string>(spans[1], "psi"));
            Assert.True(Get<long>(spans[1], "st") >= Get<long>(spans[0], "st"));
        }

        [Fact]
        public void ADatabaseSpanNamesItsServerNotTheConnectionString()
        {
            int before = Received(fixture.Exporter.DataLines).Length;
            // The connection string carries a user and password; the span is expected to report
            // only the server, db1.
            var command = new SqlCommand("SELECT name FROM items", new SqlConnection("Server=db1;Database=shop;User Id=app;Password=secret"));
            object outer = CustomMethodTrackerFactory.InvokeTracker(this, "Shop.Items.Load", "POCO");
            DbCommandFactory.FinishTracker(DbCommandFactory.InvokeTracker(command, "ExecuteReader", "SQL"), "ExecuteReader");
            CustomMethodTrackerFactory.FinishTracker(outer, "Shop.Items.Load");

            object[] spans = Get<object[]>(fixture.WaitForData(before, "Shop.Items.Load"), "apm", "method_info", "span_info");
            Assert.Equal("db1", Get<string>(spans[1], "hn"));

            // Outside any transaction, with background SQL tracking on: the new transaction is announced before its tracker runs.
            IAgentConfig config = agent.ConfigManager.GetCurrentConfig<IAgentConfig>();
            // The setting is switched by reflection on the live config object and switched back in
            // finally, as the agent is shared.
            PropertyInfo trackBackground = config.GetType().GetProperty("TrackBackgroundSqlCalls");
            int announced = Received(fixture.Exporter.StatusLines).Length;
            trackBackground.SetValue(config, true);
            try
            {
                // No custom tracker is open here, so the tracker starts its own transaction, named
                // in lower case after the command method. Its status line must already be there
                // when InvokeTracker returns.
                object tracker = DbCommandFactory.InvokeTracker(command, "ExecuteScalar", "SQL");
                Assert.Contains(Received(fixture.Exporter.StatusLines).Skip(announced), l => l.Contains("\"txn.name\":\"executescalar\""));
                DbCommandFactory.FinishTracker(tracker, "ExecuteScalar");
            }
            finally
            {
                trackBackground.SetValue(config, false);
            }
        }

        /// <summary>One polling interval's metric send, as AgentService.PrepareAndSend makes it after its wait.</summary>
        [Fact]
        public void APollingIntervalReportsToTheExporterAndTheAgentKeepsRunning()
        {
            int before = Received(fixture.Exporter.DataLines).Length;
            // Calls the private SendMetrics directly by reflection, so the test need not wait for
            // the polling loop's interval.
            typeof(AgentService).GetMethod("SendMetrics", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(agent.AgentService, new object[] { agent });

            // A Normal status and an enabled agent show the send did not stop the agent.
            Assert.Equal(ResponseCodeType.Normal, fixture.Communication.CommunicationStatus.Status.CodeType);
            Assert.True(agent.IsAgentEnabled);
            Assert.Equal("ExporterTests", Get<string>(fixture.WaitForData(before, "application_info"), "apm", "application_info", "application_name"));
        }

        [Fact]
        public void TheConfigurationCheckAsksTheExporterAndAppliesWhatItAnswers()
        {
            // The RUM snippet from the exporter's answer appearing on the agent shows the check
            // has been applied; the request line is then looked up among the status lines.
            WaitFor(() => agent.RealUserMonitorSnippet == RumSnippet);
            string check = Received(fixture.Exporter.StatusLines).First(l => l.Contains("\"application_config\""));
            Assert.True(Get<bool>(Json.DeserializeObject(check), "application_config", "result"));
        }

        /// <summary>
        /// Regular profiling on the "ThreadProfiler" loop, with the sampling interval and duration as the exporter's
        /// configuration sets them: two samples fold into one method tree with two hits per method. Mono can take the
        /// stack of the current thread only, so the thread that runs the loop is the registered one.
        /// </summary>
        [Fact]
        public void RegularProfilingSendsTheSampledMethodsOfTheRegisteredThreadsToTheExporter()
        {
            int before = Received(fixture.Exporter.DataLines).Length;
            var service = new ThreadProfilingService(agent, 0);
            service.Start(null);
            // Scheduled profiling with a 2 s duration and a 1 s interval gives the two samples
            // asserted below.
            Configure(true, 2, 1);
            try
            {
                service.AddCurrentThread();
                // StartRegularProfiling keeps this thread busy, so a second thread ends the loop
                // by clearing IsAlive once the profile has arrived. A failed wait is swallowed so
                // the flag is still cleared.
                var stopper = new Thread(() =>
                {
                    try { fixture.WaitForData(before, "thread_profiler"); }
                    catch (System.Exception) { }
                    service.IsAlive = false;
                });
                stopper.Start();
                service.StartRegularProfiling(agent);
                stopper.Join();
            }
            finally
            {
                // Restores scheduling off, with the 300 and 60 values the other tests also go back
                // to.
                Configure(false, 300, 60);
                service.Stop(null);
            }

            Dictionary<string, object> line = fixture.WaitForData(before, "thread_profiler");
            object[] value = Get<object[]>(line, "apm", "thread_profiler", "value");
            // The third entry of value lists the sampled threads; Single expects only the
            // registered test thread.
            var thread = (Dictionary<string, object>)((object[])value[2]).Single();
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, Get<int>(thread, "threadID"));
            Assert.Contains(Get<object[]>(thread, "stacktrace").Cast<Dictionary<string, object>>(),
                m => (string)m["class"] == GetType().FullName && (string)m["method"] == nameof(RegularProfilingSendsTheSampledMethodsOfTheRegisteredThreadsToTheExporter) && (int)m["count"] == 2);
            Assert.Equal("ExporterTests", Get<string>(line, "apm", "application_info", "application_name"));
        }

        /// <summary>
        /// On-demand profiling (the duration the exporter's configuration answer asks for) samples the registered
        /// request threads on its own thread and leaves them running: the sampled thread is suspended while its
        /// stack is read and must be resumed even when reading fails (on Mono it is not implemented).
        /// </summary>
        [Fact]
        public void OnDemandProfilingSamplesTheRegisteredThreadsAndLeavesThemRunning()
        {
            // Scheduled profiling stays off and the sampling interval is 1 s.
            Configure(false, 300, 1);
            long ticks = 0;
            bool stop = false;
            var registered = new ManualResetEvent(false);
            // The request thread registers itself, then counts ticks until told to stop; the tick
            // counter shows whether it still runs after profiling.
            var request = new Thread(() =>
            {
                agent.ThreadProfilingService.AddCurrentThread();
                registered.Set();
                while (!Volatile.Read(ref stop))
                {
                    Interlocked.Increment(ref ticks);
                    Thread.Sleep(1);
                }
                agent.ThreadProfilingService.RemoveCurrentThread();
            });
            // As a background thread it cannot keep the test process alive if stop is never set.
            request.IsBackground = true;
            request.Start();
            // Profiling must not start before the thread is registered, or it would have nothing
            // to sample.
            registered.WaitOne();
            try
            {
                var service = (ThreadProfilingService)agent.ThreadProfilingService;
                service.StartOnDemandProfiling(1);
                // Waiting for OnDemand and then None brackets one whole profiling run.
                WaitFor(() => service.ProfilingType == ProfilingEnum.OnDemand);
                WaitFor(() => service.ProfilingType == ProfilingEnum.None);
                long after = Interlocked.Read(ref ticks);
                // Ticks still rising well after the run show the sampled thread was resumed.
                WaitFor(() => Interlocked.Read(ref ticks) > after + 10);
            }
            finally
            {
                // Lets the request thread leave its loop and unregister.
                Volatile.Write(ref stop, true);
                Configure(false, 300, 60);
            }
        }

        /// <summary>Profiling settings as the configuration check applies the exporter's answer.</summary>
        private void Configure(bool scheduled, int durationInSec, int intervalInSec)
        {
            agent.ConfigManager.UpdateConfigFromServer(new Hashtable
            {
                { "scheduled.thread.profiling.enabled", scheduled },
                { "thread.profile.duration", durationInSec },
                { "thread.sampling.interval", intervalInSec }
            });
        }
    }
}
