/*
 * Exposes an integer sampling multiplier and accepts new multiplier values as a Hashtable.
 */
namespace DotNetAgent.BasicTypes.Config
{
    using System.Collections;

    public interface IAgentConfigMultiplier
    {
        int SamplingFactorMultiplier { get; }

        void UpdateMultiplier(Hashtable multiplierMap);
    }
}
