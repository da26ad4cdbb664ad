using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Instrumenter.Factories.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace AgentWeb.Tests
{
    /// <summary>
    /// Requests through the AspNetCoreApp example's Kestrel host, run in the test process with the agent behind the
    /// licence check (exporter mode against a closed exporter port: its connect attempt finds nothing).
    /// </summary>
    public class AspNetCoreTests : IClassFixture<AspNetCoreTests.Host>
    {
        public sealed class Host : IDisposable
        {
            public readonly IWebHost Web;
            public readonly string BaseUrl;

            public Host()
            {
                int exporterPort = FreePort();
                Environment.SetEnvironmentVariable("WELREREL_COMMUNICATION_MODE", "ExporterService");
                Environment.SetEnvironmentVariable("APM_EXPORTER_HOST", "127.0.0.1");
                Environment.SetEnvironmentVariable("APM_EXPORTER_STATUS_PORT", exporterPort.ToString());
                Environment.SetEnvironmentVariable("APM_EXPORTER_DATA_PORT", exporterPort.ToString());
                BehindLicence.Start();
                int port = FreePort();
                BaseUrl = "http://127.0.0.1:" + port;
                Web = AspNetCoreApp.Program.CreateHost(port);
                Web.Start();
            }

            public void Dispose()
            {
                Web.StopAsync().Wait();
                Web.Dispose();
            }

            private static int FreePort()
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }
        }

        private readonly Host host;
        private static readonly HttpClient Client = new HttpClient();

        public AspNetCoreTests(Host host)
        {
            this.host = host;
        }

        private ITransaction Request(string path, HttpStatusCode expected)
        {
            Assert.Equal(expected, Client.GetAsync(host.BaseUrl + path).Result.StatusCode);
            string url = path.Split('?')[0];
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                ITransaction transaction = BehindLicence.Finished.ToArray().FirstOrDefault(t => t.TransactionMetaData.HttpRequest.RequestUrl == url);
                if (transaction != null)
                    return transaction;
                Thread.Sleep(50);
            }
            throw new TimeoutException("No transaction ended for " + path);
        }

        [Fact]
        public void RequestIsAWebTransactionWithUrlMethodStatusAndTime()
        {
            ITransaction transaction = Request("/orders?page=2", HttpStatusCode.OK);

            ITransactionMetaData data = transaction.TransactionMetaData;
            Assert.Equal("transaction/http/orders", data.TransactionName.PrefixedTransactionName);
            Assert.Equal(new object[] { "GET", "page=2", 200, false }, new object[] { data.HttpRequest.MethodType, data.HttpRequest.QueryString, data.HttpRequest.HttpResponseCode, data.HasError });
            Assert.True(data.EndTime >= data.StartTime);
        }

        [Fact]
        public void UnhandledExceptionIsCapturedWithItsTransactionAndAnErrorStatusMarksAnError()
        {
            ITransaction failed = Request("/fail", HttpStatusCode.InternalServerError);
            ITransaction missing = Request("/missing", HttpStatusCode.NotFound);

            Assert.Equal(new object[] { 500, true, "System.InvalidOperationException" },
                new object[] { failed.TransactionMetaData.HttpRequest.HttpResponseCode, failed.TransactionMetaData.HasError, failed.TransactionMetaData.Exception.ExceptionType });
            Assert.Equal(new object[] { 404, true }, new object[] { missing.TransactionMetaData.HttpRequest.HttpResponseCode, missing.TransactionMetaData.HasError });
        }

        [Fact]
        public void GenericHostHookPutsTheAgentStartupFilterFirstOnce()
        {
            IHostBuilder builder = new HostBuilder().ConfigureServices(services => services.AddTransient<IStartupFilter, OtherFilter>());
            AspNetCoreHostingTrackerFactory.InvokeTracker(builder, "Build", "ASPNET_CORE");
            AspNetCoreHostingTrackerFactory.InvokeTracker(builder, "Build", "ASPNET_CORE");

            using (IHost built = builder.Build())
                Assert.Equal(new[] { typeof(AddEvsavoStartupFilter), typeof(OtherFilter) },
                    built.Services.GetServices<IStartupFilter>().Select(f => f.GetType()));
        }

        private class OtherFilter : IStartupFilter
        {
            public Action<Microsoft.AspNetCore.Builder.IApplicationBuilder> Configure(Action<Microsoft.AspNetCore.Builder.IApplicationBuilder> next)
            {
                return next;
            }
        }
    }
}
