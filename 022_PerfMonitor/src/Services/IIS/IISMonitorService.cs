/*
 * Monitors IIS through an IISMetricManager held in the inherited metricManager field, adding
 * per-application recording and lookups of applications, sites and app pools. Start normalizes any
 * configuration into an IISMonServiceConfig before the base start. InitializeMetricManager reads
 * that config together with the inherited configDict to set app filters, host name and the
 * instance limit. With smart filtering on, the filters the manager settles on are written back as
 * JSON to the monitor config file. The recording paths swallow exceptions and report failure as
 * false, while ExportConfig returns an empty string instead.
 */
namespace PerfMonitor.Services.IIS
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using PerfMonitor.Interfaces;
    using PerfMonitor.Model;
    using WebServerManager;
    using WebServerManager.Interface;
    using WebServerManager.Model;

    /// <summary>
    /// Marks this service with the name "IIS".
    /// </summary>
    [PerfMonService("IIS")]
    public class IISMonitorService : PerformanceMonitorService, IIISMonitorService
    {
        /// <summary>
        /// Assigned only in Start and always an IISMonServiceConfig, so MonitorsMaxLength and
        /// MonitorConfigFile can be read without a cast.
        /// </summary>
        IISMonServiceConfig config;

        public IISMonitorService() 
        { 
        }

        /// <summary>
        /// Starts the IIS monitoring with the given configuration.
        /// </summary>
        /// <param name="config">The config.</param>
        /// <returns>True if success.</returns>
        public override bool Start(PerfMonServiceConfig config)
        {
            // An IISMonServiceConfig is used as is, keeping its MonitorsMaxLength.
            if (config is IISMonServiceConfig)
            {
                this.config = config as IISMonServiceConfig;
            }
            else
            {
                // A plain config is copied into a new IISMonServiceConfig with no app cap; its
                // MonitorConfigFile falls back to "iis.conf" when null, and CollectionInterval and
                // ExportFormat are carried over through their internal setters.
                this.config = new IISMonServiceConfig(config.MetricsConfigFile, config.ReplacePatterns, config.HostName, config.MonitorConfigFile, null)
                {
                    CollectionInterval = config.CollectionInterval,
                    ExportFormat = config.ExportFormat
                };
            }

            // InitializeMetricManager dereferences this.config, so it has to be assigned here
            // before any call to it.
            return base.Start(this.config);
        }

        /// <summary>
        /// Records data.
        /// </summary>
        public override bool RecordData()
        {
            // RecordIISData swallows its own exceptions, so base.RecordData still runs if the IIS
            // step fails.
            this.RecordIISData();
            return base.RecordData();
        }

        /// <summary>
        /// Record data per each instance.
        /// </summary>
        /// <param name="instanceName">Represents IIS application name. If null, it will collect data with whole list.</param>
        /// <returns>True if success.</returns>
        public bool RecordData(string instanceName)
        {
            bool bRet = false;
            try
            {
                // Returns false when the inherited metrics collection is null or when either
                // recording step throws.
                if (this.metrics != null)
                {
                    this.RecordIISData(instanceName);
                    // The manager gathers IIS data for the instance before the metrics collection
                    // records that same instance.
                    this.metrics.RecordData(instanceName);

                    bRet = true;
                }
            }
            catch (Exception)
            { }

            return bRet;
        }

        public string Export(string instanceName)
        {
            return ExportStrategy(instanceName);
        }

        public string ExportConfig()
        {
            string sRet = string.Empty;
            // A manager separate from the inherited metricManager is built for this export and is
            // cleared in the finally block on every path.
            var metricManager = new IISMetricManager();

            try
            {
                if (metricManager.IsIISCompatible())
                {
                    // int.MaxValue goes into the same limit parameter that InitializeMetricManager
                    // fills from the max-instances settings; on a host failing IsIISCompatible the
                    // manager is exported uninitialized.
                    metricManager.Initialize(int.MaxValue);
                }

                // The strategy gets an empty instance name; any exception is logged with code -402
                // and leaves the result empty.
                sRet = this.strategy.Export(metricManager, string.Empty);
            }
            catch (Exception ex) { metricManager.LogException(-402, ex.Message); }
            finally { metricManager.ClearAll(); }

            return sRet;
        }

        /// <summary>
        /// Returns the app pool instance.
        /// </summary>
        /// <param name="instanceName">instance name.</param>
        /// <returns>app pool instance.</returns>
        public IApplicationPool GetAppPool(string instanceName)
        {
            // Null unless the manager is an IISMetricManager with a server manager and the
            // application is found; the pool is then looked up by the application's
            // ApplicationPool value.
            IISMetricManager manager = metricManager as IISMetricManager;
            if (manager == null) return null;

            IISManager svrManager = manager.ServerManager;
            if (svrManager != null)
            {
                ApplicationModel appModel = this.GetApplication(instanceName);
                if (appModel == null) return null;

                return svrManager.GetAppPool(appModel.ApplicationPool);
            }

            return null;
        }

        /// <summary>
        /// Returns the instance of application.
        /// </summary>
        /// <param name="instanceName">instance name.</param>
        /// <returns>application instance.</returns>
        public ApplicationModel GetApplication(string instanceName)
        {
            // Null when metricManager is not an IISMetricManager or has no ServerManager;
            // otherwise the lookup by instanceName is left to the server manager.
            IISMetricManager manager = metricManager as IISMetricManager;
            if (manager == null) return null;

            if (manager != null && manager.ServerManager != null)
            {
                return manager.ServerManager.GetApplication(instanceName);
            }

            return null;
        }

        /// <summary>
        /// Returns the instance of site.
        /// </summary>
        /// <param name="instanceName">instance name.</param>
        /// <returns>Site instance.</returns>
        public SiteModel GetSite(string instanceName)
        {
            IISMetricManager manager = metricManager as IISMetricManager;
            if (manager != null && manager.ServerManager != null)
            {
                // The site is found through the application's Site value, so an unknown
                // application yields null.
                ApplicationModel appModel = this.GetApplication(instanceName);
                if (appModel != null)
                {
                    return manager.ServerManager.GetSite(appModel.Site);
                }
            }

            return null;
        }

        public int GetStatus()
        {
            int nStatusCode = 0;

            IISMetricManager manager = metricManager as IISMetricManager;
            if (manager != null)
            {
                // A W3SVC status of 4 maps to 1 and any other status to 0; without an
                // IISMetricManager the result is also 0.
                nStatusCode = manager.GetW3SVCStatus() == 4 ? 1 : 0;
            }

            return nStatusCode;
        }

        private bool RecordEventLog(long duration)
        {
            bool bRet = false;
            List<string> evtKeyword = new List<string>();

            try
            {
                evtKeyword.Add(@".NET Runtime");
                evtKeyword.Add(@"W3SVC-WP");
                evtKeyword.Add(@"ASP.NET 4.0.30319.0");
                evtKeyword.Add(@"ASP.NET 2.0.50727.0");

                EventLog evtLogger = new EventLog("Application");
            }
            catch (Exception) { }

            return bRet;
        }

        /// <summary>
        /// record IIS performance data.
        /// </summary>
        /// <returns>True if success.</returns>
        private bool RecordIISData()
        {
            bool bRet = false;
            try
            {
                IISMetricManager manager = metricManager as IISMetricManager;
                if (manager != null)
                {
                    // Same manager call as the named overload, with a null instance name.
                    manager.RecordIISData(null);
                    bRet = true;
                }
            }
            catch (Exception) { }

            return bRet;
        }

        /// <summary>
        /// record IIS performance data.
        /// </summary>
        /// <returns>True if success.</returns>
        private bool RecordIISData(string instanceName)
        {
            bool bRet = false;
            try
            {
                IISMetricManager manager = metricManager as IISMetricManager;
                if (manager != null)
                {
                    // Exceptions from the manager are swallowed and surface only as a false
                    // result.
                    manager.RecordIISData(instanceName);
                    bRet = true;
                }
            }
            catch (Exception) { }

            return bRet;
        }

        protected override void InitializeMetricManager(string hostName)
        {
            IISMetricManager manager = null;
            // An existing IISMetricManager is reused; a missing manager or one of another type is
            // replaced, so later casts in this class succeed.
            if (this.metricManager == null || !(this.metricManager is IISMetricManager))
            {
                manager = new IISMetricManager();
                this.metricManager = manager;
            }
            else
            {
                manager = this.metricManager as IISMetricManager;
            }

            Dictionary<string, string> appFilters = GetAppFilters();
            bool bSmartFilter = IsSmartFilterEnabled();
            int? maxApps = this.config.MonitorsMaxLength;
            // MonitorsMaxLength wins over the max.instances entry, and the manager's MaxInstances
            // is used only if both are absent, e.g. null with max.instances "20" gives 20 while
            // MonitorsMaxLength 5 gives 5 whatever the file says.
            int? maxConfig = maxApps.HasValue ? maxApps : GetMaxInstanceCount();

            manager.InitializeAppFilters(appFilters, bSmartFilter);
            manager.InitializeHostName(hostName);
            manager.Initialize(maxConfig.HasValue ? maxConfig.GetValueOrDefault() : this.metricManager.MaxInstances);

            // Smart filter automatically update app filter with smart decision, we'll overwrite to config file as well.
            UpdateAppFilters(bSmartFilter);
        }

        private void UpdateAppFilters(bool bSmartFilter)
        {
            // no update when smart filter is disabled.
            if (!bSmartFilter) return;

            IISMetricManager manager = metricManager as IISMetricManager;
            if (manager == null) return;

            // When smart filter is enabled automatically choose instances, so we need to overwrite app filters to config file..
            Dictionary<string, string> appFilters = manager.GetAppFilters();
            // Nothing is written when the manager reports no filters, so an empty result never
            // clears an existing include.app.names entry.
            if (appFilters != null && appFilters.Count > 0)
            {
                string sVal = JSONAdaptor.JSONFormatter.Instance.ToJSON(appFilters);
                // Overwrites the entry that GetAppFilters reads in the shared configDict, then
                // saves the whole dictionary to MonitorConfigFile.
                configDict["include.app.names"] = sVal;
                
                this.SaveMonitorConfig(this.config.MonitorConfigFile, configDict);
            }
        }

        private Dictionary<string, string> GetAppFilters()
        {
            // disabled will return null.
            Dictionary<string, string> appFilters = null;

            if (IsAppFilterEnabled() == false) return appFilters;

            // With filtering enabled the result is never null; a missing entry, or one that does
            // not parse to a Hashtable, gives an empty dictionary.
            appFilters = new Dictionary<string, string>();

            if (configDict.ContainsKey("include.app.names"))
            {
                string sVal = configDict["include.app.names"];
                var res = JSONAdaptor.JSONFormatter.Instance.ToObject(sVal) as Hashtable;
                if (res != null)
                {
                    foreach (string name in res.Keys)
                    {
                        // Keys are lower-cased and a null value falls back to the original name,
                        // e.g. {"MyApp": null} becomes myapp → MyApp; names differing only in case
                        // collapse to one key, the last one enumerated winning.
                        appFilters[name.ToLower()] = (res[name] ?? name).ToString();
                    }
                }
            }

            return appFilters;
        }

        private bool IsAppFilterEnabled()
        {
            bool bRet = false;
            if (configDict != null && configDict.ContainsKey("use.app.filters"))
            {
                // A missing entry, a null configDict or unparsable text such as "yes" all give
                // false; bool.TryParse accepts "true" in any letter case.
                if (bool.TryParse(configDict["use.app.filters"], out bRet) == false)
                    bRet = false;
            }

            return bRet;
        }

        private bool IsSmartFilterEnabled()
        {
            bool bRet = false;
            if (configDict != null && configDict.ContainsKey("use.smart.filter"))
            {
                // Parsed like use.app.filters, so anything but a true/false string leaves smart
                // filtering off.
                if (bool.TryParse(configDict["use.smart.filter"], out bRet) == false)
                    bRet = false;
            }

            return bRet;
        }
        private int? GetMaxInstanceCount()
        {
            int? nRet = null;

            int iCount = 0;
            if (configDict != null && configDict.ContainsKey("max.instances"))
            {
                // Null when the entry is missing or not an integer; "0" yields 0, which
                // InitializeMetricManager passes to Initialize as a real limit instead of falling
                // back to MaxInstances.
                if (int.TryParse(configDict["max.instances"], out iCount))
                    nRet = iCount;
            }

            return nRet;
        }
    }
}
