/*
 * The JSON reply all agent service operations return: a result string and an instance id.
 */
using System.Runtime.Serialization;

namespace DotNetAgent.AgentService.Models
{
    [DataContract]
    public class ServiceResponseData
    {

        [DataMember]
        public string ResultData { get; set; }

        [DataMember]
        public string InstanceId { get; set; }
    }
}
