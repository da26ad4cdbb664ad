/*
 * Coordinates one shared sampler between a long-lived scheduled loop and on-demand runs started by
 * the server. Start and Stop flip IsAlive, which the regular loop polls, and Stop also stops the
 * sampler. Each run goes through Profile, which sets ProfilingType, blocks in the sampler for the
 * duration, sends the result and resets the type to None. An on-demand request takes runLock to
 * check whether the sampler is busy. If it is, the request retargets the running sample instead of
 * starting a second one.
 */
using System;
using System.Threading;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.BasicTypes.ThreadProfiling;
using DotNetAgent.ThreadProfiling;
using DotNetAgent.Util.ThreadProfiling;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Services
{
    /// <summary>
    /// Thread profiling over a ThreadProfilingSampler. Request threads register themselves
    /// (AddCurrentThread/RemoveCurrentThread). Regular profiling runs on the "ThreadProfiler"
    /// thread: while scheduled profiling is on it samples for thread.profile.duration seconds every
    /// thread.sampling.interval seconds and then sends the methods ("thread_profiler"). On-demand
    /// profiling (a duration from the server) runs the same on its own "OnDemandThreadProfiler"
    /// thread, or stretches a run already going.
    /// </summary>
    public class ThreadProfilingService : IThreadProfilingService, IThreadAliveReporter
    {
        private readonly IAgent agent;
        private readonly int initialDelayInMilliSec;
        private readonly IThreadProfilingSampler sampler = new ThreadProfilingSampler();
        private readonly object runLock = new object();

        public ThreadProfilingService(IAgent agent, int initialDelayInMilliSec)
        {
            this.agent = agent;
            this.initialDelayInMilliSec = initialDelayInMilliSec;
            // The service registers itself with the agent from the constructor, so creating the
            // object is enough for the agent to hold it as a service.
            agent.AddService(this);
        }

        public bool IsAlive { get; set; }

        public ProfilingEnum ProfilingType { get; private set; }

        public void Start(object param)
        {
            IsAlive = true;
            if (AgentLogger.Instance.Log.IsInfoEnabled)
                AgentLogger.Instance.Log.Info("ThreadProfilingService started");
        }

        public void Stop(object param)
        {
            IsAlive = false;
            sampler.Stop();
        }

        public void StartRegularProfiling(object param)
        {
            try
            {
                // The dummy agent never connects, so there is nowhere to send samples and the loop
                // is never entered.
                if (param is IDummyAgent)
                    return;
                // The first config check happens only after the initial delay, which blocks this
                // calling thread.
                Thread.Sleep(initialDelayInMilliSec);
                while (IsAlive)
                {
                    IAgentConfig config = agent.ConfigManager.GetCurrentConfig<IAgentConfig>();
                    // A configured interval of zero or less becomes 1 s, so the idle sleep below
                    // is at least 1000 ms and the loop cannot spin.
                    int interval = Math.Max(1, config.ThreadSamplingIntervalInSec);
                    // Config is reread on each pass, so turning scheduled profiling on or off
                    // takes effect at the next pass. A busy sampler, such as one running on
                    // demand, makes this pass just sleep.
                    if (config.ThreadProfilingEnabled && config.ScheduledThreadProfilingEnabled && !sampler.IsRunning)
                        Profile(ProfilingEnum.Regular, config.ThreadProfilingDurationInSec, interval);
                    else
                        Thread.Sleep(interval * 1000);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }

        public void StartOnDemandProfiling(int profilingDurationInSec)
        {
            try
            {
                int interval = Math.Max(1, agent.ConfigManager.GetCurrentConfig<IAgentConfig>().ThreadSamplingIntervalInSec);
                lock (runLock)
                {
                    if (sampler.IsRunning)
                    {
                        // A run in progress takes the new duration from now on.
                        sampler.ResetConfiguration(profilingDurationInSec, interval);
                        // The running profile is relabelled as on demand. When that run ends, its
                        // Profile call still sets the type back to None.
                        ProfilingType = ProfilingEnum.OnDemand;
                        return;
                    }
                }
                // The new thread is a background thread, so an on-demand run does not keep the
                // process alive.
                Thread onDemand = new Thread(() => Profile(ProfilingEnum.OnDemand, profilingDurationInSec, interval));
                onDemand.IsBackground = true;
                onDemand.Name = "OnDemandThreadProfiler";
                onDemand.Start();
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }

        private void Profile(ProfilingEnum type, int durationInSec, int intervalInSec)
        {
            ProfilingType = type;
            if (AgentLogger.Instance.Log.IsInfoEnabled)
                AgentLogger.Instance.Log.InfoFormat("{0} thread profiling for {1} s every {2} s", type, durationInSec, intervalInSec);
            sampler.Run(agent.ConfigManager, durationInSec, intervalInSec);
            // ProfilingType stays set while the result is sent and returns to None only
            // afterwards.
            SendThreadMethods();
            ProfilingType = ProfilingEnum.None;
        }

        public void AddCurrentThread()
        {
            sampler.AddCurrentThread(Thread.CurrentThread);
        }

        public void RemoveCurrentThread()
        {
            sampler.RemoveCurrentThread(Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// Sends what was sampled, if anything, and empties the sampler.
        /// </summary>
        public void SendThreadMethods()
        {
            try
            {
                ISender sender = agent.CommunicationService as ISender;
                if (sampler.CanCommunicate && sender != null)
                    sender.SendThreadProfileData(sampler, null);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
            finally
            {
                // Clearing in finally empties the sampler even when sending throws, or is skipped
                // because the sampler cannot communicate or there is no sender. Old samples
                // therefore never carry into the next run.
                sampler.Clear();
            }
        }

        public void Reset()
        {
            sampler.Reset();
        }
    }
}
