/*
 * A startable service whose FinishSequence takes an ITransaction.
 */
using DotNetAgent.BasicTypes.Sequences;

namespace DotNetAgent.BasicTypes.Services
{
    public interface IMetricDataService : IService
    {
       void FinishSequence(ITransaction processor);
    }
}
