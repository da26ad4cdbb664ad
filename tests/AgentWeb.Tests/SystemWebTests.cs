using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

// The hosts of these tests read the agent folder's files that the System.Web fixture changes for a while: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AgentWeb.Tests
{
    /// <summary>
    /// Requests through the WebApp example in Mono's System.Web host, with the agent behind the licence check. The
    /// merge and drop pattern files of the agent folder get two patterns of these tests for the host's lifetime, and
    /// calterio.conf a licence key of these tests (the distributed-tracing trust compares its last 12 characters)
    /// until the host's agent has read it; each file is put back afterwards.
    /// </summary>
    public class SystemWebTests : IClassFixture<SystemWebTests.Host>
    {
        public sealed class Host : IDisposable
        {
            private static readonly string Folder = DotNetAgent.Util.AgentUtility.GetDotNetAgentPath();
            private readonly string[] files = { Path.Combine(Folder, "transaction_merge_patterns.conf"), Path.Combine(Folder, "transaction_drop_patterns.conf"),
                Path.Combine(Folder, "calterio.conf") };
            private readonly string[] kept;
            public readonly SystemWebHost Web;

            public Host()
            {
                kept = files.Select(f => File.Exists(f) ? File.ReadAllText(f) : null).ToArray();
                File.AppendAllText(files[0], "\nagentweb/orders/*=agentweb/orders/{id}\n");
                File.AppendAllText(files[1], "\nagentweb/health/*\n");
                File.WriteAllLines(files[2], (kept[2] ?? "").Split('\n').Where(l => !l.StartsWith("license.key") && !l.StartsWith("CALTERIO_AGENT_"))
                    .Concat(new[] { "license.key=" + Key }));
                try
                {
                    Web = new SystemWebHost(false);
                }
                finally
                {
                    PutBack(2);
                }
            }

            public void Dispose()
            {
                Web.Dispose();
                PutBack(0);
                PutBack(1);
            }

            private void PutBack(int i)
            {
                if (kept[i] == null)
                    File.Delete(files[i]);
                else
                    File.WriteAllText(files[i], kept[i]);
            }
        }

        private const string Key = "agentweb-tests-licence-key";
        private readonly SystemWebHost web;

        public SystemWebTests(Host host)
        {
            web = host.Web;
        }

        [Fact]
        public void PageRequestIsAWebTransactionNamedFromItsUrlWithRumBeforeTheHeadEndAndTheTracingHeader()
        {
            HttpResponseMessage response = web.Get("/Default.aspx?page=2", "X-SITE24X7-ID", Key.Substring(Key.Length - 12));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains(SystemWebHost.Snippet + "</head>", response.Content.ReadAsStringAsync().Result);
            Assert.Contains("\"t_name\":\"transaction/http/default.aspx\"", response.Headers.GetValues("X-SITE24X7-DT-DATA").Single());
            Assert.Equal(new[] { "/Default.aspx", "transaction/http/default.aspx", "200", "False" }, web.WaitForRecord(u => u == "/Default.aspx"));
        }

        [Fact]
        public void NoRumScriptGoesIntoAResponseThatIsNotHtmlAndNoTracingHeaderToAnUnknownCaller()
        {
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
            string[][] cases =
            {
                new[] { "System.UnauthorizedAccessException", "401" }, new[] { "System.IO.PathTooLongException", "414" },
                new[] { "System.NotImplementedException", "501" }, new[] { "System.NotSupportedException", "415" },
                new[] { "System.InvalidOperationException", "409" }, new[] { "System.TimeoutException", "504" },
                new[] { "System.ArgumentException", "500" }
            };
            for (int i = 0; i < cases.Length; i++)
                web.Get("/agentweb/throw" + i + ".test?throw=" + cases[i][0]);
            web.Get("/agentweb/missing.aspx");

            for (int i = 0; i < cases.Length; i++)
                Assert.Equal(new[] { cases[i][1], "True" }, web.WaitForRecord(u => u == "/agentweb/throw" + i + ".test").Skip(2));
            Assert.Equal(new[] { "404", "True" }, web.WaitForRecord(u => u == "/agentweb/missing.aspx").Skip(2));
        }

        [Fact]
        public void MergePatternsNameTransactionsAndDropPatternsLeaveThemUnreported()
        {
            web.Get("/agentweb/orders/42.test");
            web.Get("/agentweb/health/ping.test");
            web.Get("/agentweb/orders/7.test");

            Assert.Equal("transaction/http/agentweb/orders/{id}", web.WaitForRecord(u => u == "/agentweb/orders/42.test")[1]);
            Assert.Equal("transaction/http/agentweb/orders/{id}", web.WaitForRecord(u => u == "/agentweb/orders/7.test")[1]);
            Assert.DoesNotContain(web.Lines(), l => l[0] == "/agentweb/health/ping.test");
        }
    }

    public class SystemWebForceStopRumTests
    {
        [Fact]
        public void NoRumScriptWhenForceStopRumInjectionIsSet()
        {
            using (var web = new SystemWebHost(true))
            {
                string page = web.Get("/Default.aspx").Content.ReadAsStringAsync().Result;
                Assert.Contains("</head>", page);
                Assert.DoesNotContain(SystemWebHost.Snippet, page);
            }
        }
    }
}
