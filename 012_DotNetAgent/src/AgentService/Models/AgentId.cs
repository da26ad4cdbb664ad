/*
 * Carries the JSON request body that all five operations of the agent service interface accept;
 * data-contract serialization reads and writes only the members marked as data members.
 */
using System;
using System.Runtime.Serialization;

using DotNetAgent.BasicTypes.Communication;

namespace DotNetAgent.AgentService.Models
{
    [DataContract]
    public class AgentId
    {
        [DataMember]
        public int ProcessId { get; set; }

        [DataMember]
        public int ThreadId { get; set; }

        [DataMember]
        public string StringData { get; set; }

        [DataMember]
        public string Operation { get; set; }

        [DataMember]
        public System.Guid AgentUniqueId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string InstanceId { get; set; }

        [DataMember]
        public string ApplicationPath { get; set; }

        /// <summary>
        /// ApplicationType is a type from the imported communication namespace, which is why that
        /// using directive is present.
        /// </summary>
        [DataMember]
        public ApplicationType ApplicationType { get; set; }

        [DataMember]
        public bool IsAPMEnabled { get; set; }

        [DataMember]
        public string DotNetVersion { get; set; }
    }
}
