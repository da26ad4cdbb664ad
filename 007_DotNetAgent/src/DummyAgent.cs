/*
 * Implements IAgent as a disabled agent that does nothing. Every method body is empty and every
 * property returns a fixed value, so code holding it can run without a live agent. Every service
 * and manager property returns null, so callers must check for null or IsAgentEnabled before using
 * them.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Services;
using System;
using System.Collections.Concurrent;
using DotNetAgent.BasicTypes.AllTraces;
using DotNetAgent.BasicTypes.Communication;

namespace DotNetAgent
{
    public class DummyAgent : IAgent, IDummyAgent
    {
        /// <summary>
        /// Process and thread ids are fixed at int.MinValue, and AgentUniqueId is always
        /// Guid.Empty.
        /// </summary>
        public int ProcessId { get { return int.MinValue; } }

        public int ThreadId { get { return int.MinValue; } }

        public Guid AgentUniqueId { get { return Guid.Empty; } }

        /// <summary>
        /// Returning false lets callers that test IsAgentEnabled, as the HTTP module's request
        /// handlers do, return before they touch any of the null services below.
        /// </summary>
        public bool IsAgentEnabled { get { return false; } }

        /// <summary>
        /// The module's Error handler also returns early when AgentManager is null.
        /// </summary>
        public IAgentManager AgentManager { get { return null; } }

        public IConfigurationManager ConfigManager { get { return null; } }

        public IAgentService AgentService { get { return null; } }

        public ISequenceTrackService SeqeunceTrackService { get { return null; } }

        public IMetricDataService TrackMetricDataService { get { return null; } }

        public ITraceProcessorService TraceProcessorService { get { return null; } }

        public IAgentCommunicationService CommunicationService { get { return null; } }

        public IPerformanceMonitorService PerformanceMonitorService { get { return null; } }

        public ApplicationType ApplicationType { get { return ApplicationType.DOTNET; } }

        public string ApplicationName { get { return "Dummy"; } }

        public string IISApplicationPath { get { return "Dummy"; } }

        public string IISApplicationPool { get { return "Dummy"; } }

        public string ServerMonitorKey { get { return "Dummy"; } }

        public string IISMonitorKey { get { return "Dummy"; } }

        public void Initialize(Guid agentUniqueId)
        {
        }

        public void AddService(IService service)
        {
        }

        public void StartAgent()
        {
        }

        public void StopAgent()
        {
        }

        public void DisableAgent()
        {
        }

        public void EnableAgent()
        {
        }

        public void Connect()
        {
        }

        public void OnBeginJoinPoint(object data)
        {
        }

        public void OnEndJoinPoint(object data)
        {
        }

        public void CreateModule(object data)
        {
        }

        /// <summary>
        /// These return empty rather than "Dummy", so a check such as string.IsNullOrEmpty on
        /// RealUserMonitorSnippet treats the value as absent, which is how the module skips script
        /// injection.
        /// </summary>
        public string InstanceId { get { return string.Empty; } }

        public string AppId { get { return string.Empty; } }

        public string RealUserMonitorSnippet { get { return string.Empty; } }

        /// <summary>
        /// The Update methods discard their input, so InstanceId, AppId, RealUserMonitorSnippet and
        /// ConnectInfoMap keep returning the same fixed values after any update.
        /// </summary>
        public void UpdateInstanceId(string instanceId)
        {

        }

        public void UpdateAppId(string appId)
        {

        }

        public void UpdateRealUserMonitorSnippet(string realUserMonitorSnippet)
        {

        }

        public void UpdateConnectInfoMap(System.Collections.Generic.Dictionary<string, object> connectInfoMap)
        {

        }

        public string ApplicationPath { get { return string.Empty; } }

        public BasicTypes.Services.IThreadProfilingService ThreadProfilingService { get { return null; } }

        /// <summary>
        /// This returns null rather than an empty dictionary, so callers that enumerate it must
        /// check first.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> ConnectInfoMap { get { return null; } }

        public string ProcessRuleName { get { return "Dummy"; } }

        public string ProcessUID { get { return "Dummy"; } }

        public string AutoProfilerVersion { get { return string.Empty; } }

        public string OperatorVersion { get { return string.Empty; } }
    }
}
