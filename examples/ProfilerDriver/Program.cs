// Plays the native CLR profiler's part for the agent, and no more. The profiler (not in this repository) rewrites
// the monitored program so that it starts the agent (Instrumenter.Advisor.StartAgent), calls the agent's tracker
// factories on entry to and exit from the methods it instruments, reports caught exceptions, and stops the agent
// at the end. Its first call is the assembly-resolve hook (006), through which the agent loads from CYTATEC_HOME.
// This program does some real work of its own (a custom method, an SQLite query, an HTTP call to a local listener,
// a caught exception, a DotNetAgent.Api CustomTracker) and makes those calls around it by hand.
//   mono ProfilerDriver.exe [rounds]
using System;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DotNetAgent;
using DotNetAgent.Api;
using DotNetAgent.BasicTypes;
using DotNetAgent.Instrumenter.Factories.Custom;
using DotNetAgent.Instrumenter.Factories.Db;
using DotNetAgent.Instrumenter.Factories.Logger;
using DotNetAgent.Instrumenter.Factories.Web.External;
using Instrumenter;
using Mono.Data.Sqlite;

namespace ProfilerDriver
{
    public class Program
    {
        private const string WorkMethod = "ProfilerDriver.Program.Work";
        private const string ExecuteReader = "System.Data.Common.DbCommand.ExecuteReader";
        private const string SendAsync = "System.Net.Http.HttpClient.SendAsync";

        private readonly IDbConnection database;
        private readonly HttpClient client = new HttpClient();
        private readonly string serviceUrl;

        public Program(IDbConnection database, string serviceUrl)
        {
            this.database = database;
            this.serviceUrl = serviceUrl;
        }

        public static int Main(string[] args)
        {
            new DotNetHook.Middleware().SetupAppDomain(); // the profiler's first call: the agent assemblies come from CYTATEC_HOME
            return Run(args);
        }

        private static int Run(string[] args)
        {
            int rounds = args.Length > 0 ? int.Parse(args[0]) : 3;
            Advisor.StartAgent(null); // injected at start-up
            IAgent agent = Agent.Instance;

            string serviceUrl;
            HttpListener service = StartService(out serviceUrl);
            using (var database = new SqliteConnection("Data Source=:memory:"))
            {
                database.Open();
                using (IDbCommand create = database.CreateCommand())
                {
                    create.CommandText = "CREATE TABLE items (id INTEGER PRIMARY KEY, name TEXT); INSERT INTO items (name) VALUES ('first'), ('second')";
                    create.ExecuteNonQuery();
                }
                var program = new Program(database, serviceUrl);
                // Like any monitored program it keeps working while the agent connects, here until the agent has had
                // the collector's answer (at most a minute), and at least the given number of rounds.
                for (int round = 1; round <= rounds || (Connecting(agent) && round <= 300); round++)
                {
                    program.Work(round);
                    program.Report();
                    Thread.Sleep(200);
                }
            }
            service.Close();

            var status = agent.CommunicationService == null ? null : agent.CommunicationService.CommunicationStatus;
            Console.WriteLine("application: {0}; collector answer: {1}; agent {2}", agent.ApplicationName ?? "(none)",
                status == null || status.Status == null ? "none" : status.Status.Code + " " + status.Status.CodeType,
                agent.IsAgentEnabled ? "enabled" : "not enabled");
            Advisor.StopAgent(); // injected at shut-down
            return 0;
        }

        private static bool Connecting(IAgent agent)
        {
            return agent.CommunicationService != null && agent.CommunicationService.CommunicationStatus == null;
        }

        /// <summary>
        /// A method the profiler instruments as a custom method, with the calls it injects around the work inside.
        /// </summary>
        public void Work(int round)
        {
            object tracker = CustomMethodTrackerFactory.InvokeTracker(this, WorkMethod, "POCO");
            try
            {
                using (IDbCommand command = database.CreateCommand())
                {
                    command.CommandText = "SELECT name FROM items WHERE id = @id";
                    var id = command.CreateParameter();
                    id.ParameterName = "@id";
                    id.Value = round % 2 + 1;
                    command.Parameters.Add(id);
                    object dbTracker = DbCommandFactory.InvokeTracker(command, ExecuteReader, "SQLITE");
                    using (IDataReader reader = command.ExecuteReader())
                        while (reader.Read()) { }
                    DbCommandFactory.FinishTracker(dbTracker, ExecuteReader);
                }

                var request = new HttpRequestMessage(HttpMethod.Get, serviceUrl + "items/" + round);
                object httpTracker = HttpClientTrackerFactory.InvokeTracker(client, request, SendAsync, "HTTP_CLIENT");
                Task<HttpResponseMessage> sending = client.SendAsync(request);
                HttpClientTrackerFactory.FinishTracker(httpTracker, SendAsync, sending);
                sending.Result.Dispose();

                try
                {
                    throw new InvalidOperationException("Round " + round + " fails on purpose.");
                }
                catch (InvalidOperationException e)
                {
                    HandledExceptionTrackerFactory.InvokeTracker(e, WorkMethod, "HANDLED_EXCEPTIONS"); // injected into the catch block
                }
            }
            finally
            {
                CustomMethodTrackerFactory.FinishTracker(tracker, WorkMethod);
            }
        }

        /// <summary>
        /// Timed through the agent's public API, which the agent reads from System.Diagnostics.Trace.
        /// </summary>
        public void Report()
        {
            using (new CustomTracker(typeof(Program), "Report"))
            {
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// The program's own HTTP service on 127.0.0.1 that Work calls; it answers with the distributed-tracing
        /// headers it received.
        /// </summary>
        private static HttpListener StartService(out string url)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            url = string.Format("http://127.0.0.1:{0}/", port);
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        var text = new StringBuilder();
                        foreach (string name in context.Request.Headers.AllKeys)
                            text.AppendFormat("{0}: {1}\n", name, context.Request.Headers[name]);
                        byte[] body = Encoding.UTF8.GetBytes(text.ToString());
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }
}
