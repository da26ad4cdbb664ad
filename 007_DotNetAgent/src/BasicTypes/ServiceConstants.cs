using System;

namespace DotNetAgent.BasicTypes
{
    /// <summary>
    /// Constants for Service module
    /// </summary>
    public class ServiceConstants
    {
        /// <summary>
        /// Named pipe address on the local machine; the service and its clients must use the same
        /// string to find each other.
        /// </summary>
        public const string CONNECTION_ADDRESS = "net.pipe://localhost/DotNetAgentService";
        ///  to avoid UnauthorizedAccessException during init of NamedPipeServer on .NET Core
        public const string CONNECTION_ADDRESS_NETCORE = "http://localhost/DotNetAgentService";
        /// <summary>
        /// Not used for connection address, used only to build http connect url
        /// </summary>
        public const string CONNECTION_HOST = "http://localhost";
        /// <summary>
        /// Service name, used together with SERVICE_PORT (default 8000) to build the http connect
        /// url.
        /// </summary>
        public const string SERVICE_NAME = "AgentService";
        public const string SERVICE_PORT = "service.port";
        public const int SERVICE_PORT_DV = 8000;

        /// <summary>
        /// Windows Event Log Source string for .Net_agent service module
        /// </summary>
        public const string EVENT_LOG_NAME = ".Net_agent_calterio";
        /// <summary>
        /// Windows Event Log Source string for client side log of .Net_agent 
        /// </summary>
        public const string EVENT_LOG_NAME_LOG = ".Net_agent_calterio_log";
        /// <summary>
        /// Actual name of the windows service (network service)
        /// </summary>
        public const string WINDOWS_SERVICE_NAME = ".net_agent_service";
        /// <summary>
        /// Separate pipe address for the update service, so update traffic does not share the main
        /// agent endpoint.
        /// </summary>
        public const string UPDATE_CONNECTION_ADDRESS = "net.pipe://localhost/DotNetAgentUpdateService";

        /// <summary>
        /// Service connection url fro updater
        /// </summary>
        public const string UPDATE_CONNECTION_HOST_ADDRESS = "http://localhost:8001/AgentService";
    }
}
