/*
 * Tells whether a transaction's trace can be dropped, exposes the next collection time in minutes
 * and can be cleared.
 */
using DotNetAgent.BasicTypes.Config;

namespace DotNetAgent.BasicTypes.Sequences
{
    public interface ITraceDropper
    {
        void Clear();
        bool CanDropTrace(ITransaction transaction, IConfigurationManager configManager);

        double NextSameTraceCollectTimeInMins { get;  }
    }
}
