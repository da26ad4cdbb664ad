using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using DotNetAgent;
using DotNetAgent.AllTraces;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.Communication;
using DotNetAgent.Config;
using DotNetAgent.BasicTypes;
using DotNetAgent.Instrumenter.Factories.Custom;
using DotNetAgent.Instrumenter.Factories.Logger;
using DotNetAgent.Services;
using Xunit;

// The agent is one per process: the tests that drive it run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AgentRun.Tests
{
    /// <summary>
    /// The collector stand-in (stubs/Collector) run as its own process on a free port, recording into a temp folder.
    /// </summary>
    public sealed class Collector : IDisposable
    {
        private readonly Process process;
        public readonly string Folder = Run.TempFolder("collector");
        public readonly string Url;

        public Collector(int refusal = 701)
        {
            process = Run.Start("Collector.exe", null, "0", Folder, refusal.ToString());
            string first = process.StandardOutput.ReadLine();
            Url = first.Split(' ')[1].TrimEnd('/');
        }

        /// <summary>The recorded requests of one operation, in order: each {"op", "query", "body"}.</summary>
        public List<Dictionary<string, object>> Requests(string op)
        {
            return Directory.GetFiles(Folder, "*-" + op + ".json").OrderBy(f => f)
                .Select(f => (Dictionary<string, object>)Run.Json.DeserializeObject(File.ReadAllText(f))).ToList();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    public static class Run
    {
        public const string AppName = "AgentRunTests";
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public static string TempFolder(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "agentrun-" + name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Starts one of the programs built beside the tests under mono (from another folder when given).</summary>
        public static Process Start(string exe, IDictionary<string, string> env, params string[] args)
        {
            var info = new ProcessStartInfo("mono", Path.Combine(Bin, exe) + " " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (env != null)
                foreach (var pair in env)
                    info.EnvironmentVariables[pair.Key] = pair.Value;
            return Process.Start(info);
        }

        /// <summary>The environment that points the agent at the collector, as a run of the driver sets it.</summary>
        public static Dictionary<string, string> AgentEnvironment(string collectorUrl)
        {
            return new Dictionary<string, string>
            {
                { "WELREREL_COMMUNICATION_MODE", "Direct" },
                { "CALTERIO_HOST", collectorUrl },
                { "CALTERIO_LICENSEKEY", "any-licence-text" }
            };
        }

        /// <summary>Waits for something the agent does on its own threads (at most a minute).</summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 600 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        public static T Get<T>(object map, params object[] path)
        {
            foreach (object step in path)
                map = step is int ? ((object[])map)[(int)step] : ((Dictionary<string, object>)map)[(string)step];
            return (T)map;
        }

        private static void Set(object target, string property, object value)
        {
            target.GetType().GetProperty(property).SetValue(target, value);
        }

        /// <summary>
        /// The process's agent as its start-up leaves it just before connecting: config from a folder of its own
        /// (calterio.conf with the given lines), the collector from the environment, the application named, its
        /// communication service on the Direct protocol.
        /// </summary>
        public static Agent PrepareAgent(string collectorUrl, params string[] conf)
        {
            foreach (var pair in AgentEnvironment(collectorUrl))
                Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            string dir = TempFolder("conf");
            File.WriteAllLines(Path.Combine(dir, "calterio.conf"), new[]
            {
                "apm.protocol.https=false", "agent.polling.interval=3600", "config.check.interval.secs=3600"
            }.Concat(conf));

            var agent = (Agent)Agent.Instance;
            agent.StopAgent();
            var configManager = new ConfigurationManager(dir);
            Set(agent, "ConfigManager", configManager);
            Set(agent, "ApplicationName", AppName);
            Set(agent, "ApplicationType", ApplicationType.DOTNET);
            Set(agent, "TraceProcessorService", new TraceProcessorService(configManager));
            Set(agent, "CommunicationService", new AgentIPCService(agent));
            return agent;
        }

        /// <summary>
        /// The agent as its own successful connect leaves it (the instance id the collector would have given, the
        /// connection marked successful), then started as AgentIPCService.Connect starts it. The licence check is
        /// not passed here: the tests begin behind it.
        /// </summary>
        public static Agent StartConnectedAgent(Collector collector, params string[] conf)
        {
            return StartConnectedAgent(collector.Url, conf);
        }

        public static Agent StartConnectedAgent(string collectorUrl, params string[] conf)
        {
            Agent agent = PrepareAgent(collectorUrl, conf);
            var ipc = (AgentIPCService)agent.CommunicationService;
            var instance = ((HttpCommunicationProtocol)ipc.CommProtocol).AgentInstanceInfo;
            instance.InstanceId = "I1";
            instance.IsInstanceManaged = true;
            instance.MonitorStatus = 0;
            instance.SaveAgentInfo();
            typeof(AgentIPCService).GetField("isConnectionSucessful", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(ipc, true);
            agent.UpdateInstanceId("I1");
            agent.StartAgent();
            Assert.True(agent.IsAgentEnabled);
            return agent;
        }

        /// <summary>The JSON the protocol makes of what a store would send (op "data" or "trace").</summary>
        public static object Payload(Agent agent, IAgentCommunicator store)
        {
            string json = ((HttpCommunicationProtocol)((AgentIPCService)agent.CommunicationService).CommProtocol).CreateData(store.Operation, store.Communicate());
            return Get<object>(Json.DeserializeObject(json), 2);
        }

        /// <summary>A method run as the profiler hooks it (a custom-method transaction), optionally throwing a caught exception.</summary>
        public static void HookedMethod(string name, int millis = 0, bool fail = false)
        {
            object tracker = CustomMethodTrackerFactory.InvokeTracker(new object(), name, "POCO");
            try
            {
                Thread.Sleep(millis);
                if (fail)
                    throw new TimeoutException(name + " failed");
            }
            catch (TimeoutException e)
            {
                HandledExceptionTrackerFactory.InvokeTracker(e, name, "HANDLED_EXCEPTIONS");
            }
            finally
            {
                CustomMethodTrackerFactory.FinishTracker(tracker, name);
            }
        }

        /// <summary>One polling interval's sends, as AgentService.PrepareAndSend makes them after its wait.</summary>
        public static void PollingInterval(Agent agent)
        {
            foreach (string step in new[] { "CollectApplicationData", "SendMetrics", "SendSequences" })
                typeof(AgentService).GetMethod(step, BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(agent.AgentService, step == "CollectApplicationData" ? new object[0] : new object[] { agent });
        }
    }
}
