/*
 * Runs the agent's two long-lived background loops and the hooks around them. CheckConfiguration
 * repeatedly posts a small connect payload to the trace processor and feeds the reply into config
 * updates, on-demand thread profiling and the web RUM snippet. PrepareAndSend repeatedly collects
 * application data and sends the metric and sequence managers through the communication service.
 * Both loops share IsAlive, which Start sets and Stop clears, so Start must run before either loop
 * begins or that loop exits at once. Registered prepare listeners are driven through PrepareData
 * and Clear, and both loops run the log-level rule after each pass.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.BasicTypes.Listeners;
using DotNetAgent.Config;
using DotNetAgent.Config.Rules;
using WelreRel.DotNetAgent.Logging;
using JSONAdaptor;
using DotNetAgent.AllTraces;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Metrics;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Util.PerfMon;
using DotNetAgent.BasicTypes.Exceptions;
using System.Linq;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.Util;
using DotNetAgent.BasicTypes.Managers;
using System.Diagnostics;

namespace DotNetAgent.Services
{
    public class AgentService : IAgentService
    {
        private readonly IAgent agent;
        /// <summary>
        /// Delay before PrepareAndSend's first pass, built from milliseconds in the constructor, so
        /// 30000 becomes 30 seconds.
        /// </summary>
        private TimeSpan initialDelay = TimeSpan.Zero;
        /// <summary>
        /// Milliseconds SendMetrics waits after taking a metric manager, so every PrepareAndSend
        /// pass lasts at least its interval plus 5 seconds.
        /// </summary>
        private const int WAIT_TIME = 5000;
        /// <summary>
        /// Shared by both loops; each pass sets IsDataReceived to true in its context before
        /// running it.
        /// </summary>
        private IRule loglevelUpdateRule;
        /// <summary>
        /// Listeners are called in registration order by PrepareData and Clear; Stop empties the
        /// list.
        /// </summary>
        List<IPrepareListener> prepareListeners = new List<IPrepareListener>();

        public AgentService(IAgent agent, int initialDelayInMilliSec)
        {
            this.initialDelay = new TimeSpan(0, 0, 0, 0, initialDelayInMilliSec);
            this.agent = agent;
            prepareListeners = new List<IPrepareListener>();
            // The rule is given the config that is current at construction time.
            loglevelUpdateRule = new LogLevelUpdateRule(agent.ConfigManager.GetCurrentConfig<IAgentConfig>(), true);
            // Registration with the agent comes last, after every field above is set.
            agent.AddService(this);            
        }

        #region IAgentService Members

        /// <summary>
        /// Read only at each loop's while check, so clearing it ends a loop after any sleep or pass
        /// already under way.
        /// </summary>
        public bool IsAlive { get; set; }

        public void AddPrepareListener(IPrepareListener prepareListener)
        {
            this.prepareListeners.Add(prepareListener);
        }

        #endregion

        #region IPrepareListener Members

        public bool CanPrepareData
        {
            get { return true; }
        }

        /// <summary>
        /// CanPrepareData is always true here, so the guard does not return; listeners run in
        /// order, and an exception from one stops the rest and reaches the caller.
        /// </summary>
        public void PrepareData()
        {
            if(!this.CanPrepareData)
                return;
            foreach (var prepareListener in this.prepareListeners)
            {
                prepareListener.PrepareData();
            }
        }

        #endregion

        /// <summary>
        /// Builds the JSON body sent on each configuration check: misc_info carrying instance.id
        /// and application_config carrying result true. If building or serializing fails, the error
        /// is logged and an empty string is returned instead.
        /// </summary>
        private string GetConnectInfoPayload()
        {
            var connectInfo = string.Empty;
            try
            {
                var miscInfo = new Hashtable();
                miscInfo.Add("instance.id", this.agent.InstanceId);
                var appConfigInfo = new Hashtable();
                appConfigInfo.Add("result", true);
                var payload = new Hashtable();
                payload.Add("misc_info", miscInfo);
                payload.Add("application_config", appConfigInfo);
                connectInfo = JSONFormatter.Instance.ToJSON(payload);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("ex: {0}", e.ToString());
            }
            return connectInfo;
        }

        /// <summary>
        /// Meant to be run on its own thread. It blocks until IsAlive turns false; a failure in one
        /// pass is logged and the next pass still runs after the interval.
        /// </summary>
        public void CheckConfiguration(object param)
        {
            try
            {
                // A DummyAgent passed as the thread argument ends the method before the loop
                // starts.
                if (param is DummyAgent)
                    return;
                AgentLogger.Instance.Log.Debug("Exporter Configuration checking thread is started.");
                while (IsAlive)
                {
                    try
                    {
                    var connectInfo = GetConnectInfoPayload();
                    AgentLogger.Instance.Log.DebugFormat("Config payload: {0}", connectInfo);
                    // The config is read fresh on each pass, so connection settings changed by the
                    // server take effect on the next check.
                    var response = TraceProcessorConnector.Connect(agent.ConfigManager.GetCurrentConfig<IAgentConfig>(), connectInfo, null);
                    // A reply that is not a Hashtable becomes null here; the profiling and RUM
                    // handlers below skip a null map.
                    Hashtable responseMap = response as Hashtable;

                    // The server reply is applied before profiling and RUM handling, so the sleep
                    // at the end of the pass already uses any new ConfigCheckIntervalInSecs.
                    this.agent.ConfigManager.UpdateConfigFromServer(responseMap);
                    CheckOnDemandThreadProfiling(responseMap);
                    UpdateRealUserMonitorSnippet(responseMap);
                    #region updating log limiter


                    if (AgentLogger.Instance.Log.IsDebugEnabled)
                        AgentLogger.Instance.Log.Debug("Checking configuration with exporter.");

                    this.loglevelUpdateRule.Context["IsDataReceived"] = true;
                    loglevelUpdateRule.ExecuteRule();
                    #endregion
                    }
                    catch (Exception loopEx)
                    {
                        AgentLogger.Instance.Log.ErrorFormat("ex: {0}", loopEx.ToString());
                    }
                    // Outside the inner try, so a failed pass still waits; with
                    // ConfigCheckIntervalInSecs of 60 this sleeps 60000 ms before IsAlive is
                    // checked again.
                    Thread.Sleep(agent.ConfigManager.GetCurrentConfig<IAgentConfig>().ConfigCheckIntervalInSecs * 1000);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("ex: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Acts only when the reply holds the webtransaction.rum.snippet key; an empty or null
        /// value is still passed to the agent and is logged as empty, and a non-string value throws
        /// on the cast and is logged.
        /// </summary>
        private void UpdateRealUserMonitorSnippet(Hashtable responseMap)
        {
            var snippetValue = string.Empty;
            try
            {
                if (responseMap != null)
                {
                    var containsRum = false;
                    if (responseMap.ContainsKey("webtransaction.rum.snippet"))
                    {
                        containsRum = true;
                        snippetValue = (string)responseMap["webtransaction.rum.snippet"];
                    }

                    if (agent != null & containsRum)
                    {
                        AgentLogger.Instance.Log.Info("Web RUM Snippet Key received.");
                        var message = String.Format("Web RUM Script is {0}.", string.IsNullOrEmpty(snippetValue) ? "empty" : "not empty");
                        AgentLogger.Instance.Log.Info(message);
                        agent.UpdateRealUserMonitorSnippet(snippetValue);
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception reading run snippet. {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Starts on-demand profiling when the reply carries thread.profile.duration, which is
        /// given in minutes and passed on in seconds, so 5 becomes 300. A value Convert.ToInt32
        /// cannot convert is logged and profiling is not started.
        /// </summary>
        private void CheckOnDemandThreadProfiling(Hashtable responseMap)
        {
            try
            {
                if (responseMap != null && responseMap["thread.profile.duration"] != null)
                {
                    var durationInMins = Convert.ToInt32(responseMap["thread.profile.duration"]);
                    if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Thread Profiler Duration : {0}", responseMap["thread.profile.duration"]);
                    var durationInSeconds = durationInMins * 60;
                    agent.ThreadProfilingService.StartOnDemandProfiling(durationInSeconds);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        public void PrepareAndSend(object param)
        {
            try
            {
                // Same DummyAgent early exit as CheckConfiguration; otherwise the initial delay
                // runs once before the loop.
                if (param is DummyAgent)
                    return;
                Thread.Sleep(this.initialDelay);

                while (IsAlive)
                {
                    // Each pass sleeps first, reading TrackMetricInterval from the current config
                    // as milliseconds, so the first send comes after initialDelay plus one
                    // interval.
                    Thread.Sleep((int)((ISequenceTrackConfig)agent.ConfigManager.GetCurrentConfig<IAgentConfig>()).TrackMetricInterval);
                    try
                    {
                    // Application data is tracked and cleared first, then metrics, then sequences;
                    // an exception in SendMetrics skips sending sequences for that pass.
                    CollectApplicationData();
                    this.SendMetrics(param);
                    this.SendSequences(param);

                    // When the optimisation flag is set, a full garbage collection is forced after
                    // each send.
                    if (((IAgentPreformanceConfig)agent.ConfigManager.GetCurrentConfig<IAgentConfig>()).EnableMetricTraceCollectionOptimisation)
                    {
                        GC.Collect();
                    }
                    // The Apdex threshold is pushed to MetricsController on every pass, so a
                    // change to ApdexT applies from the next pass.
                    MetricsController.SetApdexThreshold(((IAgentSettingsConfig)agent.ConfigManager.GetCurrentConfig<IAgentConfig>()).ApdexT);
                    if (AgentLogger.Instance.Log.IsDebugEnabled)
                        AgentLogger.Instance.Log.Debug("prepare and send finished...");

                    this.loglevelUpdateRule.Context["IsDataReceived"] = true;
                    loglevelUpdateRule.ExecuteRule();                    
                    }
                    catch (Exception loopEx)
                    {
                        AgentLogger.Instance.Log.ErrorFormat("ex: {0}", loopEx.ToString());
                    }
                }
                // Reached only after IsAlive turns false.
                AgentLogger.Instance.Log.Warn("Prepare and send finished. Metrics will not be sent from agent.");
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("ex: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Tracks the application parameters and then clears them, once per PrepareAndSend pass;
        /// failures are logged and the send steps still run.
        /// </summary>
        private void CollectApplicationData()
        {
            try
            {
                if (agent!=null)
                {
                    agent.AgentManager.ApplicationDataManager.TrackAppParameter();
                    agent.AgentManager.ApplicationDataManager.Clear();
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}",e.ToString());
            }
        }

        private void WaitCallback(object state)
        {
        }

        /// <summary>
        /// Sends the sequence track manager only when the communication service is an ISender and
        /// the manager reports CanCommunicate; the manager is cleared in every case, so tracks not
        /// sent this pass are discarded.
        /// </summary>
        private void SendSequences(object param)
        {
            if (agent != null)
            {
                if (agent.CommunicationService is ISender)
                {
                    if (agent.AgentManager.SeqeunceTrackManager.CanCommunicate)
                    {
                        (agent.CommunicationService as ISender).Send(agent.AgentManager.SeqeunceTrackManager, param);
                    }
                }
                agent.AgentManager.SeqeunceTrackManager.Clear();
            }
        }

        private void SendMetrics(Object param)
        {
            // Takes the metric manager whose data is to be sent from MetricsController, then waits
            // WAIT_TIME before sending it.
            IMetricManager metricManager = MetricsController.ChangeMetricManager();
            //we need to wait until metricmanager.currentGroup is cleared.
            System.Threading.Thread.Sleep(WAIT_TIME);
            if (agent != null)
            {
                if (agent.CommunicationService is ISender)
                {
                    {
                        (agent.CommunicationService as ISender).Send(metricManager, param);
                    }
                }
            }

            // Cleared whether or not it was sent, so when the communication service is not an
            // ISender the collected metrics are dropped.
            metricManager.Clear();
        }

        /// <summary>
        /// Forwards a single exception straight to the sender with no batching; nothing happens if
        /// the communication service is not an ISender.
        /// </summary>
        public void SendException(IException exception, object param)
        {
            if (agent!= null)
            {
                if (agent.CommunicationService is ISender)
                {
                    (agent.CommunicationService as ISender).SendException(exception, param);
                }
            }
        }

        #region IService Members

        public void Start(object agent)
        {
            // Must be set before the CheckConfiguration and PrepareAndSend threads reach their
            // loop check, or they exit without running a pass.
            IsAlive = true;
            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat("AgentService started");
        }

        public void Stop(object agent)
        {
            // The loops see this only at their next check, so a pass or sleep already under way
            // still completes; listeners are dropped here, so later PrepareData calls reach none.
            IsAlive = false;
            this.prepareListeners.Clear();
            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat("AgentService stopped");
        }
        public void Clear()
        {
            // Asks every listener to clear its own data but keeps them all registered, unlike
            // Stop.
            this.prepareListeners.ForEach(prepareListener => prepareListener.Clear());
        }
        #endregion

        private void SequenceServiceSequenceFinished(Object sender, EventArgs e)
        {
            if (agent is DummyAgent)
            {
            }
        }
    }
}
