using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DotNetAgent.AgentService;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.Communication;
using DotNetAgent.Communication.Response;
using DotNetAgent.Util;
using Xunit;

namespace AgentServiceTests
{
    using AgentRun.Tests;
    using Collector = AgentRun.Tests.Collector;

    /// <summary>
    /// Keeps the agent folder's own files as they were: the service's calterio.net.info (which a refusal marks) is set
    /// aside for a fresh instance and put back with shutdown.log, and what the test's applications leave there is removed.
    /// </summary>
    public sealed class AgentFolder : IDisposable
    {
        private readonly string agent = AgentUtility.GetDotNetAgentPath();
        private readonly string[] files = { AgentUtility.GetInfoFilePath(), Path.Combine(AgentUtility.GetDotNetAgentPath(), "shutdown.log") };
        private readonly string[] saved;
        private readonly List<string> apps = new List<string>();

        public AgentFolder()
        {
            saved = files.Select(f => File.Exists(f) ? File.ReadAllText(f) : null).ToArray();
            File.Delete(files[0]);
        }

        /// <summary>
        /// A unique application name. The application manager joins some of its paths with a literal '\' (on Linux
        /// one name beside the application folder): the folder its shutdown mark goes to is made under that name.
        /// </summary>
        public string App()
        {
            string name = "SvcTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            apps.Add(name + "#80");
            Directory.CreateDirectory(agent + "\\" + name + "#80");
            return name;
        }

        public void Dispose()
        {
            for (int i = 0; i < files.Length; i++)
                if (saved[i] != null)
                    File.WriteAllText(files[i], saved[i]);
                else
                    File.Delete(files[i]);
            foreach (string app in apps)
            {
                foreach (string dir in new[] { Path.Combine(agent, app), agent + "\\" + app }.Where(Directory.Exists))
                    Directory.Delete(dir, true);
                foreach (string file in Directory.GetFiles(agent).Where(f => Path.GetFileName(f).StartsWith(app + "\\")))
                    File.Delete(file);
            }
        }
    }

    public static class Service
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public static Process Start(string program, string args, IDictionary<string, string> env = null)
        {
            var info = new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (env != null)
                foreach (var pair in env)
                    info.EnvironmentVariables[pair.Key] = pair.Value;
            return Process.Start(info);
        }

        /// <summary>
        /// A single-instance service made as its host makes it: the constructor names the thread it runs on, which a
        /// thread allows once, so each is made on a thread of its own.
        /// </summary>
        public static DotNetAgentService NewSingle()
        {
            DotNetAgentService service = null;
            var thread = new Thread(() => service = new DotNetAgentService());
            thread.Start();
            thread.Join();
            return service;
        }

        /// <summary>
        /// A service config folder (calterio.conf with the given lines); the collector stand-in is named as a run names
        /// it, in the environment the agent reads the collector from.
        /// </summary>
        public static string ConfigFolder(int collectorPort, params string[] lines)
        {
            Environment.SetEnvironmentVariable("CALTERIO_HOST", "http://127.0.0.1:" + collectorPort);
            Environment.SetEnvironmentVariable("CALTERIO_LICENSEKEY", "any-licence-text");
            string dir = Run.TempFolder("conf");
            File.WriteAllLines(Path.Combine(dir, "calterio.conf"),
                new[] { "apm.protocol.https=false", "calterio.log.dir=" + Path.Combine(dir, "logs") }.Concat(lines));
            return dir;
        }

        /// <summary>The recorded request bodies of one operation, as JSON text, in order.</summary>
        public static List<string> Bodies(this Collector collector, string op)
        {
            return collector.Requests(op).Select(request => Run.Json.Serialize(request["body"])).ToList();
        }

        public static int Port(this Collector collector)
        {
            return new Uri(collector.Url).Port;
        }

        /// <summary>Waits for what the service does on its own threads (at most 90 s unless given).</summary>
        public static void WaitFor(Func<bool> condition, int seconds = 90)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        public static Dictionary<string, object> Result(ServiceResult result)
        {
            return (Dictionary<string, object>)Run.Json.DeserializeObject(result.ResultData);
        }

        public static AgentIdentifier Agent(string name, string operation = null, string data = null)
        {
            return new AgentIdentifier
            {
                Name = name, AgentUniqueId = Guid.NewGuid(), ApplicationType = ApplicationType.DOTNET,
                ProcessId = Process.GetCurrentProcess().Id, Operation = operation, StringData = data, DotNetVersion = "4.8"
            };
        }

        /// <summary>The collector's answer for a server response code, as the agent's response manager reads it.</summary>
        public static CommunicationStatus Status(int serverCode)
        {
            return new CommunicationStatus(ResponseManager.GetResponseCode(serverCode), null);
        }

        public static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        private static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        /// <summary>The instance id the collector gives on a successful connect, saved as the protocol saves it.</summary>
        private static void Identify(IAgentInstanceInfo instance)
        {
            instance.InstanceId = "I1";
            instance.IsInstanceManaged = true;
            instance.MonitorStatus = 0;
            instance.SaveAgentInfo();
        }

        /// <summary>
        /// The single-instance service as StartAgentService and its own successful connect leave it (queues made,
        /// connection marked successful, alive). The licence check is not passed here: the tests begin behind it.
        /// </summary>
        public static AgentCommunicationService Connected(DotNetAgentService service)
        {
            typeof(DotNetAgentService).GetMethod("Init", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);
            var comm = (AgentCommunicationService)Field(service, "commService");
            Identify(((HttpCommunicationProtocol)comm.CommProtocol).AgentInstanceInfo);
            SetField(comm, "isConnectionSucessful", true);
            service.IsAlive = true;
            return comm;
        }

        /// <summary>An application manager as its own successful connect leaves it (tests begin behind the licence check).</summary>
        public static IAgentInstanceManager Connected(IAgentInstanceManager manager)
        {
            var comm = manager.CommunicationService;
            Identify(((HttpCommunicationProtocol)comm.CommProtocol).AgentInstanceInfo);
            manager.GetType().GetProperty("InstanceId").SetValue(manager, "I1");
            comm.GetType().GetProperty("IsConnectionSucessful").SetValue(comm, true);
            comm.UpdateStatus(Status(1));
            return manager;
        }
    }
}
