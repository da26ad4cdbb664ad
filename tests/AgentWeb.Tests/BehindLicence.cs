using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using DotNetAgent;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.Services;

namespace AgentWeb.Tests
{
    /// <summary>
    /// Test helper, used in the test process and inside the System.Web host: lets the agent's own connect attempt
    /// end (nothing here answers it with a licence), then leaves the agent where the code's successful connect
    /// leaves it (AgentIPCService marks the connection successful and starts the agent). It also records the
    /// transactions the agent hands to its metric service when they end.
    /// </summary>
    public static class BehindLicence
    {
        public static readonly List<ITransaction> Finished = new List<ITransaction>();

        public static IAgent Start()
        {
            IAgent agent = Agent.Instance;
            var communication = (AgentIPCService)agent.CommunicationService;
            Stopwatch watch = Stopwatch.StartNew();
            while (communication.CommunicationStatus == null && watch.Elapsed < TimeSpan.FromSeconds(60))
                Thread.Sleep(100);
            typeof(AgentIPCService).GetField("isConnectionSucessful", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(communication, true);
            agent.StartAgent();
            PropertyInfo service = typeof(Agent).GetProperty("TrackMetricDataService");
            service.SetValue(agent, new Recorder((IMetricDataService)service.GetValue(agent)));
            return agent;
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
