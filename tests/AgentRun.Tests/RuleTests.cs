/*
 * Checks single rules of the agent with the Run helpers: a refused or unreachable connect leaves
 * it off, traces are kept by threshold and store size, high CPU use multiplies sampling intervals,
 * and an outgoing HTTP call gets a traceparent header. Some tests set private fields by reflection
 * to reach a state without waiting for it.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using DotNetAgent;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Instrumenter.Factories.Custom;
using DotNetAgent.Instrumenter.Factories.Web.External;
using DotNetAgent.Services;
using DotNetAgent.Transactions;
using Xunit;

namespace AgentRun.Tests
{
    /// <summary>
    /// The rules the agent's jobs rest on: connect answers, trace selection, CPU back-off, distributed-tracing headers.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void RefusedConnectEndsWithoutStartingTheAgentEvenWhereItDoesNotShutDown()
        {
            // 703 (the licence could not be evaluated) is the refusal the connect loop does not shut down on.
            using (var collector = new Collector(703))
            {
                // PrepareAgent only sets the agent up; Connect then runs against a collector
                // answering 703.
                Agent agent = Run.PrepareAgent(collector.Url);
                var ipc = (AgentIPCService)agent.CommunicationService;

                ipc.Connect(agent);

                Assert.Equal(ResponseCodeType.InstanceAddFailed, ipc.CommunicationStatus.Status.CodeType);
                Assert.False(ipc.IsConnectionSucessful);
                Assert.False(agent.IsAgentEnabled);
                // Exactly one connect request: the loop ends on this refusal instead of retrying.
                Assert.Single(collector.Requests("connect"));
            }
        }

        [Fact]
        public void UnreachableCollectorIsTriedAgainLaterAndTheAgentWaitsUnstarted()
        {
            // Binding port 0 and stopping at once gives a local port nothing listens on.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string closed = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Agent agent = Run.PrepareAgent(closed);
            var ipc = (AgentIPCService)agent.CommunicationService;

            // Connect runs on its own thread because after a failed try it waits instead of
            // returning.
            var connecting = new Thread(ipc.Connect);
            connecting.Start(agent);
            Run.WaitFor(() => ipc.CommunicationStatus != null);

            Assert.Equal(ResponseCodeType.NotConnected, ipc.CommunicationStatus.Status.CodeType);
            // The loop waits a minute before the next try instead of ending.
            Assert.False(connecting.Join(3000));
            Assert.False(ipc.IsConnectionSucessful);
            // The thread is still waiting for its next try, so it is aborted to end the test.
            connecting.Abort();
        }

        [Fact]
        public void TracesAreKeptForSlowOrFailingTransactionsUpToTheStoreSize()
        {
            using (var collector = new Collector())
            {
                // With a 0.5 s threshold, Fast at 5 ms leaves no trace and Slow at 600 ms does.
                Agent agent = Run.StartConnectedAgent(collector, "transaction.trace.threshold=0.5", "transaction.tracestore.size=2");
                ISequenceTrackManager traces = agent.AgentManager.SeqeunceTrackManager;

                Run.HookedMethod("Rule.Fast", 5);
                Run.HookedMethod("Rule.Slow", 600);
                Run.WaitFor(() => traces.STCount == 1);
                Run.HookedMethod("Rule.Failing", 5, fail: true);
                Run.WaitFor(() => traces.STCount == 2);
                Run.HookedMethod("Rule.FailingToo", 5, fail: true);
                // A third trace is counted though the store holds two; the payload shows which are
                // kept.
                Run.WaitFor(() => traces.STCount == 3);

                var names = ((object[])Run.Payload(agent, traces)).Select(t => Run.Get<string>(t, 0, "t_name")).ToList();
                // FailingToo does not appear under its own name; Ordinal sorting fixes the order
                // compared.
                Assert.Equal(new[] { "0verf10w", "transaction/http/rule.failing", "transaction/http/rule.slow" }, names.OrderBy(n => n, StringComparer.Ordinal));
            }
        }

        [Theory]
        [InlineData(10, null)]
        [InlineData(75, 2)]
        [InlineData(85, 3)]
        [InlineData(95, 4)]
        public void CpuUseAboveSeventyPercentMultipliesTheSamplingIntervals(int percent, int? multiplier)
        {
            var service = new PerformanceMonitorService(Agent.Instance);
            Func<string, FieldInfo> field = name => typeof(PerformanceMonitorService).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            // The last reading ten seconds ago, with the CPU time this process has used since then at the given share of
            // all cores; the five-minute wait between checks is over.
            field("lastCheckTime").SetValue(service, DateTime.MinValue);
            field("lastTime").SetValue(service, DateTime.Now.AddSeconds(-10));
            // At 75% on 4 cores, 100·75·4 = 30,000 ms of CPU time over 10,000 ms of wall time on 4
            // cores is 75%.
            field("lastTotalProcessorTime").SetValue(service, Process.GetCurrentProcess().TotalProcessorTime
                - TimeSpan.FromMilliseconds(100.0 * percent * Environment.ProcessorCount));

            Hashtable map = service.GetConfigMultiplierMap();

            // Below 70% no map comes back; at 75, 85 and 95% both interval keys get 2, 3 and 4.
            Assert.Equal(multiplier, (int?)map?["transaction.tracking.request.interval"]);
            Assert.Equal(multiplier, (int?)map?["bgtransaction.tracking.request.interval"]);
            // A second call at once falls inside the five-minute wait, so it returns null.
            Assert.Null(service.GetConfigMultiplierMap());
        }

        [Fact]
        public void OutgoingHttpCallCarriesTheTraceParentOfItsTransactionAndSpan()
        {
            using (var collector = new Collector())
            {
                Run.StartConnectedAgent(collector);
                // A root custom-method transaction gives the HTTP tracker a transaction and a
                // parent span to join.
                object root = CustomMethodTrackerFactory.InvokeTracker(this, "Rule.Calls", "POCO");
                var request = new HttpRequestMessage(HttpMethod.Get, collector.Url + "/elsewhere");

                var tracker = (ITracker)HttpClientTrackerFactory.InvokeTracker(new HttpClient(), request, "System.Net.Http.HttpClient.SendAsync", "HTTP_CLIENT");

                string traceId = TransactionService.GetCurrentTransaction().TransactionMetaData.TransactionId;
                // traceparent holds version 00, the transaction id as trace id, the tracker's span
                // id and flags 01 for sampled.
                Assert.Equal("00-" + traceId + "-" + tracker.SpanId + "-01", request.Headers.GetValues("traceparent").Single());
                // Trackers are finished child first, then the root.
                HttpClientTrackerFactory.FinishTracker(tracker, "System.Net.Http.HttpClient.SendAsync");
                CustomMethodTrackerFactory.FinishTracker(root, "Rule.Calls");
            }
        }
    }
}
