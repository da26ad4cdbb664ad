using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using DotNetAgent.AgentService.Models;

namespace DotNetAgent.AgentService
{
    /// <summary>
    /// JSON over HTTP POST contract for monitored applications; every operation takes the same
    /// AgentId body and returns ServiceResponseData, so changing either type changes all five
    /// endpoints.
    /// </summary>
    [ServiceContract]
    public interface IDotNetCoreAgentService
    {
        //POST is used to pass extra set of arguments.
        [OperationContract]
        [WebInvoke(Method = "POST",
            UriTemplate = "StartAgentServiceCore",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        ServiceResponseData StartAgentServiceCore(AgentId jsonData);

        //POST is used to pass extra set of arguments.
        [OperationContract]
        [WebInvoke(Method = "POST",
            UriTemplate = "CheckConfigurationCore",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        ServiceResponseData CheckConfigurationCore(AgentId jsonData);

        //POST is used to pass extra set of arguments.
        [OperationContract]
        [WebInvoke(Method = "POST",
            UriTemplate = "SendAgentIdCore",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        ServiceResponseData SendAgentIdCore(AgentId jsonData);

        //POST is used to pass extra set of arguments.
        [OperationContract]
        [WebInvoke(Method = "POST",
            UriTemplate = "SendRUMDataCore",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        ServiceResponseData SendRUMDataCore(AgentId jsonData);

        //POST is used to pass extra set of arguments.
        [OperationContract]
        [WebInvoke(Method = "POST",
            UriTemplate = "SendExceptionCore",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        ServiceResponseData SendExceptionCore(AgentId jsonData);

    }
}
