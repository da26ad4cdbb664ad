using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using AgentRun.Tests;
using DotNetAgent;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Config;
using DotNetAgent.Metrics;

namespace AgentWeb.Tests
{
    /// <summary>
    /// Test code that runs inside the System.Web host (registered first in the test copy of the WebApp's web.config):
    /// starts the agent behind the licence check, puts the test's merge and drop patterns into its config folder, waits
    /// for the answer of its configuration check (settings such as forcestop.rum.injection, the RUM snippet) and, at the
    /// end of every request, writes the transactions the agent ended to the record file (url, name, response code, error);
    /// the record starts with the licence key part that callers present to be trusted.
    /// </summary>
    public class WebTestModule : IHttpModule
    {
        private static readonly object Gate = new object();
        private static bool started;

        public void Init(HttpApplication application)
        {
            NameValueCollection settings = WebConfigurationManager.AppSettings;
            string record = settings["test.record"];
            lock (Gate)
            {
                if (!started)
                {
                    // The configuration check runs in the exporter mode or, as here, when all traces are captured.
                    bool check = bool.Parse(settings["test.configuration.check"]);
                    Agent agent = BehindLicence.Start(settings["test.collector"], check ? "capture.all.traces=true" : "capture.all.traces=false");
                    string folder = ((ConfigurationManager)agent.ConfigManager).ConfigDirPath;
                    File.WriteAllText(Path.Combine(folder, "transaction_merge_patterns.conf"), settings["test.merge.patterns"]);
                    File.WriteAllText(Path.Combine(folder, "transaction_drop_patterns.conf"), settings["test.drop.patterns"]);
                    agent.ConfigManager.RefreshConfiguration();
                    // The first configuration check answers when the agent starts: its settings, then the RUM snippet.
                    for (int i = 0; check && i < 300 && string.IsNullOrEmpty(agent.RealUserMonitorSnippet); i++)
                        System.Threading.Thread.Sleep(100);
                    File.AppendAllText(record, "key\t" + agent.ConfigManager.GetCurrentConfig<IAgentConfig>().CollectorInfo.CroppedLicenseKey + Environment.NewLine);
                    started = true;
                }
            }
            application.EndRequest += (sender, e) =>
            {
                foreach (ITransaction transaction in BehindLicence.TakeFinished())
                    File.AppendAllText(record, string.Join("\t", transaction.TransactionMetaData.HttpRequest.RequestUrl,
                        transaction.TransactionMetaData.TransactionName.PrefixedTransactionName,
                        transaction.TransactionMetaData.HttpRequest.HttpResponseCode, transaction.TransactionMetaData.HasError) + Environment.NewLine);
            };
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Test handler in the System.Web host (*.test paths): answers a line of text (with the ?status= given), throws the
    /// exception type named by ?throw=, or (send.test) makes the agent's sends of one polling interval once the ?metric= named and a trace
    /// are tracked.
    /// </summary>
    public class TestHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            string type = context.Request.QueryString["throw"];
            if (type != null)
                throw (Exception)Activator.CreateInstance(Type.GetType(type, true), "thrown by the test handler");
            if (context.Request.Path.EndsWith("/send.test"))
            {
                // The ended transactions are tracked on the agent's own thread: their metric and trace first.
                Agent agent = (Agent)Agent.Instance;
                for (int i = 0; i < 300 && (MetricsController.ActiveMetricManager.FindMetric(context.Request.QueryString["metric"]) == null
                                            || agent.AgentManager.SeqeunceTrackManager.STCount == 0); i++)
                    System.Threading.Thread.Sleep(100);
                Run.PollingInterval(agent);
            }
            context.Response.ContentType = "text/plain";
            context.Response.StatusCode = int.Parse(context.Request.QueryString["status"] ?? "200");
            context.Response.Write("ok");
        }
    }
}
