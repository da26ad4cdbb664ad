/*
 * Checks what the agent records and sends inside the Mono System.Web host. SystemWebTests shares
 * one SystemWebHost through its Host fixture, configured with the exporter communication mode, the
 * marker RUM snippet, one merge pattern and one drop pattern. Results are read back from the
 * record file the in-host module writes, not from the agent. SystemWebForceStopRumTests and
 * SystemWebReportingTests each start a host of their own inside the test method. The first uses a
 * different configuration answer; the second has none, so the module does not wait for a
 * configuration answer and data goes to the Collector.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using AgentRun.Tests;
using Xunit;

namespace AgentWeb.Tests
{
    /// <summary>
    /// Requests through the WebApp example in Mono's System.Web host, with the agent behind the licence check, set by its
    /// configuration check to the exporter mode (where drop patterns apply) and given the RUM snippet, with merge and drop
    /// patterns of these tests.
    /// </summary>
    public class SystemWebTests : IClassFixture<SystemWebTests.Host>
    {
        public sealed class Host : IDisposable
        {
            private readonly AgentRun.Tests.Collector collector = new AgentRun.Tests.Collector();
            public readonly SystemWebHost Web;

            public Host()
            {
                // The dictionary becomes the exporter's configuration answer; the merge pattern
                // names orders/<anything> as orders/{id}, and the drop pattern covers health
                // paths.
                Web = new SystemWebHost(collector.Url, Run.Json.Serialize(new Dictionary<string, object>
                {
                    { "WELREREL_COMMUNICATION_MODE", "ExporterService" }, { "webtransaction.rum.snippet", SystemWebHost.Snippet }
                }), "agentweb/orders/*=agentweb/orders/{id}", "agentweb/health/*");
            }

            public void Dispose()
            {
                Web.Dispose();
                collector.Dispose();
            }
        }

        private readonly SystemWebHost web;

        public SystemWebTests(Host host)
        {
            web = host.Web;
        }

        [Fact]
        public void PageRequestIsAWebTransactionNamedFromItsUrlWithRumBeforeTheHeadEndAndTheTracingHeader()
        {
            // The first record line holds the licence key part; sending it in the ID header makes
            // this caller trusted, so the tracing-data header comes back.
            HttpResponseMessage response = web.Get("/Default.aspx?page=2", "X-SITE24X7-ID", web.Lines().First(l => l[0] == "key")[1]);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains(SystemWebHost.Snippet + "</head>", response.Content.ReadAsStringAsync().Result);
            Assert.Contains("\"t_name\":\"transaction/http/default.aspx\"", response.Headers.GetValues("X-SITE24X7-DT-DATA").Single());
            // Record columns are url, name, code and error, where error is bool.ToString;
            // "/Default.aspx?page=2" is recorded as "/Default.aspx" and named
            // "transaction/http/default.aspx".
            Assert.Equal(new[] { "/Default.aspx", "transaction/http/default.aspx", "200", "False" }, web.WaitForRecord(u => u == "/Default.aspx"));
            web.Get("/agentweb/gone.test?status=410");
            // Skip(1).Take(2) keeps the name and code; the 410 set by the handler is expected as
            // the recorded response code.
            Assert.Equal(new[] { "transaction/http/agentweb/gone.test", "410" }, web.WaitForRecord(u => u == "/agentweb/gone.test").Skip(1).Take(2));
        }

        [Fact]
        public void NoRumScriptGoesIntoAResponseThatIsNotHtmlAndNoTracingHeaderToAnUnknownCaller()
        {
            // Plain.aspx serves text, so its literal </head> must stay untouched; a key that does
            // not match gets no tracing header.
            HttpResponseMessage response = web.Get("/Plain.aspx", "X-SITE24X7-ID", "not-this-account");

            Assert.Equal("Orders: none. </head> stays as it is in text.", response.Content.ReadAsStringAsync().Result.Trim());
            Assert.False(response.Headers.Contains("X-SITE24X7-DT-DATA"));
        }

        [Fact]
        public void ErrorPageIsCapturedAsAnErrorOfItsTransaction()
        {
            Assert.Equal(HttpStatusCode.InternalServerError, web.Get("/Error.aspx").StatusCode);

            Assert.Equal(new[] { "/Error.aspx", "transaction/http/error.aspx", "500", "True" }, web.WaitForRecord(u => u == "/Error.aspx"));
        }

        [Fact]
        public void RequestErrorsGetTheResponseCodeTheirExceptionMapsTo()
        {
            // Each pair is an exception type name and the response code expected for it;
            // ArgumentException is expected to stay at 500.
            string[][] cases =
            {
                new[] { "System.UnauthorizedAccessException", "401" }, new[] { "System.IO.PathTooLongException", "414" },
                new[] { "System.NotImplementedException", "501" }, new[] { "System.NotSupportedException", "415" },
                new[] { "System.InvalidOperationException", "409" }, new[] { "System.TimeoutException", "504" },
                new[] { "System.ArgumentException", "500" }
            };
            // Each case gets its own URL (throw0.test, throw1.test and so on) so its record can be
            // found; TestHandler creates the named type through Type.GetType and throws it.
            for (int i = 0; i < cases.Length; i++)
                web.Get("/agentweb/throw" + i + ".test?throw=" + cases[i][0]);
            // A .aspx page that does not exist, expected to be recorded as 404 with the error set.
            web.Get("/agentweb/missing.aspx");

            // Skip(2) leaves code and error; the lambda captures i, but WaitForRecord finishes
            // with it before i changes.
            for (int i = 0; i < cases.Length; i++)
                Assert.Equal(new[] { cases[i][1], "True" }, web.WaitForRecord(u => u == "/agentweb/throw" + i + ".test").Skip(2));
            Assert.Equal(new[] { "404", "True" }, web.WaitForRecord(u => u == "/agentweb/missing.aspx").Skip(2));
        }

        [Fact]
        public void MergePatternsNameTransactionsAndDropPatternsLeaveThemUnreported()
        {
            // Two ids are requested so both are shown under the one merged name; ping is sent
            // between them.
            web.Get("/agentweb/orders/42.test");
            web.Get("/agentweb/health/ping.test");
            web.Get("/agentweb/orders/7.test");

            Assert.Equal("transaction/http/agentweb/orders/{id}", web.WaitForRecord(u => u == "/agentweb/orders/42.test")[1]);
            Assert.Equal("transaction/http/agentweb/orders/{id}", web.WaitForRecord(u => u == "/agentweb/orders/7.test")[1]);
            // Checked only after 7.test's record has appeared, which was requested after ping.
            Assert.DoesNotContain(web.Lines(), l => l[0] == "/agentweb/health/ping.test");
        }
    }

    public class SystemWebForceStopRumTests
    {
        [Fact]
        public void NoRumScriptWhenForceStopRumInjectionIsSet()
        {
            // A host of its own, since the configuration answer differs from the shared fixture's.
            using (var collector = new AgentRun.Tests.Collector())
            using (var web = new SystemWebHost(collector.Url, Run.Json.Serialize(new Dictionary<string, object>
                   {
                       { "forcestop.rum.injection", true }, { "webtransaction.rum.snippet", SystemWebHost.Snippet }
                   })))
            {
                string page = web.Get("/Default.aspx").Content.ReadAsStringAsync().Result;

                Assert.Contains("</head>", page);
                Assert.DoesNotContain(SystemWebHost.Snippet, page);
            }
        }
    }

    /// <summary>The WebApp in its System.Web host reporting to the collector stand-in, behind the licence check.</summary>
    public class SystemWebReportingTests
    {
        [Fact]
        public void RequestMetricsAndErrorTracesReachTheCollector()
        {
            // No exporter config, so the module does not wait for a configuration answer, and the
            // agent reports to this Collector.
            using (var collector = new AgentRun.Tests.Collector())
            using (var web = new SystemWebHost(collector.Url))
            {
                web.Get("/Default.aspx");
                web.Get("/Error.aspx");
                // send.test waits until error.aspx's metric and a trace are tracked, then drives
                // one polling interval, so the single data and trace requests asserted below
                // exist.
                web.Get("/agentweb/send.test?metric=transaction/http/error.aspx");

                // Both page metrics must arrive in the one data request.
                string data = Run.Json.Serialize(Assert.Single(collector.Requests("data")));
                Assert.Contains("transaction/http/default.aspx", data);
                Assert.Contains("transaction/http/error.aspx", data);
                // The single trace must be the failing page's, carrying its name, its 500 code and
                // its exception message.
                string trace = Run.Json.Serialize(Assert.Single(collector.Requests("trace")));
                Assert.Contains("\"t_name\":\"transaction/http/error.aspx\"", trace);
                Assert.Contains("\"httpcode\":500", trace);
                Assert.Contains("Order export is not written yet.", trace);
            }
        }
    }
}
