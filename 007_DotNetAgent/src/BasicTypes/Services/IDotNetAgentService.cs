/*
 * WCF service contract: members marked OperationContract are exposed as remote operations,
 * including the two property getters, while InitializeService is not marked and can only be called
 * locally.
 */
using System.ServiceModel;
using DotNetAgent.BasicTypes.Communication;


namespace DotNetAgent.BasicTypes.Services
{
    [ServiceContract]
    public interface IDotNetAgentService
    {                

        [OperationContract]
        ServiceResult SendAgentId(AgentIdentifier id);

        [OperationContract]
        ServiceResult SendThreadData(AgentIdentifier id);

        [OperationContract]
        ServiceResult SendException(AgentIdentifier id);

        [OperationContract]
        ServiceResult StartAgentService(AgentIdentifier id);

        /// <summary>
        /// Returns void, so callers get no ServiceResult back when stopping.
        /// </summary>
        [OperationContract]
        void StopAgentService(AgentIdentifier id);

        [OperationContract]
        ServiceResult CheckConfiguration(string agentName);

        string ConfigFile { [OperationContract]get; }

        bool IsConnectionSucessful
        {
            [OperationContract]get; 
        
        }

        void InitializeService(string configFile);

        
    }
}
