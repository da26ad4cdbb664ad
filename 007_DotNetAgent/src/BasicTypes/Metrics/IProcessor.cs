/*
 * Runs processing against an agent config and exposes a settable finished flag.
 */
using DotNetAgent.BasicTypes.Config;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IProcessor
    {
        void Process(IAgentConfig config);
        
        bool ProcessFinished { get; set; }
    }
}
