/*
 * A service exposing the sequence track manager and taking transactions through FinishSequence.
 */
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;

namespace DotNetAgent.BasicTypes.Services
{
    public interface ISequenceTrackService : IService
    {
        ISequenceTrackManager SequenceTrackManager { get; }

        void FinishSequence(ITransaction processor);
    }
}
