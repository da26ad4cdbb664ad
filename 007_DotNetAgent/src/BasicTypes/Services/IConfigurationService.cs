/*
 * A startable service with a call to refresh configuration.
 */
namespace DotNetAgent.BasicTypes.Services
{
    public interface IConfigurationService :IService
    {

        void RefreshConfiguration();
        
    }
}
