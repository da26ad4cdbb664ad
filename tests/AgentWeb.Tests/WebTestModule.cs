using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Web.Configuration;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Sequences;

namespace AgentWeb.Tests
{
    /// <summary>
    /// Test code that runs inside the System.Web host (registered first in the test copy of the WebApp's web.config):
    /// brings the agent behind the licence check, hands it what its configuration check would (the RUM snippet,
    /// forcestop.rum.injection) and, at the end of every request, writes the transactions the agent finished to the
    /// record file (url, name, response code, error), one per line.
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
                    IAgent agent = BehindLicence.Start();
                    agent.ConfigManager.UpdateConfigFromServer(new Hashtable { { "forcestop.rum.injection", settings["test.forcestop.rum.injection"] ?? "false" } });
                    agent.UpdateRealUserMonitorSnippet(settings["test.rum.snippet"]);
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
    /// Test handler in the System.Web host (*.test paths): answers a line of text, or throws the exception type named
    /// by ?throw=.
    /// </summary>
    public class TestHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            string type = context.Request.QueryString["throw"];
            if (type != null)
                throw (Exception)Activator.CreateInstance(Type.GetType(type, true), "thrown by the test handler");
            context.Response.ContentType = "text/plain";
            context.Response.Write("ok");
        }
    }
}
