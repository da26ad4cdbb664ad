/*
 * Runs the AspNetCoreApp example on Kestrel inside the test process and checks what the agent
 * records for its requests. The agent is started first through BehindLicence, so a recorder
 * collects the transactions the agent hands to its metric service. CoreHost is an xUnit class
 * fixture: each test class that uses it gets its own agent, test Collector and web host, shared by
 * that class's tests and disposed after them. Request sends a GET and checks the status, then
 * polls BehindLicence.TakeFinished until a transaction for the request's path appears. One test
 * starts a bare Kestrel host wired through the agent's factory hook, and another calls the
 * generic-host hook twice on a HostBuilder.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using AgentRun.Tests;
using DotNetAgent;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.Exceptions;
using DotNetAgent.Instrumenter.Factories.Web;
using DotNetAgent.Metrics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace AgentWeb.Tests
{
    /// <summary>
    /// The AspNetCoreApp example's Kestrel host, run in the test process with the agent behind the licence check,
    /// reporting to the collector stand-in.
    /// </summary>
    public sealed class CoreHost : IDisposable
    {
        /// <summary>
        /// Created before the agent, because the constructor passes its Url to BehindLicence.Start
        /// as the address the agent reports to.
        /// </summary>
        public readonly AgentRun.Tests.Collector Collector = new AgentRun.Tests.Collector();
        public readonly Agent Agent;
        public readonly IWebHost Web;
        public readonly string BaseUrl;
        /// <summary>
        /// Static, so one client serves every CoreHost; all requests use absolute URLs, so it needs
        /// no base address.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        public CoreHost()
        {
            // The agent starts before the web host is built, inside WithLicenceKey, which puts a
            // test licence key into the config file for the start and restores the file
            // afterwards.
            Agent = BehindLicence.WithLicenceKey(() => BehindLicence.Start(Collector.Url));
            // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped at
            // once so Kestrel can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            // CreateHost gets the port picked above, so BaseUrl and the host agree.
            Web = AspNetCoreApp.Program.CreateHost(port);
            Web.Start();
        }

        /// <summary>
        /// Sends a request (to this host, or to the URL given; with the trusted caller's header when asked) and gives the
        /// transaction the agent ended for it.
        /// </summary>
        public ITransaction Request(string path, HttpStatusCode expected, HttpResponseMessage[] response = null)
        {
            // A path that already starts with http is used as a full URL, which lets a test aim at
            // another host, such as the bare one on its own port.
            var request = new HttpRequestMessage(HttpMethod.Get, path.StartsWith("http") ? path : BaseUrl + path);
            // Passing a response array also marks the caller as trusted: the header carries the
            // licence key part from the agent's current config, and a trusted caller is answered
            // with the tracing-data header.
            if (response != null)
                request.Headers.Add("X-SITE24X7-ID", Agent.ConfigManager.GetCurrentConfig<IAgentConfig>().CollectorInfo.CroppedLicenseKey);
            HttpResponseMessage answer = Client.SendAsync(request).Result;
            Assert.Equal(expected, answer.StatusCode);
            // The array is how the response gets back to the caller, since the return value is the
            // transaction.
            if (response != null)
                response[0] = answer;
            string url = new Uri(new Uri(BaseUrl), path).AbsolutePath;
            Stopwatch watch = Stopwatch.StartNew();
            // The transaction ends after the response is sent, so it is polled for up to 30
            // seconds in 50 ms steps before the TimeoutException.
            while (watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                // TakeFinished empties the shared list, so other transactions taken in the same
                // call are discarded here.
                ITransaction transaction = BehindLicence.TakeFinished().FirstOrDefault(t => t.TransactionMetaData.HttpRequest.RequestUrl == url);
                if (transaction != null)
                    return transaction;
                Thread.Sleep(50);
            }
            throw new TimeoutException("No transaction ended for " + path);
        }

        public void Dispose()
        {
            Web.StopAsync().Wait();
            Web.Dispose();
            Collector.Dispose();
        }
    }

    /// <summary>
    /// All tests in this class share one CoreHost, so their requests go to the same agent, and
    /// their transactions come back through the same static recorder.
    /// </summary>
    public class AspNetCoreTests : IClassFixture<CoreHost>
    {
        private readonly CoreHost host;

        public AspNetCoreTests(CoreHost host)
        {
            this.host = host;
        }

        [Fact]
        public void RequestIsAWebTransactionWithUrlMethodStatusAndTimeAndATrustedCallerGetsTheTracingHeader()
        {
            // A one-element array, so Request passes back the response; its presence also makes
            // Request send the trusted caller's header.
            var response = new HttpResponseMessage[1];
            ITransaction transaction = host.Request("/orders?page=2", HttpStatusCode.OK, response);

            ITransactionMetaData data = transaction.TransactionMetaData;
            // The name is the path under the http transaction prefix; the query string is kept
            // separately, in QueryString.
            Assert.Equal("transaction/http/orders", data.TransactionName.PrefixedTransactionName);
            Assert.Equal(new object[] { "GET", "page=2", 200, false }, new object[] { data.HttpRequest.MethodType, data.HttpRequest.QueryString, data.HttpRequest.HttpResponseCode, data.HasError });
            Assert.True(data.EndTime >= data.StartTime);
            // The tracing-data header is a JSON text whose t_name must equal the transaction name
            // checked above.
            Assert.Contains("\"t_name\":\"transaction/http/orders\"", response[0].Headers.GetValues("X-SITE24X7-DT-DATA").Single());
        }

        [Fact]
        public void UnhandledExceptionIsCapturedWithItsTransactionAndAnErrorStatusMarksAnError()
        {
            // /fail is expected to end in a 500 carrying a captured InvalidOperationException, and
            // /missing in a 404 with no exception.
            ITransaction failed = host.Request("/fail", HttpStatusCode.InternalServerError);
            ITransaction missing = host.Request("/missing", HttpStatusCode.NotFound);

            Assert.Equal(new object[] { 500, true, "System.InvalidOperationException" },
                new object[] { failed.TransactionMetaData.HttpRequest.HttpResponseCode, failed.TransactionMetaData.HasError, failed.TransactionMetaData.Exception.ExceptionType });
            // The 404 has no exception, yet HasError is expected true, so an error status alone
            // marks the error.
            Assert.Equal(new object[] { 404, true }, new object[] { missing.TransactionMetaData.HttpRequest.HttpResponseCode, missing.TransactionMetaData.HasError });
        }

        [Fact]
        public void ExceptionThatReachesTheAgentMiddlewareIsCapturedOnce()
        {
            // Same free-port pick as in CoreHost, for a second host that reports to the same
            // agent.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Built without the example app: FinishTracker is called on its services as the hook
            // for BuildCommonServices would be, and every request throws a TimeoutException that
            // no app code handles.
            IWebHost bare = new WebHostBuilder().UseKestrel().UseUrls("http://127.0.0.1:" + port)
                .ConfigureServices(services => AspNetCoreWebHostBuilderFactory.FinishTracker(null, "BuildCommonServices", services))
                .Configure(app => app.Run(context => throw new TimeoutException("no answer")))
                .Build();
            bare.Start();
            try
            {
                // The full URL sends the request to the bare host, while the transaction is still
                // looked up through CoreHost's recorder, matched on /slow.
                ITransaction transaction = host.Request("http://127.0.0.1:" + port + "/slow", HttpStatusCode.InternalServerError);

                Assert.Equal(new object[] { 500, "System.TimeoutException" }, new object[] { transaction.TransactionMetaData.HttpRequest.HttpResponseCode, transaction.TransactionMetaData.Exception.ExceptionType });
                // Exactly one exception tracker in the whole tracker tree, so the exception is not
                // recorded twice on its way out.
                Assert.Equal(1, ExceptionTrackers(transaction.TransactionMetaData.RootTracker));
            }
            finally
            {
                // Stopping the bare host in finally frees its port even when an assertion fails.
                bare.StopAsync().Wait();
                bare.Dispose();
            }
        }

        private static int ExceptionTrackers(ITracker tracker)
        {
            // Counts exception trackers depth first, with a null Children treated as none; for
            // example, a root with one exception child and nothing else gives 0 + 1 = 1.
            return (tracker is IExceptionTracker ? 1 : 0) + (tracker.Children ?? new ITracker[0]).Sum(ExceptionTrackers);
        }

        [Fact]
        public void GenericHostHookPutsTheAgentStartupFilterFirstOnce()
        {
            // OtherFilter is registered before the hook runs, so the order check shows that the
            // agent's filter is put ahead of filters already registered.
            IHostBuilder builder = new HostBuilder().ConfigureServices(services => services.AddTransient<IStartupFilter, OtherFilter>());
            // Called twice so the second call is checked not to add the agent's filter again; the
            // exact two-entry list below would fail on a duplicate.
            AspNetCoreHostingTrackerFactory.InvokeTracker(builder, "Build", "ASPNET_CORE");
            AspNetCoreHostingTrackerFactory.InvokeTracker(builder, "Build", "ASPNET_CORE");

            using (IHost built = builder.Build())
                Assert.Equal(new[] { typeof(AddEvsavoStartupFilter), typeof(OtherFilter) },
                    built.Services.GetServices<IStartupFilter>().Select(f => f.GetType()));
        }

        /// <summary>
        /// Passes the pipeline on unchanged; only the type's place in the filter list matters.
        /// </summary>
        private class OtherFilter : IStartupFilter
        {
            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
            {
                return next;
            }
        }
    }

    /// <summary>Kept apart: the stand-in's refusal of the sent data shuts the agent down, as the code does on 701.</summary>
    public class AspNetCoreReportingTests : IClassFixture<CoreHost>
    {
        /// <summary>
        /// A separate fixture instance, so this class's agent and Collector are not the ones
        /// AspNetCoreTests uses.
        /// </summary>
        private readonly CoreHost host;

        public AspNetCoreReportingTests(CoreHost host)
        {
            this.host = host;
        }

        [Fact]
        public void RequestMetricsReachTheCollector()
        {
            host.Request("/orders", HttpStatusCode.OK);
            // The metric appears only after the transaction has been tracked, so the test waits
            // for it before making the agent send.
            Run.WaitFor(() => MetricsController.ActiveMetricManager.FindMetric("transaction/http/orders") != null);
            // Drives one polling interval of the agent, after which exactly one data request is
            // expected at the Collector.
            Run.PollingInterval(host.Agent);

            // Assert.Single requires exactly one data request; it is serialized back to JSON so
            // the metric name can be searched as text.
            string data = Run.Json.Serialize(Assert.Single(host.Collector.Requests("data")));
            Assert.Contains("transaction/http/orders", data);
        }
    }
}
