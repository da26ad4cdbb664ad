/*
 * Describes the per-instance agent manager. It exposes identity and runtime facts, configuration
 * and communication handles, lifecycle calls, and events for updates, configuration refresh and
 * connection. It also runs jobs through IJobExecuter. Its UpdateThreadProfilingData,
 * UpdateExceptionData and UpdateRUMData methods each take an AgentIdentifier, the same type the
 * IDotNetAgentService operations receive.
 */
using System;
using System.Collections;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Services;

namespace DotNetAgent.BasicTypes.Managers
{
    public interface IAgentInstanceManager : IJobExecuter {

        string InstanceId { get; }
        string RealUserMonitorSnippet { get; }

        /// <summary>
        /// The only settable property here, so callers can both raise and clear this flag.
        /// </summary>
        bool IsNewWebRUMSnippetReceived { get; set; }


        string AgentName { get; }
        string AgentRawName { get; }

        ApplicationType ApplicationType { get; }
        string DotNetVersion { get; }

        
        bool IsInitialized { get; }
        IConfigurationManager ConfigManager { get; }

        IAgentInstanceCommunicationService CommunicationService { get; }

        void Initialize();

        void UpdateAgentIdentifier(AgentIdentifier agentId);

        void UpdateAgentContainer(IAgentContainer agentContainer);

        void ShutdownManager();

        event EventHandler<UpdateEventArgs> UpdateAvailable;
        event EventHandler<UpdateEventArgs> UpdateCancelled;
        event EventHandler<System.EventArgs> ConfigRefreshed;

        event EventHandler<System.EventArgs> Connected;

        IUpdateInfo UpdateInfo { get; }

        void UpdateThreadProfilingData(AgentIdentifier id);

        void UpdateExceptionData(AgentIdentifier id);

        void UpdateRUMData(AgentIdentifier id);

        /// <summary>
        /// Returns an untyped Hashtable, so callers cast keys and values themselves.
        /// </summary>
        Hashtable GetResponseData();
    }
}
