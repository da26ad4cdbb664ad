/*
 * Identity record for one agent: process and thread ids, operation, unique id, name, instance id,
 * path, application type, APM flag and .NET version, with Clear to reset it.
 */
namespace DotNetAgent.BasicTypes
{
    using DotNetAgent.BasicTypes.Communication;
    using System;
    using System.Runtime.Serialization;

    public interface IAgentIdentifier
    {
        /// <summary>
        /// Attributes on interface members are not inherited by the members that implement them, so
        /// an implementing class needs its own DataMember marks for DataContractSerializer to
        /// include them.
        /// </summary>
        [DataMember]
        int ProcessId { get; set; }

        [DataMember]
        int ThreadId { get; set; }

        [DataMember]
        string Operation { get; set; }

        [DataMember]
        Guid AgentUniqueId { get; set; }

        [DataMember]
        string Name { get; set; }

        [DataMember]
        string InstanceId { get; set; }

        /// <summary>
        /// Read-only here, unlike the other identity fields.
        /// </summary>
        [DataMember]
        string ApplicationPath { get; }

        [DataMember]
        ApplicationType ApplicationType { get; set; }

        [DataMember]
        bool IsAPMEnabled { get; set; }

        [DataMember]
        string DotNetVersion { get; set; }

        void Clear();
    }
}
