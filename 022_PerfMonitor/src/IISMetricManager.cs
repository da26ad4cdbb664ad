/*
 * Adds IIS state to the metrics handled by MetricManager. When IIS is usable, Initialize connects
 * an IISManager to HostName and loads either the filtered applications or all sites and pools
 * whose counts fit maxInstances. It then builds lookup maps from site IDs, application-domain keys
 * and worker-process IDs. GetMaskedInstanceName uses those maps to turn performance-counter
 * instance names into pool or application names. GetConfiguration merges the base configuration
 * with a snapshot of w3svc, site, pool and application states, each with ST, EC and Re entries.
 * InitializeAppFilters must run before Initialize for a filter to shape loading.
 */
using PerfMonitor.Services.IIS;
using PerfMonitor.Units;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using WebServerManager;
using WebServerManager.Interface;
using WebServerManager.Model;

namespace PerfMonitor
{
    internal class IISMetricManager : MetricManager
    {
        /// <summary>
        /// Null until InitializeWebServer finds IIS usable, and set back to null when that setup
        /// throws.
        /// </summary>
        internal IISManager ServerManager
        {
            get
            {
                return this.webserverManager;
            }
        }

        private IISManager webserverManager;

        /// <summary>
        /// Holds the latest w3svc ST, EC and Re values written by RecordIISData.
        /// </summary>
        private Dictionary<string, object> iisConfiguration;

        /// <summary>
        /// Replaced wholesale or merged into by RecordIISData, depending on whether an instance
        /// name is given.
        /// </summary>
        private Dictionary<string, object> appPoolDictionary;

        private Dictionary<string, object> sitesDictionary;

        /// <summary>
        /// Starts disabled with a limit of 500; InitializeAppFilters replaces it.
        /// </summary>
        private AppFilter appFilter;

        /// <summary>
        /// Worker-process ID to application pool name, used to mask w3wp process instances.
        /// </summary>
        private Dictionary<int, string> pidAppPoolMap;

        /// <summary>
        /// Worker-process ID to its application-domain names, with every "/" turned into "_".
        /// </summary>
        private Dictionary<int, List<string>> pidAppDomainMap;

        /// <summary>
        /// Site ID to site name, filled from the loaded sites.
        /// </summary>
        private Dictionary<long, string> siteIdMap;

        /// <summary>
        /// Keys are "{siteId}_ROOT" for a site root, or that plus "_" and the application path with
        /// "/" turned into "_"; values are the application's full path. They are matched against
        /// ASP.NET counter instance names once "_LM_W3SVC_" is stripped, so site 1's root
        /// "_LM_W3SVC_1_ROOT" resolves through key "1_ROOT".
        /// </summary>
        private Dictionary<string, string> applicationsAppDomainMap;

        /// <summary>
        /// Only the configuration dictionaries and a disabled filter exist after construction; the
        /// ID maps are created in Initialize.
        /// </summary>
        public IISMetricManager()
        {
            iisConfiguration = new Dictionary<string, object>();
            appPoolDictionary = new Dictionary<string, object>();
            sitesDictionary = new Dictionary<string, object>();
            appFilter = new AppFilter(false, null, false, 500);
        }

        /// <summary>
        /// The order matters, because the ID maps must exist before InitializeWebServer fills them.
        /// Each call replaces the maps with empty ones but keeps an existing webserverManager,
        /// since InitializeWebServer only creates one when it is null.
        /// </summary>
        public override void Initialize(int maxInstances = 500)
        {
            base.Initialize(maxInstances);

            pidAppPoolMap = new Dictionary<int, string>();
            pidAppDomainMap = new Dictionary<int, List<string>>();

            siteIdMap = new Dictionary<long, string>();

            applicationsAppDomainMap = new Dictionary<string, string>();

            InitializeConfigurations();

            InitializeWebServer(maxInstances);
        }

        /// <summary>
        /// A non-null dictionary, even an empty one, turns filtering on, and null turns it off. The
        /// new filter only affects loading on the next Initialize.
        /// </summary>
        public void InitializeAppFilters(Dictionary<string, string> appFilters, bool bUseSmartFilter = false)
        {
            if (appFilters != null)
            {
                appFilter = new AppFilter(true, appFilters, bUseSmartFilter, 500);
            }
            else
            {
                appFilter = new AppFilter(false, null, false, 500);
            }
        }

        public Dictionary<string, string> GetAppFilters()
        {
            if (this.appFilter != null && this.appFilter.MonitoredAppNames != null)
            {
                return this.appFilter.MonitoredAppNames;
            }
            return null;
        }

        /// <summary>
        /// Returns the name unchanged when no web server is loaded or no rule matches. Returns an
        /// empty string when a rule matches but its lookup fails, or when anything throws,
        /// including a null category. Process and CLR instances containing w3wp map to the app pool
        /// of their PID, and other Process instances fall through to the later checks. ASP.NET
        /// application instances map to an application path, and APP_POOL_WAS instances map to the
        /// pool's own name.
        /// </summary>
        public override String GetMaskedInstanceName(string instanceName, string category)
        {
            string appPool = string.Empty, maskedinstanceName = instanceName;
            try
            {
                if (webserverManager != null)
                {
                    if (category == "Process" || category.Contains("CLR"))
                    {
                        if (instanceName.Contains("w3wp"))
                        {
                            int pid = 0;
                            // The "ID Process" counter's value is the process ID, read as a float
                            // and cast back to int; reading it throws if the instance has gone,
                            // which the catch turns into an empty name.
                            using (PerformanceCounter pidCounter = new PerformanceCounter("Process", "ID Process", instanceName, HostName))
                            {
                                pid = (int)pidCounter.NextValue();
                            }

                            if (this.pidAppPoolMap.ContainsKey(pid))
                            {
                                maskedinstanceName = this.pidAppPoolMap[pid];
                                if (string.IsNullOrEmpty(maskedinstanceName))
                                {
                                    maskedinstanceName = appPool;
                                }
                            }
                            else
                            {
                                maskedinstanceName = appPool;
                            }
                            return maskedinstanceName;
                        }
                    }

                    if (category.Contains("ASP.NET Apps v") || instanceName.Contains("_LM_W3SVC"))
                    {
                        // For example "_LM_W3SVC_1_ROOT" becomes "1_ROOT", the key format built in
                        // InitializeWebServer.
                        string appDomain = instanceName.Replace("_LM_W3SVC_", "");
                        if (this.applicationsAppDomainMap.ContainsKey(appDomain))
                        {
                            maskedinstanceName = this.applicationsAppDomainMap[appDomain];
                        }
                        else
                        {
                            maskedinstanceName = appPool;
                        }
                    }
                    else if (category == "APP_POOL_WAS")
                    {
                        var apppool = this.webserverManager.GetAppPool(instanceName);
                        maskedinstanceName = apppool != null ? apppool.Name : appPool;
                    }
                }
            }
            catch (Exception)
            {
                maskedinstanceName = appPool;
            }
            return maskedinstanceName;
        }

        public override Dictionary<string, object> GetConfiguration(string instanceName)
        {
            // A null base configuration is treated as empty so the IIS keys are still returned.
            return ConfigParserUtility.MergeDictionaries(base.GetConfiguration(instanceName) ?? new Dictionary<string, object>(), this.GetIISConfig(instanceName));
        }

        /// <summary>
        /// Clears collected data but keeps the ID maps and the webserverManager reference.
        /// </summary>
        public override void ClearAll()
        {
            base.ClearAll();
            this.ClearConfigurations();
            if (this.webserverManager != null)
            {
                this.webserverManager.Clear();
            }
        }

        /// <summary>
        /// The w3svc state is always refreshed, with ST 1 only for status 4 (running); that status
        /// gives ST 1, EC 20001 and an empty Re. Without an instance name the pool and site
        /// snapshots are replaced. With one, only non-empty per-instance results are merged in, so
        /// earlier entries for other instances stay.
        /// </summary>
        internal void RecordIISData(string instanceName = null)
        {
            int val = GetW3SVCStatus();
            int ew3svc = errCodeManager.GetErrorCode(val, "w3svc");
            iisConfiguration["ST"] = (val == ErrorCodeConstants.SERVICE_STARTED) ? 1 : 0;
            iisConfiguration["EC"] = ew3svc;
            iisConfiguration["Re"] = errCodeManager.GetErrorCodeReason(ew3svc);
            if (string.IsNullOrEmpty(instanceName))
            {
                this.appPoolDictionary = GetAppPools();
                this.sitesDictionary = GetSites();
            }
            else
            {
                Dictionary<string, object> appPools = GetAppPools(instanceName);
                if (appPools != null && appPools.Count > 0)
                {
                    this.appPoolDictionary = ConfigParserUtility.MergeDictionaries(this.appPoolDictionary, appPools);
                }
                Dictionary<string, object> sites = GetSites(instanceName);
                if (sites != null && sites.Count > 0)
                {
                    this.sitesDictionary = ConfigParserUtility.MergeDictionaries(this.sitesDictionary, sites);
                }
            }
        }

        internal int GetW3SVCStatus()
        {
            return GetServiceStatus("w3svc");
        }

        internal int GetWASStatus()
        {
            return GetServiceStatus("was");
        }

		/// <summary>
		/// Returns the ServiceControllerStatus value (1 to 7), or 0 when the lookup throws; 0
		/// matches no SERVICE_ constant, so GetErrorCode turns it into 20020.
		/// </summary>
		private static int GetServiceStatus(string serviceName)
		{
			try
			{
				var serviceController = new System.ServiceProcess.ServiceController
				{
					ServiceName = serviceName
				};

				return (int)serviceController.Status;
			}
			catch (Exception)
			{
				//In case an exception is occured then IIS is not installed
			}
			return 0;
		}

        /// <summary>
        /// A FileLoadException is logged as IIS_NOT_FOUND with its message, and any other exception
        /// as IIS_READ_FAILED; both leave the result false.
        /// </summary>
        internal bool IsIISCompatible()
        {
            bool isIISCompatible = false;
            try
            {
                if (WebServerManager.IISManager.IsIISCompatible())
                {
                    isIISCompatible = IISManager.IsIISCompatible();
                }
            }
            catch (FileLoadException ex)
            {
                LogException(ErrorCodeConstants.IIS_NOT_FOUND, string.Format("{0}", ex.Message));
            }
            catch (Exception)
            {
                LogException(ErrorCodeConstants.IIS_READ_FAILED, string.Format("Unable to read IIS"));
            }

            return isIISCompatible;
        }

        /// <summary>
        /// Returns 0 when IIS is not usable, and maxInstances + 1 when counting throws (501 for the
        /// default), so the caller's count &lt;= maxInstances test fails and full loading is
        /// skipped. The assignment to maxInstances changes only the local copy.
        /// </summary>
        internal int GetSiteCount(int maxInstances = 500)
        {
            int siteCount = 0;
            try
            {
                if (IsIISCompatible())
                {
                    siteCount = IISManager.GetSitesCount(this.HostName);
                }
            }
            catch (Exception)
            {
                siteCount = maxInstances = maxInstances + 1;
            }
            return siteCount;
        }

        /// <summary>
        /// Same contract as GetSiteCount, applied to application pools.
        /// </summary>
        internal int GetAppPoolCount(int maxInstances = 500)
        {
            int appPoolCount = 0;
            try
            {
                if (IsIISCompatible())
                {
                    appPoolCount = IISManager.GetAppPoolsCount(this.HostName);
                }
            }
            catch (Exception)
            {
                appPoolCount = maxInstances = maxInstances + 1;
            }
            return appPoolCount;
        }

        /// <summary>
        /// Only recreates dictionaries that are null, so existing contents survive a repeated
        /// Initialize.
        /// </summary>
        private void InitializeConfigurations()
        {
            if (iisConfiguration == null)
            {
                iisConfiguration = new Dictionary<string, object>();
            }
            if (appPoolDictionary == null)
            {
                appPoolDictionary = new Dictionary<string, object>();
            }
            if (sitesDictionary == null)
            {
                sitesDictionary = new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// With a filter, smart mode first adds active applications and the list is trimmed to
        /// maxInstances; if it then fits, only its keys are loaded. Instance metrics are enabled
        /// even when that list is empty and nothing is loaded. Without a filter, everything is
        /// loaded only when both counts lie between 1 and maxInstances, so 600 sites with the
        /// default 500 loads nothing and leaves instance metrics off. The maps are then built from
        /// whatever the manager holds, and the finally block always publishes the outcome.
        /// </summary>
        private void InitializeWebServer(int maxInstances = 500)
        {
            bool enableInstanceMetrics = false;
            try
            {
                if (webserverManager == null && IsIISCompatible())
                {
                    webserverManager = new IISManager(this.HostName);
                }

                if (webserverManager != null)
                {
                    int sitesCount = GetSiteCount(maxInstances);
                    int appPoolCount = GetAppPoolCount(maxInstances);

                    if (this.appFilter != null && this.appFilter.UseAppFilter)
                    {
                        if (this.appFilter.UseSmartFilter)
                        {
                            //try to fetch active apps from current server and update the filter dictionary to be used henceforth
                            this.UpdateActiveApps();
                        }

                        appFilter.Trim(maxInstances);

                        if (appFilter.MonitoredAppNames != null && appFilter.MonitoredAppNames.Count <= maxInstances)
                        {
                            if (appFilter.MonitoredAppNames.Count > 0)
                            {
                                List<string> sites = new List<string>(appFilter.MonitoredAppNames.Keys);
                                webserverManager.LoadIIS(sites);
                            }
                            enableInstanceMetrics = true;
                        }
                    }
                    else if (sitesCount <= maxInstances && sitesCount > 0 && appPoolCount <= maxInstances && appPoolCount > 0)
                    {
                        webserverManager.LoadIIS();
                        enableInstanceMetrics = true;
                    }

                    if (webserverManager.Sites != null)
                    {
                        foreach (var site in webserverManager.Sites)
                        {
                            siteIdMap[site.ID] = site.Name;

                            foreach (var app in site.Applications)
                            {
                                var appId = string.Format("{0}_ROOT{1}{2}", site.ID, app.IsSiteRoot ? "" : "_", app.IsSiteRoot ? "" : app.Path.Replace("/", "_"));
                                this.applicationsAppDomainMap[appId] = app.FullPath;
                            }
                        }
                    }

                    if (webserverManager.WorkerProcesses != null && webserverManager.WorkerProcesses.Count > 0)
                    {
                        foreach (var workerProcessMap in webserverManager.WorkerProcesses)
                        {
                            this.pidAppPoolMap[workerProcessMap.Key] = workerProcessMap.Value.ApplicationPool;
                            this.pidAppDomainMap[workerProcessMap.Key] = new List<string>();

                            foreach (var appDomain in workerProcessMap.Value.ApplicationDomains)
                            {
                                var _appDomain = appDomain.Replace("/", "_");

                                this.pidAppDomainMap[workerProcessMap.Key].Add(_appDomain);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Trace exception here
                webserverManager = null;
                enableInstanceMetrics = false;
                LogException(ErrorCodeConstants.IIS_READ_FAILED, string.Format("Error reading IIS : {0}", ex.Message));
            }
            finally
            {
                this.EnableInstanceMetrics = enableInstanceMetrics;
            }
        }

        /// <summary>
        /// Uses a separate IISManager, disposed afterwards, to add each active application keyed by
        /// its lower-cased full path with its name as value; existing keys keep their value. Any
        /// failure, including a missing name dictionary, is logged as IIS_READ_FAILED and keeps
        /// whatever was added before it.
        /// </summary>
        private void UpdateActiveApps()
        {
            try
            {
                using (IISManager mgr = new IISManager(this.HostName))
                {
                    List<ApplicationModel> allApps = mgr.GetActiveApps();

                    foreach (ApplicationModel app in allApps)
                    {
                        if (!this.appFilter.MonitoredAppNames.ContainsKey(app.FullPath.ToLower()))
                        {
                            this.appFilter.MonitoredAppNames[app.FullPath.ToLower()] = app.Name;
                        }
                    }
                }
            }
            catch (Exception)
            {
                LogException(ErrorCodeConstants.IIS_READ_FAILED, string.Format("Unable to read active apps"));
            }
        }

        private void ClearConfigurations()
        {
            if (iisConfiguration != null)
            {
                iisConfiguration.Clear();
            }
            if (appPoolDictionary != null)
            {
                appPoolDictionary.Clear();
            }
            if (sitesDictionary != null)
            {
                sitesDictionary.Clear();
            }
        }

        /// <summary>
        /// Returns an empty dictionary when no web server is loaded. Otherwise "IIS" is always
        /// present, while "Sites", "ApplicationPools" and "Applications" appear only when
        /// non-empty. The local appPoolDictionary below shadows the field of the same name, which
        /// this method leaves untouched.
        /// </summary>
        private Dictionary<string, object> GetIISConfig(string instanceName)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            if (webserverManager != null)
            {

                // Retrieve the IIS module configuration
                var stw = this.GetW3SVCStatus();
                var ec = errCodeManager.GetErrorCode(stw, "w3svc");
                var w3Setting = new Dictionary<string, object>
                {
                    {
                        "ST",
                        (stw == ErrorCodeConstants.SERVICE_STARTED) ? 1 : 0
                    },
                    {
                        "EC",
                        ec
                    },
                    {
                        "Re",
                        errCodeManager.GetErrorCodeReason(ec)
                    }
                };
                dictionary.Add("IIS", w3Setting);

                Dictionary<string, object> sitesSettings = GetSites(instanceName);
                if (sitesSettings != null && sitesSettings.Count > 0)
                    dictionary["Sites"] = sitesSettings;

                // Retrieve the Application Pool configuration
                Dictionary<string, object> appPoolDictionary = GetAppPools(instanceName);
                if (appPoolDictionary != null && appPoolDictionary.Count > 0)
                    dictionary["ApplicationPools"] = appPoolDictionary;

                Dictionary<string, object> appsSettings = GetApplications(instanceName);
                if (appsSettings != null && appsSettings.Count > 0)
                    dictionary["Applications"] = appsSettings;
            }
            return dictionary;
        }

        private Dictionary<string, object> GetAppPools(string instanceName = null)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            if (this.webserverManager == null)
            {
                return dictionary;
            }

            var instanceManager = this.GetInstanceManager("ApplicationPools");

            // Only an actual Stopped status (1) gives flag 0; any other value, including 0 from a
            // failed lookup, gives 1.
            var w3svcError = this.GetW3SVCStatus() == ErrorCodeConstants.SERVICE_STOPPED ? 0 : 1;
            var wasError = this.GetWASStatus() == ErrorCodeConstants.SERVICE_STOPPED ? 0 : 1;

            foreach (WebServerManager.Interface.IApplicationPool appPool in this.webserverManager.ApplicationPools)
            {
                var relevantApplications = this.webserverManager.GetApplications(appPool.Name);

                // With an instance name, a pool is kept only if the list of applications it serves
                // contains that exact string.
                if (!string.IsNullOrEmpty(instanceName))
                {
                    var exists = relevantApplications.Exists(p => p == instanceName);
                    if (!exists)
                    {
                        continue;
                    }
                }

                Dictionary<string, object> settings = new Dictionary<string, object>();
                settings["ST"] = appPool.State == ErrorCodeConstants.STARTED ? 1 : 0;
                var ec = errCodeManager.GetAppPoolErrorCode(appPool.State, w3svcError, wasError);
                settings["EC"] = ec;
                settings["Re"] = errCodeManager.GetErrorCodeReason(ec);
                settings["x86"] = appPool.Is32Bit;
                settings["RT"] = appPool.ManagedRuntimeVersion;
                settings["MP"] = appPool.MaxProcesses;
                double idleMs;
                // IdleTimeout is taken as minutes and stored in milliseconds, so 20 becomes
                // 1200000; if conversion fails the raw value is stored.
                if (!UnitsConverter.TryConvert(appPool.IdleTimeout, "min", "ms", out idleMs))
                {
                    idleMs = appPool.IdleTimeout;
                }
                settings["ITO"] = (long)idleMs;
                // PIDs lists the process IDs of every worker process running this pool, boxed as
                // objects.
                var list = new List<WebServerManager.Interface.IWorkerProcess>(this.webserverManager.WorkerProcesses.Values)
                    .FindAll(p => p.ApplicationPool == appPool.Name)
                    .ConvertAll< Object >(q => q.ProcessId);
                settings["PIDs"] = list;

                if (instanceManager != null)
                {
                    var instanceInfo = instanceManager.GetInstanceInfo(appPool.Name);
                    if (instanceInfo != null)
                    {
                        // The group ID key gets the cached instance ID, or an empty string for a
                        // pool not yet known to the instance manager.
                        settings[instanceManager.GroupID] = instanceInfo.InstanceID;
                    }
                    else
                    {
                        settings[instanceManager.GroupID] = "";
                    }
                }
                dictionary[appPool.Name] = settings;
            }

            UpdateMissingInstanceInfo(dictionary, instanceManager);

            return dictionary;
        }

        private Dictionary<string, object> GetSites(string instanceName = null)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            if (this.webserverManager == null)
            {
                return dictionary;
            }

            var instanceManager = this.GetInstanceManager("Sites");

            var w3svcError = this.GetW3SVCStatus() == ErrorCodeConstants.SERVICE_STOPPED ? 0 : 1;
            var wasError = this.GetWASStatus() == ErrorCodeConstants.SERVICE_STOPPED ? 0 : 1;

            foreach (var site in this.webserverManager.Sites)
            {
                if (!string.IsNullOrEmpty(instanceName))
                {
                    // A site is kept for an instance name only when one of its applications has
                    // that exact full path, compared case-sensitively.
                    var exists = new List<ApplicationModel>(site.Applications).Exists(p => string.Equals(p.FullPath, instanceName));
                    if (!exists)
                    {
                        continue;
                    }
                }

                var settings = new Dictionary<string, object>();

                // Find bindings for this site
                string bindings = string.Empty;
                foreach (var binding in site.Bindings)
                {
                    // For example protocol "http" with binding information "*:80:" adds
                    // "http-*:80:;".
                    bindings += string.Format("{0}-{1};", binding.Protocol, binding.BindingInfo);
                }
                settings["B"] = bindings;

                var ec = errCodeManager.GetHttpSiteErrorCode(site.State, w3svcError, wasError);
                // ST follows the final code, so a stopped WAS or w3svc forces 0 even when the site
                // itself is running.
                var stSite = ec == ErrorCodeConstants.SITE_RUNNING ? 1 : 0;

                settings["ST"] = stSite;
                settings["EC"] = ec;
                settings["Re"] = errCodeManager.GetErrorCodeReason(ec);
                
                // FRT is added only for sites that have failed request tracing.
                if (site.HasFailedRequestTracing)
                {
                    settings["FRT"] = site.IsFailedRequestTracingEnabled;
                }
                if (instanceManager != null)
                {
                    var instanceInfo = instanceManager.GetInstanceInfo(site.Name);
                    if (instanceInfo != null)
                    {
                        settings[instanceManager.GroupID] = instanceInfo.InstanceID;
                    }
                    else
                    {
                        settings[instanceManager.GroupID] = "";
                    }
                }
                dictionary[site.Name] = settings;
            }

            UpdateMissingInstanceInfo(dictionary, instanceManager);

            return dictionary;
        }

        private Dictionary<string, object> GetApplications(string instanceName = null)
        {
            var dictionary = new Dictionary<string, object>();

            if (this.webserverManager == null)
            {
                return dictionary;
            }

            var apps = this.webserverManager.GetApplications();
            if (apps == null)
            {
                return dictionary;
            }

            var w3svcError = this.GetW3SVCStatus() == ErrorCodeConstants.SERVICE_STOPPED ? 0 : 1;
            var wasError = this.GetWASStatus() == ErrorCodeConstants.SERVICE_STOPPED ? 0 : 1;

            // The instance name only gates the result: if no application has that full path the
            // dictionary is empty, otherwise every application is included.
            if (!string.IsNullOrEmpty(instanceName))
            {
                var exists = apps.Exists(p => string.Equals(p.FullPath, instanceName));
                if (!exists)
                {
                    return dictionary;
                }
            }

            var instanceManager = this.GetInstanceManager("Applications");

            foreach (var app in apps)
            {
                var settings = new Dictionary<string, object>();
                settings["ApplicationPools"] = app.ApplicationPool;
                settings["TPs"] = app.EnabledProtocols;
                settings["Path"] = app.Path;
                // ST is 1 (started) when a worker process serves the application and 3 (stopped)
                // otherwise.
                var workerProcessStatus = this.webserverManager.GetWorkerProcess(app.FullPath) == null ? 3 : 1;
                settings["ST"] = workerProcessStatus;

                var appPool = this.webserverManager.GetAppPool(app.ApplicationPool);
                // A missing pool is treated as run state 0, which maps to APPPOOL_STARTING and so
                // gives appPoolStatus 0.
                var appPoolError = errCodeManager.GetErrorCode(appPool != null ? appPool.State : 0, "ApplicationPools");
                var appPoolStatus = appPoolError == ErrorCodeConstants.APPPOOL_RUNNING ? 1: 0;


                var site = this.webserverManager.GetSite(app.Site);
                settings["Sites"] = site.Name;
                var siteError = errCodeManager.GetErrorCode(site.State, "Sites");
                var siteStatus = siteError == ErrorCodeConstants.SITE_RUNNING ? 1 : 0;

                // Example: with WAS, w3svc and the pool up but the site stopped, the code is
                // SITE_STOPPED (20011) and Re is "Site is stopped".
                var ec = errCodeManager.GetApplicationErrorCode(wasError, w3svcError, siteStatus, appPoolStatus, workerProcessStatus);
                settings["EC"] = ec;
                settings["Re"] = errCodeManager.GetErrorCodeReason(ec);
                
                if (instanceManager != null)
                {
                    var instanceInfo = instanceManager.GetInstanceInfo(app.FullPath);
                    if (instanceInfo != null)
                    {
                        settings[instanceManager.GroupID] = instanceInfo.InstanceID;
                    }
                    else
                    {
                        settings[instanceManager.GroupID] = "";
                    }
                }
                dictionary[app.FullPath] = settings;
            }

            UpdateMissingInstanceInfo(dictionary, instanceManager);

            return dictionary;
        }

        /// <summary>
        /// Adds an entry for each name cached in the instance manager but absent from the current
        /// results. That entry holds only "deleted" = true and the cached instance ID under the
        /// group ID key. Returns without change when either argument or the mappings are null.
        /// </summary>
        private void UpdateMissingInstanceInfo(Dictionary<string, object> instanceDictionary, InstanceManager instanceManager)
        {
            if (instanceDictionary == null || instanceManager == null || instanceManager.InstanceMappings == null)
            {
                return;
            }

            var availableInstances = new List<string>(instanceDictionary.Keys);
            var cachedInstances = new List<string>(instanceManager.InstanceMappings.Keys);
            var missingInstances = cachedInstances.FindAll(p => !(availableInstances.Contains(p)));
            if (missingInstances.Count > 0)
            {
                foreach (var instName in missingInstances)
                {
                    // Cannot be null here, since each name comes from the mappings' own keys.
                    var instInfo = instanceManager.GetInstanceInfo(instName);
                    instanceDictionary[instName] = new Dictionary<string, object>
                    {
                        { "deleted", true },
                        { instanceManager.GroupID, instInfo.InstanceID }
                    };
                }
            }
        }
    }


}
