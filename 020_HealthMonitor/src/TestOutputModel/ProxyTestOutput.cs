/*
 * Boolean output for proxy tests. It has no TypeAttribute, so the container's assembly scan gives
 * it no key.
 */
using HealthMonitor.Interfaces;

namespace HealthMonitor.TestOutputModel
{
    public class ProxyTestOutput : BaseTestCaseOutput<bool>
    {
        public ProxyTestOutput(bool result, IException exception = null, object data = null) : base(result, exception, data)
        {
        }        
    }
}
