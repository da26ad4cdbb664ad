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
            if (DotNetAgent.Instance != null)
            {
                return DotNetAgent.Instance.RealUserMonitorSnippet;
            }
            return null;
        }
    }
}
