using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AgentRun.Tests;
using DotNetAgent;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.Util;

namespace AgentWeb.Tests
{
    /// <summary>
    /// Test helper, used in the test process and inside the System.Web host: the agent started behind the licence
    /// check as AgentRun.Tests starts it (config folder of its own, the collector stand-in's URL, the connection
    /// marked successful as the code's successful connect leaves it), recording the transactions it hands to its
    /// metric service when they end.
    /// </summary>
    public static class BehindLicence
    {
        public static readonly List<ITransaction> Finished = new List<ITransaction>();

        public static Agent Start(string collectorUrl, params string[] conf)
        {
            Agent agent = Run.StartConnectedAgent(collectorUrl, conf);
            PropertyInfo service = typeof(Agent).GetProperty("TrackMetricDataService");
            service.SetValue(agent, new Recorder((IMetricDataService)service.GetValue(agent)));
            return agent;
        }

        /// <summary>
        /// The agent reads its licence key from the agent folder's calterio.conf, which other tests also write: a key of
        /// these tests stands there while the agent starts (the distributed-tracing trust needs its last 12 characters),
        /// then the file is put back.
        /// </summary>
        public static T WithLicenceKey<T>(Func<T> start)
        {
            string conf = AgentUtility.GetConfigPath();
            string kept = File.Exists(conf) ? File.ReadAllText(conf) : null;
            File.WriteAllLines(conf, (kept ?? "").Split('\n').Where(l => !l.StartsWith("license.key") && !l.StartsWith("CALTERIO_AGENT_"))
                .Concat(new[] { "license.key=agentweb-tests-licence-key" }));
            try
            {
                return start();
            }
            finally
            {
                if (kept == null)
                    File.Delete(conf);
                else
                    File.WriteAllText(conf, kept);
            }
        }

        public static ITransaction[] TakeFinished()
        {
            lock (Finished)
            {
                ITransaction[] taken = Finished.ToArray();
                Finished.Clear();
                return taken;
            }
        }

        private class Recorder : IMetricDataService
        {
            private readonly IMetricDataService inner;

            public Recorder(IMetricDataService inner)
            {
                this.inner = inner;
            }

            public void FinishSequence(ITransaction transaction)
            {
                lock (Finished)
                    Finished.Add(transaction);
                inner.FinishSequence(transaction);
            }

            public void Start(object param)
            {
                inner.Start(param);
            }

            public void Stop(object param)
            {
                inner.Stop(param);
            }
        }
    }
}
