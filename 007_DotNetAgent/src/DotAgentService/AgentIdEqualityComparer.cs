/*
 * Treats two agent identifiers as equal when process id, thread id and unique id all match;
 * hashing uses the identifier's own GetHashCode.
 */
using System.Collections.Generic;
using System.IO.Pipes;

namespace DotAgentService
{
	internal class AgentIdEqualityComparer : EqualityComparer<DotNetAgent.BasicTypes.AgentIdentifier>
	{
		public override bool Equals(DotNetAgent.BasicTypes.AgentIdentifier x, DotNetAgent.BasicTypes.AgentIdentifier y)
		{
			return x.ProcessId == y.ProcessId && x.ThreadId == y.ThreadId && x.AgentUniqueId == y.AgentUniqueId;
		}

		public override int GetHashCode(DotNetAgent.BasicTypes.AgentIdentifier obj)
		{
			return obj.GetHashCode();
		}
	}
}
