/*
 * Compares agent identifiers on process id, thread id and agent unique id together; hashing goes
 * to the identifier's own GetHashCode.
 */
using System.Collections.Generic;

namespace DotAgentService
{
    class AgentIdEqualityComparer : EqualityComparer<DotNetAgent.BasicTypes.AgentIdentifier>
    {
        public override bool Equals(DotNetAgent.BasicTypes.AgentIdentifier x, DotNetAgent.BasicTypes.AgentIdentifier y)
        {
            return x.ProcessId == y.ProcessId &&
            x.ThreadId == y.ThreadId &&
            x.AgentUniqueId == y.AgentUniqueId;
        }

        public override int GetHashCode(DotNetAgent.BasicTypes.AgentIdentifier obj)
        {
            return obj.GetHashCode();
        }
    }
}
