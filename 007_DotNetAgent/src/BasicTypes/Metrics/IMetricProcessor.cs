/*
 * Accepts a transaction for metric processing.
 */
using DotNetAgent.BasicTypes.Sequences;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IMetricProcessor
    {
        void SendToMetricProcessor(ITransaction transaction);
    }
}
