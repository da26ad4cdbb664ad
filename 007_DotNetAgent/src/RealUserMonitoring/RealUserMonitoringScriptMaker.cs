/*
 * Returns the agent's real-user-monitoring snippet from the agent singleton, or null when no agent
 * instance exists.
 */
using DotNetAgent;

namespace DotNetAgent.RealUserMonitoring
{
    public class RealUserMonitoringScriptMaker
    {
        public RealUserMonitoringScriptMaker()
        {
        }

        public string GetScriptBlock()
        {
            if (Agent.Instance != null)
            {
                return Agent.Instance.RealUserMonitorSnippet;
            }
            return null;
        }
    }
}
