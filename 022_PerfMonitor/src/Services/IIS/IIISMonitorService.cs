using PerfMonitor.Services;
using WebServerManager;
using WebServerManager.Interface;
using WebServerManager.Model;

namespace PerfMonitor.Services.IIS
{
    /// <summary>
    /// IIS operations on top of the general monitor service; lookups take an application instance
    /// name.
    /// </summary>
    public interface IIISMonitorService : IPerformanceMonitorService
    {
        /// <summary>
        /// Record data per each instance.
        /// </summary>
        /// <param name="instanceName">Represents IIS application name. If null, it will collect data with whole list.</param>
        /// <returns>True if success.</returns>
        bool RecordData(string instanceName);

        /// <summary>
        /// Exports the collected data for one application instance.
        /// </summary>
        string Export(string instanceName);

        /// <summary>
        /// Exports the configuration of every application found on the server.
        /// </summary>
        string ExportConfig();

        /// <summary>
        /// Returns the app pool instance.
        /// </summary>
        /// <param name="instanceName">instance name.</param>
        /// <returns>app pool instance.</returns>
        IApplicationPool GetAppPool(string instanceName);

        /// <summary>
        /// Returns the instance of application.
        /// </summary>
        /// <param name="instanceName">instance name.</param>
        /// <returns>application instance.</returns>
        ApplicationModel GetApplication(string instanceName);

        /// <summary>
        /// Returns the instance of site.
        /// </summary>
        /// <param name="instanceName">instance name.</param>
        /// <returns>Site instance.</returns>
        SiteModel GetSite(string instanceName);

        /// <summary>
        /// Gets the IIS running status.
        /// </summary>
        /// <returns>Returns the status if IIS running or not.</returns>
        int GetStatus();
    }
}
