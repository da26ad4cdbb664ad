/*
 * Per-process agent contract. It carries identity (process, thread, unique id, application names,
 * paths and type), the manager, config manager and services, lifecycle calls, and values received
 * later such as instance id, app id and real user monitor snippet. Initialize takes the unique id,
 * while the start, stop, enable, disable and connect calls take nothing.
 */
namespace DotNetAgent.BasicTypes
{
    using DotNetAgent.BasicTypes.Communication;
    using DotNetAgent.BasicTypes.Config;
    using DotNetAgent.BasicTypes.Managers;
    using DotNetAgent.BasicTypes.Services;
    using System;
    using System.Collections.Generic;

    public interface IAgent
    {
        int ProcessId { get; }

        int ThreadId { get; }

        Guid AgentUniqueId { get; }

        string ApplicationName { get; }

        string IISApplicationPath { get; }

        string IISApplicationPool { get; }

        string ServerMonitorKey { get; }

        string IISMonitorKey { get; }

        string ProcessRuleName { get; }

        string ProcessUID { get; }

        string AutoProfilerVersion { get; }

        string OperatorVersion { get; }

        ApplicationType ApplicationType { get; }

        IAgentManager AgentManager { get; }

        IConfigurationManager ConfigManager { get; }

        IAgentService AgentService { get; }

        /// <summary>
        /// Name spelled as declared; callers must use this exact spelling.
        /// </summary>
        ISequenceTrackService SeqeunceTrackService { get; }

        IMetricDataService TrackMetricDataService { get; }

        /// <summary>
        /// Qualified with AllTraces because only the parent namespaces are imported here.
        /// </summary>
        AllTraces.ITraceProcessorService TraceProcessorService { get; }

        IThreadProfilingService ThreadProfilingService { get; }

        IAgentCommunicationService CommunicationService { get; }

        IPerformanceMonitorService PerformanceMonitorService { get; }

        /// <summary>
        /// The only lifecycle call that takes an argument; the Guid it receives is the one
        /// AgentUniqueId exposes.
        /// </summary>
        void Initialize(Guid agentUniqueId);

        /// <summary>
        /// Takes any IService, while the typed service properties above are read-only, so this is
        /// the declared way to register a service.
        /// </summary>
        void AddService(IService service);

        void StartAgent();

        void StopAgent();

        void DisableAgent();

        void EnableAgent();

        void Connect();

        /// <summary>
        /// Takes untyped data, so the implementation decides what kind of object it accepts.
        /// </summary>
        void CreateModule(object data);

        /// <summary>
        /// With UpdateAppId and UpdateRealUserMonitorSnippet, the only declared way to change
        /// InstanceId, AppId and RealUserMonitorSnippet, which are read-only below.
        /// </summary>
        void UpdateInstanceId(string instanceId);

        void UpdateAppId(string appId);

        void UpdateRealUserMonitorSnippet(string realUserMonitorSnippet);

        /// <summary>
        /// Read-only state that DisableAgent and EnableAgent are the declared way to toggle.
        /// </summary>
        bool IsAgentEnabled { get; }

        string InstanceId { get; }

        string AppId { get; }

        string RealUserMonitorSnippet { get; }

        string ApplicationPath { get; }

        Dictionary<string, object> ConnectInfoMap { get; }

        /// <summary>
        /// Replaces the map that ConnectInfoMap exposes; both use Dictionary of string to object.
        /// </summary>
        void UpdateConnectInfoMap(Dictionary<string, object> connectInfoMap);
    }
}
