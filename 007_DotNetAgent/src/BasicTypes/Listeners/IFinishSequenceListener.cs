/*
 * Callback that is handed an IProcessor when a sequence finishes.
 */
using DotNetAgent.BasicTypes.Metrics;

namespace DotNetAgent.BasicTypes.Listeners
{
    public interface IFinishSequenceListener
    {
        void FinishSequence(IProcessor processor);
    }
}
