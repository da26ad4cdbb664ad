/*
 * Stores and looks up sequence tracks by name, tells through CanDropTrace whether a transaction's
 * trace may be dropped, and exposes a count as STCount.
 */
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.Sequences;

namespace DotNetAgent.BasicTypes.Managers
{
    public interface ISequenceTrackManager :IAgentCommunicator
    {
        ISequenceTrack GetSequenceTrack(string sequenceName);

        void StoreSequenceTrack(string seqName, ISequenceTrack seqTrack, IConfigurationManager configManager);
        int STCount { get; }
        bool CanDropTrace(ITransaction transaction, IConfigurationManager configManager, out double nextTraceCollectTimeInMins);
        
    }
}
