/*
 * Resolves a service by name through FactoryBase's attribute registry, and falls back to a new
 * PerformanceMonitorService when the name is unknown or construction fails.
 */
namespace PerfMonitor.Services
{
    // Factory class for performance monitoring service instance
    public class PerfMonServiceFactory : FactoryBase<IPerformanceMonitorService, PerfMonServiceAttribute>
    {
        public static IPerformanceMonitorService GetService(string serviceName)
        {
            var instance = GetInstance(serviceName);
            if (instance == null)
            {
                instance = new PerformanceMonitorService();
            }

            return instance;
        }
    }
}
