/*
 * Holds the identity an agent sends during identification as a data contract in which every
 * property is a serialized data member. Clear resets the per-connection fields, ToString gives a
 * colon-separated summary, and Clone makes a field-by-field copy.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using DotNetAgent.BasicTypes.Communication;

namespace DotNetAgent.BasicTypes
{
	/// <summary>
	/// This class represent the data provided during the agent identification phase.
	/// </summary>
    [DataContract]
    public class AgentIdentifier : IAgentIdentifier, ICloneable
	{
        #region IAgentIdentifier Properties
        /// <summary>
        /// Each [DataMember] property with no explicit name is serialized under its property name
        /// by data contract serializers, so renaming a property changes the serialized member name.
        /// </summary>
        [DataMember]
        public int ProcessId { get; set; }
        [DataMember]
        public int ThreadId { get; set; }
        [DataMember]
        public Guid AgentUniqueId { get; set; }

        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string InstanceId { get; set; }

        [DataMember]
        public string StringData { get; set; }
        [DataMember]
        public string Operation { get; set; }

        [DataMember]
        public string ApplicationPath { get; set; }

        [DataMember]
        public ApplicationType ApplicationType { get; set; }

        [DataMember]
        public bool IsAPMEnabled { get; set; }
        /// <summary>
        /// Version of .NET Framework
        /// </summary>
        [DataMember]
        public string DotNetVersion { get; set; }
        #endregion

        #region IAgentIdentifier methods
        /// <summary>
        /// Resets only Operation, AgentUniqueId, StringData and InstanceId to empty values and
        /// ApplicationType to DOTNET. ProcessId, ThreadId, Name, ApplicationPath, IsAPMEnabled and
        /// DotNetVersion keep their values.
        /// </summary>
        public void Clear()
		{
			Operation = string.Empty;
			AgentUniqueId = Guid.Empty;
			StringData = string.Empty;
			InstanceId = string.Empty;
            ApplicationType = ApplicationType.DOTNET;
		}
        public override string ToString()
        {
            // Produces ProcessId:ThreadId:AgentUniqueId:Name:InstanceId, for example
            // 1200:7:<guid>:web:inst1. A null Name or InstanceId appends nothing and leaves the
            // colons in place.
            StringBuilder sb = new StringBuilder();
            sb.Append(ProcessId.ToString()).Append(':')
              .Append(ThreadId.ToString()).Append(':')
              .Append(AgentUniqueId.ToString()).Append(':')
              .Append(this.Name).Append(':')
              .Append(this.InstanceId);
            return sb.ToString();
        }
        /// <summary>
        /// Every field is copied. The strings are shared references, which is harmless because
        /// strings are immutable.
        /// </summary>
        public object Clone()
        {
            // Each of the eleven properties declared in the class is assigned below, so a property
            // added to the class must also be added here or the copy will carry its default.
            var clone = new AgentIdentifier();
            clone.AgentUniqueId = this.AgentUniqueId;
            clone.Name = this.Name;
            clone.Operation = this.Operation;
            clone.ProcessId = this.ProcessId;
            clone.ThreadId = this.ThreadId;
            clone.StringData = this.StringData;
            clone.InstanceId = this.InstanceId;
            clone.ApplicationPath = this.ApplicationPath;
            clone.ApplicationType = this.ApplicationType;
            clone.DotNetVersion = this.DotNetVersion;
            clone.IsAPMEnabled = this.IsAPMEnabled;
            return clone;
        }
        #endregion
    }
}
