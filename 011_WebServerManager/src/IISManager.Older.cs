using System;
using System.Collections.Generic;
using Microsoft.Web.Administration;

namespace WebServerManager
{
    using WebServerManager.EventArgs;
    using WebServerManager.Extensions;
    using WebServerManager.Interface;
    using WebServerManager.Model;
    using WebServerManager.Enumerations;

    /// <summary>
    /// Holds in-memory snapshots of sites, application pools and worker processes, together with a
    /// list of pending appSettings edits that Save writes back. Each operation opens and disposes
    /// its own ServerManager, so no connection outlives a call.
    /// </summary>
    public class IISManager : IDisposable
    {
        #region Constant Definitions

        public const string APPSETTINGS = "appSettings";
        public const string LOCALHOST = "localhost";

        public class ConfigurationConstants
        {
            public const string BINDINGS_INFO = "bindings.enabled";

            public const bool BINDINGS_INFO_DV = true;

            public const string BINDINGS_LIMIT = "bindings.limit";

            public const int BINDINGS_LIMIT_DV = 20;
        }
        #endregion

        #region Events
        public event EventHandler<ExceptionEventArgs> ExceptionEvent;
        #endregion

        #region Indexers
        /// <summary>
        /// Indexed option store that GetSiteModel reads. A missing key returns the integer 0, not
        /// null. A null or empty key is ignored on set, and setting an existing key overwrites it.
        /// </summary>
        public object this[string index]
        {
            get
            {
                if (configSettings.ContainsKey(index))
                {
                    return configSettings[index];
                }
                return 0;
            }
            set
            {
                if (!String.IsNullOrEmpty(index))
                {
                    configSettings[index] = value;
                }
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// A null or empty host name means localhost. The collections are created here, so the
        /// Sites, WorkerProcesses and ApplicationPools properties are never null.
        /// </summary>
        public IISManager(string hostName = null)
        {
            sites = new List<SiteModel>();
            workerProcesses = new Dictionary<int, IWorkerProcess>();
            applicationPools = new List<IApplicationPool>();
            this.hostName = String.IsNullOrEmpty(hostName) ? LOCALHOST : hostName;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Returns the list of sites currently connected with the manager
        /// This list will never be a null reference.
        /// </summary>
        public IEnumerable<SiteModel> Sites
        {
            get
            {
                return sites;
            }
        }

        /// <summary>
        /// Returns the list of app pool worker processes currently connected with the manager
        /// This list will never be a null reference.
        /// </summary>
        public IDictionary<int, IWorkerProcess> WorkerProcesses
        {
            get
            {
                return workerProcesses;
            }
        }

        /// <summary>
        /// Returns the list of application pools currently connected with the manager
        /// This list will never be a null reference.
        /// </summary>
        public IEnumerable<IApplicationPool> ApplicationPools
        {
            get
            {
                return applicationPools;
            }
        }
        #endregion

        #region Public Members

        #region Data Fetchers

        /// <summary>
        /// Loads all the IIS data applications, sites, app pools, worker processes
        /// This method will clear existing data in the manager, and hence be used with caution.
        /// Call this method with filters to load specific sites (or app pools ) to load only a
        /// specific sites.
        /// </summary>
        /// <remarks>
        /// This method is retained only for backward compatibility sake and will be invoked
        /// only if there is filter given that has zero filters / no filters given in any of the
        /// overloads. Also there are two versions of this method defined. This depends on the
        /// the framework the manager is refering to.
        /// The correct approach using appHostConfig data or IIS configuration file will be
        /// used, when an overload with filters are used. Otherwise, the framework default
        /// approaches to loading IIS Data will be used.
        /// </remarks>
        public void LoadIIS()
        {
            try
            {
                // The existing data is cleared before loading. A load that fails part way leaves
                // only what was loaded before the failure.
                ClearData();
                LoadIIS7();
            }
            catch (Exception ex)
            {
                // With true, LogException raises ExceptionEvent and then rethrows to the caller.
                LogException(ex, true);
            }
        }

        /// <summary>
        /// This method is the more refined version to invoke, as it uses the appHostConfig
        /// or the IIS configuration file to read the data loaded in to start with.
        /// This method when invoked, will clear any existing data in the manager.
        /// If the filters are null or has zero filters, the older behavior of loading
        /// will be exhibited.
        /// NOTE: This behavior is retained only for backward compatibility and not advised for usage.
        /// This could be very expensive with huge configuration and as there is no solution
        /// a.k.a mitigation to be done to avoid the performance bottleneck caused
        /// Ensure to have correctly filtered values (with subapp path) of applications to be filtered on input.
        /// Note: The filters here refer to the 'application paths' given as 'SiteName/AppPath'
        /// (for example, say if 'Default Site' is a site name and '/' is the well known AppPath the input filter
        /// will be 'Default Site/'
        /// </summary>
        /// <param name="appFilters"></param>
        public void LoadIIS(List<string> appFilters)
        {
            // A null or empty list falls back to loading everything.
            if (appFilters == null || appFilters.Count == 0)
            {
                LoadIIS();
                return;
            }
            // Clears the data, then loads the filtered sites, the pools those apps use, and the
            // worker processes, in that order.
            LoadIIS7(appFilters);
        }

        /// <summary>
        /// Loads the info only about sites (with /without apps)
        /// This method will clear existing data in the manager and hence should be used with caution
        /// </summary>
        /// <returns></returns>
        public bool LoadSites()
        {
            bool success = false;
            // The compatibility check always targets localhost, not the host name given to the
            // manager.
            if (!IsIISCompatible())
            {
                return success;
            }
            try
            {
                using (ServerManager manager = ServerManager.OpenRemote(hostName))
                {
                    LoadSites(manager);
                }
                success = true;
            }
            catch (Exception ex)
            {
                LogException(ex, true);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Loads the site info, taking into account the app filters of the site name to use in a match up
        /// This method will clear existing data in the manager, and hence be used with caution
        /// </summary>
        /// <param name="appFilters"></param>
        /// <returns></returns>
        public bool LoadSites(List<string> appFilters)
        {
            bool success = false;
            // A null or empty filter list leaves the loaded sites unchanged.
            if (appFilters != null && appFilters.Count > 0)
            {
                try
                {
                    List<SiteModel> sitesModelList = EnumerateSites(appFilters);
                    // The list is replaced only after enumeration succeeds, so a failure keeps the
                    // previous sites.
                    sites.Clear();
                    sites.AddRange(sitesModelList);
                    success = true;
                }
                catch (Exception e)
                {
                    LogException(e);
                }
            }
            return success;
        }


        /// <summary>
        /// Loads only app pools
        /// </summary>
        /// <returns></returns>
        public bool LoadApplicationPools()
        {
            bool success = false;
            if (!IsIISCompatible())
            {
                return success;
            }
            try
            {
                using (ServerManager manager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
                {
                    LoadApplicationPools(manager);
                }
                success = true;
            }
            catch (Exception ex)
            {
                LogException(ex, true);
                success = false;
            }
            return success;
        }


        /// <summary>
        /// Loads app pools which is filtered by the names
        /// </summary>
        /// <param name="appPoolFilters"></param>
        /// <returns></returns>
        public bool LoadApplicationPools(IList<string> appPoolFilters)
        {
            bool success = false;
            try
            {
                // Names are compared against lowercased pool names, so filters must be lowercase.
                List<IApplicationPool> appPoolsList = EnumerateAppPools(appPoolFilters);
                applicationPools.Clear();
                applicationPools.AddRange(appPoolsList);
                success = true;
            }
            catch (Exception e)
            {
                LogException(e);
            }
            return success;
        }


        /// <summary>
        /// Loads worker processes
        /// </summary>
        /// <returns></returns>
        public bool LoadWorkerProcesses()
        {
            bool success = false;
            if (!IsIISCompatible())
            {
                return success;
            }
            try
            {
                LoadW3WPModels();
                success = true;
            }
            catch (Exception ex)
            {
                LogException(ex, true);
                success = false;
            }
            return success;
        }

        #endregion

        #region Configuration Information CRUD
        /// <summary>
        /// Saves changes to the IIS Configuration
        /// </summary>
        /// <returns>
        /// Returns the count of changes has been saved
        /// returns -1, in case the save runs into issue / exception
        /// </returns>
        public int Save()
        {
            int changesSaved = 0;
            try
            {
                // Null entries and entries whose change went back to None are dropped before
                // grouping by site.
                changes.RemoveAll(p => p == null || p.Change == ChangeType.None);

                // Saving opens the host name the manager was built with.
                using (ServerManager manager = ServerManager.OpenRemote(hostName))
                {
                    lock (this.sites)
                    {
                        foreach (Site site in manager.Sites)
                        {
                            // Changes are grouped by exact, case-sensitive site name.
                            List<IChange> siteChanges = changes.FindAll(p => p.Site == site.Name);
                            for (int index = 0; index < siteChanges.Count; index++)
                            {
                                SaveApplicationChanges(site, siteChanges);
                            }
                        }
                        // One commit writes the edits for every site together. A failure before
                        // this point writes nothing.
                        manager.CommitChanges();
                    }

                    // The count is taken after null and None entries have been pruned, so it
                    // reflects only real edits.
                    changesSaved = changes.Count;
                    changes.Clear();
                }
            }
            catch (Exception ex)
            {
                // Pending edits are discarded on failure as well, so a failed save cannot be
                // retried with the same list. LogException then raises the event and rethrows.
                changes.Clear();
                LogException(ex, true);
                changesSaved = -1;
            }
            return changesSaved;
        }
        #endregion

        #region Settings access members
        /// <summary>
        /// Retrieves all the applications configured in the IIS server
        /// </summary>
        /// <returns></returns>
        public List<ApplicationModel> GetApplications()
        {
            // Returns null rather than an empty list when no sites are loaded. Callers must check
            // for it.
            if (sites == null || sites.Count == 0)
            {
                return null;
            }

            List<ApplicationModel> apps = new List<ApplicationModel>();
            foreach (SiteModel site in sites)
            {
                apps.AddRange(site.Applications);
            }
            return apps;
        }

        /// <summary>
        /// Add configuration settings in IIS
        /// </summary>
        /// <param name="key">configuration key that needs to be added</param>
        /// <param name="value">string representation of the value to be added along with the key under IIS appSettings section</param>
        /// <param name="configSection">name of the configSection within which the setting will be added</param>
        /// <param name="appPath">path of the IIS application to which the configuration needs to be added</param>
        /// <param name="siteName">siteName within IIS where the app to which the configuration needs to be added is configured</param>
        public void AddConfiguration(string key, string value, string configSection, string appPath, string siteName)
        {
            if (sites == null)
            {
                return;
            }

            try
            {
                ConfigElementModel element = QueryConfiguration(key, configSection, appPath, siteName);
                if (element != null)
                {
                    // The element is marked Update only when UpdateValue returns true. Otherwise
                    // its Change is left as it was.
                    if (element.ValueAttribute.UpdateValue(value))
                    {
                        element.Change = ChangeType.Update;
                    }
                }
                else
                {
                    // A new key can be added only to a section already present in the loaded
                    // model. Otherwise nothing happens and no change is recorded.
                    ConfigSectionModel section = QueryConfigSection(configSection, appPath, siteName);
                    if (section == null)
                    {
                        return;
                    }

                    element = new ConfigElementModel(section);
                    element.AddAttribute("key", key);
                    element.AddAttribute("value", value);
                    section.AddElement(element);
                    element.Change = ChangeType.Add;
                }
                RegisterChange(element);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// Removes configuration settings in IIS
        /// </summary>
        /// <param name="key">name of the key to be removed</param>
        /// <param name="configSection">name of the config section under which the key, value pair to be removed is located</param>
        /// <param name="appPath">path of the IIS application to which the configuration to be removed is present</param>
        /// <param name="siteName">siteName within IIS where the app to which the configuration to be removed</param>
        public void RemoveConfiguration(string key, string configSection, string appPath, string siteName)
        {
            if (sites == null)
            {
                return;
            }

            try
            {
                ConfigElementModel element = QueryConfiguration(key, configSection, appPath, siteName);
                if (element != null)
                {
                    // The element leaves the in-memory section now, and the server copy is removed
                    // on Save.
                    element.Parent.RemoveElement(element);
                    element.Change = ChangeType.Delete;
                }
                // When the key is not found, the element is null and RegisterChange ignores it.
                RegisterChange(element);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// Retrieves the configuration value from the IIS configuration.
        /// </summary>
        /// <param name="key">name of the key the value of which is to be retrieved</param>
        /// <param name="configSection">name of the config section under which the key is located</param>
        /// <param name="appPath">path of the IIS application to which the configuration belongs to</param>
        /// <param name="siteName">siteName within IIS</param>
        /// <returns></returns>
        public string QueryConfigurationValue(string key, string configSection, string appPath, string siteName)
        {
            if (sites == null)
            {
                return null;
            }

            ConfigElementModel element = QueryConfiguration(key, configSection, appPath, siteName);
            // Returns null when any argument is empty or when the site, app, section or key is not
            // found.
            return element == null ? null : Convert.ToString(element.ValueAttribute.Value);
        }

        /// <summary>
        /// Resets (restores) the configuration value in IIS
        /// </summary>
        /// <param name="key">name of the key which is to be restored</param>
        /// <param name="configSection">name of the config section under which the key is found</param>
        /// <param name="appPath">path of the IIS application that has the configuration value to be restored</param>
        /// <param name="siteName">siteName within IIS</param>
        public void ResetConfigurationValue(string key, string configSection, string appPath, string siteName)
        {
            if (sites == null)
            {
                return;
            }
            ConfigElementModel element = QueryConfiguration(key, configSection, appPath, siteName);
            if (element != null)
            {
                // Once reset, the element goes back through RegisterChange. If its Change is None
                // and it is already pending, it is dropped from the pending list.
                element.Reset();
                RegisterChange(element);
            }
        }
        #endregion

        #region Resource Access Members
        /// <summary>
        /// Retrieve the application paths of all the applications running in a specific Worker process
        /// </summary>
        /// <param name="processId"></param>
        /// <returns></returns>
        public List<ApplicationModel> GetApplications(int processId)
        {
            List<ApplicationModel> appModelList = new List<ApplicationModel>();
            if (this.workerProcesses != null &&
                this.sites != null &&
                this.workerProcesses.Count > 0 &&
                this.sites.Count > 0 &&
                this.workerProcesses.ContainsKey(processId))
            {
                // Applications are matched through the process's pool name, not its app domains.
                IWorkerProcess process = this.workerProcesses[processId];
                if (process != null)
                {
                    foreach (SiteModel siteModel in this.sites)
                    {
                        appModelList.AddRange(siteModel.GetApplicationsBasedOnAppPool(
                            process.ApplicationPool));
                    }
                }
            }
            return appModelList;
        }

        /// <summary>
        /// Retreive the worker process that is serving a particular application path
        /// </summary>
        /// <param name="appPath"></param>
        /// <returns></returns>
        public IWorkerProcess GetWorkerProcess(string appPath)
        {
            IWorkerProcess workerProcess = null;
            if (this.workerProcesses != null &&
                this.workerProcesses.Count > 0 &&
                this.sites != null &&
                this.sites.Count > 0)
            {
                List<IWorkerProcess> processList = new List<IWorkerProcess>(
                    this.workerProcesses.Values);
                workerProcess = processList.Find(p =>
                    {
                        bool found = false;
                        if (p != null && p.ApplicationDomains != null)
                        {
                            // The path must equal FullPath exactly, with case. GetApplications is
                            // non-null here because the guard above requires loaded sites.
                            ApplicationModel appModel = GetApplications().Find(app => app.FullPath == appPath);
                            foreach (string appDomainId in p.ApplicationDomains)
                            {
                                // The first process hosting the app's domain id wins.
                                found = appModel != null && appModel.AppDomainId == appDomainId;
                                if (found)
                                {
                                    break;
                                }
                            }
                        }
                        return found;
                    });
            }
            return workerProcess;
        }

        /// <summary>
        /// Retrieve all the applications that are running under a specific Application Pool
        /// </summary>
        /// <param name="applicationPool"></param>
        /// <returns></returns>
        public List<string> GetApplications(string applicationPool)
        {
            List<string> appPathList = new List<string>();
            if (!string.IsNullOrEmpty(applicationPool))
            {
                List<ApplicationModel> applications = GetApplications();
                if (applications != null && applications.Count > 0)
                {
                    // The pool name comparison is case-sensitive, unlike GetAppPool.
                    applications = applications.FindAll(p => p.ApplicationPool == applicationPool);
                    appPathList = applications.ConvertAll(p => p.FullPath);
                }
            }
            return appPathList;
        }

        /// <summary>
        /// Returns the application model containing information about a physical IIS application based on the name / path
        /// </summary>
        /// <param name="appPath"></param>
        /// <returns></returns>
        public ApplicationModel GetApplication(string appPath)
        {
            if (sites == null || sites.Count == 0 || string.IsNullOrEmpty(appPath))
            {
                return null;
            }

            ApplicationModel app = null;
            foreach (SiteModel site in sites)
            {
                List<ApplicationModel> appsList = new List<ApplicationModel>(site.Applications);
                // The match ignores case. The first site in load order that has the path wins.
                app = appsList.Find(p => string.Equals(p.FullPath, appPath, StringComparison.OrdinalIgnoreCase));
                if (app != null)
                {
                    break;
                }
            }

            return app;
        }

        /// <summary>
        /// Retrieve the applications based on the 'Is32Bit' application pool property
        /// </summary>
        /// <param name="x86"></param>
        /// <returns></returns>
        public List<ApplicationModel> GetApplications(bool x86)
        {
            List<ApplicationModel> appModelList = GetApplications() ?? new List<ApplicationModel>();
            if (!x86)
            {
                // An application whose pool is not in the loaded pool list counts as 64-bit, the
                // pool default.
                return appModelList.FindAll(p => GetAppPool(p.ApplicationPool)?.Is32Bit != true);
            }
            return appModelList.FindAll(p => GetAppPool(p.ApplicationPool)?.Is32Bit == true);
        }

        /// <summary>
        /// Retreive a site bsaed on the site name
        /// </summary>
        /// <param name="siteName"></param>
        /// <returns></returns>
        public SiteModel GetSite(string siteName)
        {
            if (sites == null || sites.Count == 0 || string.IsNullOrEmpty(siteName))
            {
                return null;
            }

            // The match ignores case, unlike QueryConfigSection, which matches site names exactly.
            return sites.Find(p => string.Equals(p.Name, siteName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Retreive an application pool based on the name
        /// </summary>
        /// <param name="applicationPoolName"></param>
        /// <returns></returns>
        public IApplicationPool GetAppPool(string applicationPoolName)
        {
            IApplicationPool appPool = null;
            if (applicationPools != null)
            {
                appPool = applicationPools.Find(p =>
                    string.Equals(p.Name, applicationPoolName,
                        StringComparison.OrdinalIgnoreCase));
            }
            return appPool;
        }

        /// <summary>
        /// Clears the data in the manager
        /// This includes the cache configured settings in the memory
        /// </summary>
        public void Clear()
        {
            ClearData();
            // Stored options go too, so the binding settings revert. Pending changes are kept.
            configSettings.Clear();
        }

        /// <summary>
        /// Retrieve the list of applications that are active (latest running applications)
        /// </summary>
        /// <remarks>
        /// This may return a possible empty list of Applications, which just has a Site Name
        /// but no application (which is also latest in time)
        /// The best way to find out is to invoke 'GetActiveAppPools' first and then filter it
        /// with 'GetActiveApps' 
        /// </remarks>
        /// <returns></returns>
        public List<ApplicationModel> GetActiveApps()
        {
            // Reads live server data, not the loaded snapshot. Returns null when no pool is
            // active. Sites with no app on an active pool are still listed, with no applications.
            List<ApplicationModel> apps = null;
            List<IApplicationPool> appPools = GetActiveAppPools();
            if (appPools != null && appPools.Count > 0)
            {
                // Lowercased because FilterAppsByAppPools compares against lowercased pool names.
                List<string> activeApppools = appPools.ConvertAll(p => p.Name.ToLower());
                List<SiteModel> activeApps = FilterAppsByAppPools(activeApppools);
                if (activeApps != null)
                {
                    apps = new List<ApplicationModel>();
                    foreach (SiteModel siteModel in activeApps)
                    {
                        apps.AddRange(siteModel.Applications);
                    }
                }
            }
            return apps;
        }

        /// <summary>
        /// Retrieve the list of Application pools that are active now
        /// </summary>
        /// <returns></returns>
        public List<IApplicationPool> GetActiveAppPools()
        {
            List<IApplicationPool> appPools = null;
            if (workerProcesses != null)
            {
                List<WorkerProcessModel> workerProcessList = EnumerateWorkerProcess();
                if (workerProcessList != null && workerProcessList.Count > 0)
                {
                    // Lowercased because EnumerateAppPools compares against lowercased pool names.
                    // Returns null when there are no worker processes.
                    List<string> workerProcessString = workerProcessList.ConvertAll(p => p.ApplicationPool.ToLower());
                    appPools = EnumerateAppPools(workerProcessString);
                }
            }
            return appPools;
        }
        #endregion

        #region Static members

        #region IIS Detection methods

        /// <summary>
        /// Check if 'IIS 7+ | IIS Hostable Web Core' is available in the machine
        /// </summary>
        /// <returns></returns>
        public static bool IsIISCompatible()
        {
            try
            {
                // Any failure to open the server or read its sites counts as not compatible. A
                // successful read always gives a count of 0 or more, so success alone returns
                // true.
                int sites = -1;
                using (ServerManager manager = ServerManager.OpenRemote(LOCALHOST))
                {
                    sites = manager.Sites.Count;
                }
                return sites >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region IIS Meta data methods

        /// <summary>
        /// Retreive the count of sites (including those sites do 
        /// not have any applications) configured in the IIS on the host machine
        /// </summary>
        /// <returns></returns>
        public static int GetSitesCount(string hostName = null)
        {
            int count = 0;
            // Compatibility is checked on localhost, but counting uses hostName. Errors from the
            // counted host are not caught. Returns 0 when the check fails.
            if (IsIISCompatible())
            {
                using (ServerManager manager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
                {
                    foreach (Site site in manager.Sites)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Retreive the count of application pools configured in IIS on the host machine
        /// </summary>
        /// <returns></returns>
        public static int GetAppPoolsCount(string hostName = null)
        {
            int count = 0;
            if (IsIISCompatible())
            {
                using (ServerManager manager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
                {
                    foreach (ApplicationPool appPool in manager.ApplicationPools)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Retrieve the count of applications configured in IIS on the host machine
        /// </summary>
        /// <returns></returns>
        public static int GetApplicationsCount(string hostName = null)
        {
            int count = 0;
            if (IsIISCompatible())
            {
                using (ServerManager manager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
                {
                    foreach (Site site in manager.Sites)
                    {
                        foreach (Microsoft.Web.Administration.Application app in site.Applications)
                        {
                            count++;
                        }
                    }
                }
            }
            return count;
        }
        #endregion

        #region Actions / Utils

        /// <summary>
        /// Restarts (Recycles) an application pool running currently
        /// </summary>
        /// <param name="appPoolName"></param>
        /// <returns></returns>
        public static bool RecycleAppPool(string appPoolName, string hostName = null)
        {
            bool restarted = false;
            try
            {
                if (!String.IsNullOrEmpty(appPoolName) && IsIISCompatible())
                {
                    using (ServerManager manager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
                    {
                        ApplicationPool ap = manager.ApplicationPools[appPoolName];
                        if (ap != null)
                        {
                            // Only Started or Starting pools are recycled. Stopped or unknown
                            // pools return false.
                            if (ap.State == Microsoft.Web.Administration.ObjectState.Started ||
                                ap.State == Microsoft.Web.Administration.ObjectState.Starting)
                            {
                                ap.Recycle();
                                restarted = true;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return restarted;
        }
        #endregion
        #endregion
        #endregion

        internal ApplicationModel LoadApplication(
            SiteModel siteModel, Microsoft.Web.Administration.Application app)
        {
            if (siteModel == null || app == null)
            {
                return null;
            }
            // Returns null when either argument is null.
            return new ApplicationModel(siteModel, app.Path, app.ApplicationPoolName,
                app.EnabledProtocols);
        }

        #region Load section
        internal ConfigSectionModel LoadConfigSection(ApplicationModel appModel, Microsoft.Web.Administration.Application app)
        {
            if (app == null || appModel == null)
            {
                return null;
            }

            // Runs outside the try, so errors opening the configuration reach the caller, not the
            // event.
            Microsoft.Web.Administration.Configuration configuration = app.GetWebConfiguration();
            if (configuration == null)
            {
                return null;
            }

            try
            {
                // Only the appSettings section is read. Errors inside are raised through the event
                // without rethrowing, and null is returned.
                ConfigurationSection section = configuration.GetSection(IISManager.APPSETTINGS);
                if (section == null)
                {
                    return null;
                }

                ConfigSectionModel configSection = new ConfigSectionModel(appModel, IISManager.APPSETTINGS);
                foreach (ConfigurationElement item in section.GetCollection())
                {
                    ConfigElementModel element = LoadConfigElement(configSection, item);
                    configSection.AddElement(element);
                }
                return configSection;
            }
            catch (Exception e)
            {
                LogException(e, false);
                return null;
            }
        }

        internal ConfigElementModel LoadConfigElement(ConfigSectionModel section, ConfigurationElement item)
        {
            if (section == null || item == null)
            {
                return null;
            }

            ConfigElementModel element = new ConfigElementModel(section);
            foreach (ConfigurationAttribute attribute in item.Attributes)
            {
                // Every attribute is copied by name, not only key and value.
                element.AddAttribute(attribute.Name, attribute.Value);
            }
            return element;
        }
        #endregion

        #region Explored methods
        /// <summary>
        /// Keeps the pending list consistent. An element already tracked is dropped once its Change
        /// returns to None. An untracked element is added only when it carries a real change. A
        /// null element is ignored. Tracking relies on Contains, so it uses the element's Equals.
        /// </summary>
        internal void RegisterChange(IChange element)
        {
            if (element == null)
            {
                return;
            }

            // Update case
            if (changes.Contains(element))
            {
                if (element.Change == ChangeType.None)
                {
                    changes.Remove(element);
                }
                return;
            }

            // Add / Delete case
            if (element.Change != ChangeType.None)
            {
                changes.Add(element);
            }
        }

        private void LoadIIS7(List<string> appFilters)
        {
            try
            {
                ClearData();
                LoadSites(appFilters);
                // Lowercased because EnumerateAppPools compares against lowercased pool names.
                List<string> appPools = this.GetApplications().ConvertAll(p => p.ApplicationPool.ToLower());
                LoadApplicationPools(appPools);
                LoadWorkerProcesses();
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        private void LoadIIS7()
        {
            try
            {
                // Sites and pools are read through one connection. Worker processes are read
                // through a separate one after it is disposed.
                hostName = String.IsNullOrEmpty(hostName) ? LOCALHOST : hostName;
                using (ServerManager manager = ServerManager.OpenRemote(hostName))
                {
                    this.LoadSites(manager);
                    this.LoadApplicationPools(manager);
                }
                this.LoadW3WPModels();
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region What needs to first work

        private void LoadIIS6()
        {
        }

        /// <summary>
        /// Retrieve the information about the sites
        /// </summary>
        /// <param name="manager"></param>
        private void LoadSites(ServerManager manager)
        {
            try
            {
                // The lock is shared with Save, so a save never sees a half-filled list.
                lock (this.sites)
                {
                    sites.Clear();
                    foreach (Site site in manager.Sites)
                    {
                        SiteModel siteModel = GetSite(site);
                        sites.Add(siteModel);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Retrieve the information about the sites based on ONLY the application path in appFilter
        /// </summary>
        /// <param name="site"></param>
        /// <param name="appFilter"></param>
        private SiteModel GetSite(Site site, IList<string> appFilter = null)
        {
            SiteModel siteModel = null;
            if (site != null)
            {
                siteModel = GetSiteModel(site);

                foreach (Microsoft.Web.Administration.Application app in site.Applications)
                {
                    // Entries are compared, ignoring case, against the site name joined to the
                    // app path. Site "Default Web Site" with app path "/api" needs the entry
                    // "default web site/api", and the root app needs "default web site/", in
                    // any case.
                    if (appFilter == null || new List<string>(appFilter).Exists(f => f.ToLower() == (site.Name + app.Path).ToLower()))
                    {
                        ApplicationModel appConfig = LoadApplication(siteModel, app);
                        siteModel.AddApplication(appConfig);
                    }
                }
            }
            return siteModel;
        }

        /// <summary>
        /// Prepares a site model from an IIS Site 
        /// </summary>
        /// <param name="site"></param>
        /// <returns></returns>
        private SiteModel GetSiteModel(Site site)
        {
            SiteModel siteModel = null;
            if (site != null)
            {
                siteModel = new SiteModel(this, site.Name, site.Id);

                // Binding details are read only when the stored bindings.enabled value parses as
                // true. When the key is missing, the indexer returns 0, "0" fails bool.TryParse,
                // and bindings stay off.
                object bindingValue = this[ConfigurationConstants.BINDINGS_INFO];
                bool bAddBindingInfo = false;

                if (bindingValue == null)
                {
                    bindingValue = "";
                }
                bool.TryParse(bindingValue.ToString(), out bAddBindingInfo);

                if (bAddBindingInfo)
                {
                    int limit;
                    // A missing or unparsable bindings.limit yields 0. Zero means no cap and is
                    // replaced by the site's binding count.
                    int.TryParse((this[ConfigurationConstants.BINDINGS_LIMIT] ?? 0).ToString(), out limit);
                    if (limit == 0)
                    {
                        limit = site.Bindings.Count;
                    }

                    // Every binding, including those skipped by the check below, uses up one unit
                    // of limit, and the loop stops only once limit drops below zero. So with limit
                    // 2 the bindings at positions 0, 1 and 2 are visited, and with a negative
                    // limit only the first is.
                    foreach (Binding binding in site.Bindings)
                    {
                        if (binding != null && binding.EndPoint != null && binding.IsIPPortHostBinding)
                        {
                            BindingModel bindingModel = new BindingModel(
                                binding.Protocol, binding.Host, binding.EndPoint.Port,
                                binding.EndPoint.Address.ToString(), binding.BindingInformation);
                            siteModel.AddBinding(bindingModel);
                        }
                        limit--;
                        if (0 > limit)
                        {
                            break;
                        }
                    }
                }

                // Set the default value as unknown
                siteModel.State = Enumerations.ObjectState.Unknown;
                try
                {
                    // The cast is by numeric value into the library's own enumeration. If reading
                    // the state throws, Unknown is kept.
                    siteModel.State = (Enumerations.ObjectState)site.State;
                }
                catch (Exception)
                {
                    // Exception ignored 
                }

                // Failed-request tracing fields are set only when the site has that configuration.
                siteModel.HasFailedRequestTracing = site.TraceFailedRequestsLogging != null;
                if (siteModel.HasFailedRequestTracing)
                {
                    siteModel.IsFailedRequestTracingEnabled =
                        site.TraceFailedRequestsLogging.Enabled;
                }
            }
            return siteModel;
        }
        /// <summary>
        /// Retrieve the application pool information
        /// </summary>
        /// <param name="manager"></param>
        private void LoadApplicationPools(ServerManager manager)
        {
            if (manager == null)
            {
                return;
            }

            try
            {
                // The pools are cleared before refilling, so a failure mid-way leaves a partial
                // list.
                applicationPools.Clear();
                foreach (ApplicationPool appPool in manager.ApplicationPools)
                {
                    IApplicationPool appPoolModel = GetAppPool(appPool);
                    applicationPools.Add(appPoolModel);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Retreive an app pool model
        /// </summary>
        /// <param name="appPool"></param>
        /// <returns></returns>
        private IApplicationPool GetAppPool(ApplicationPool appPool)
        {
            IApplicationPool appPoolModel = null;
            if (appPool != null && appPool.ProcessModel != null)
            {
                Enumerations.ObjectState state = Enumerations.ObjectState.Unknown;
                try
                {
                    state = (Enumerations.ObjectState)appPool.State;
                }
                catch (Exception)
                {
                    // Exception ignored
                }
                // TimeSpan.Minutes is the minutes component only, in the range 0 to 59. An idle
                // timeout of 1 hour 30 minutes passes 30.
                appPoolModel = new ApplicationPoolModel(appPool.Name, appPool.AutoStart,
                    appPool.Enable32BitAppOnWin64, appPool.ManagedRuntimeVersion,
                    appPool.ProcessModel.IdleTimeout.Minutes,
                    appPool.ProcessModel.LoadUserProfile,
                    appPool.ProcessModel.MaxProcesses,
                    appPool.ProcessModel.PingingEnabled, state);
            }
            return appPoolModel;
        }

        /// <summary>
        /// Enumerate the worker processes
        /// </summary>
        private void LoadW3WPModels()
        {
            try
            {
                // The server is queried before the lock is taken, so the lock is held only while
                // the dictionary is swapped.
                List<WorkerProcessModel> workerProcessList = this.EnumerateWorkerProcess();
                lock (this.workerProcesses)
                {
                    workerProcesses.Clear();
                    foreach (WorkerProcessModel process in workerProcessList)
                    {
                        // Entries are keyed by process id, so a repeated id keeps the last process
                        // seen.
                        workerProcesses[process.ProcessId] = process;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Save the changes of the applications of a site
        /// </summary>
        /// <param name="site"></param>
        /// <param name="siteChanges"></param>
        private void SaveApplicationChanges(Site site, List<IChange> siteChanges)
        {
            if (site == null || siteChanges == null || siteChanges.Count == 0)
            {
                return;
            }

            try
            {
                foreach (Microsoft.Web.Administration.Application application in site.Applications)
                {
                    // Applications are matched by exact, case-sensitive path.
                    List<IChange> appChanges = siteChanges.FindAll(p => p != null && p.Path == application.Path);
                    for (int index = 0; index < appChanges.Count; index++)
                    {
                        SaveSectionChanges(application, appChanges);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void SaveSectionChanges(Microsoft.Web.Administration.Application application,
            List<IChange> appChanges)
        {
            if (application == null || appChanges == null || appChanges.Count == 0)
            {
                return;
            }

            Microsoft.Web.Administration.Configuration configuration = application.GetWebConfiguration();
            try
            {
                // Only appSettings changes are written. Elements of other sections are left out.
                ConfigurationSection section = configuration.GetSection(IISManager.APPSETTINGS);
                List<IElement> sectionChanges = appChanges.FindAll(p => p is IElement).ConvertAll(
                    Extensions.Extensions.Converter<IChange, IElement>);
                // Changes that convert to null are dropped.
                sectionChanges.RemoveAll(p => p == null);
                List<IElement> appSettingChanges = sectionChanges.FindAll(p => p.Section == IISManager.APPSETTINGS);
                for (int index = 0; index < appSettingChanges.Count; index++)
                {
                    SaveElementChanges(section, appSettingChanges);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void SaveElementChanges(ConfigurationSection section, List<IElement> sectionChanges)
        {
            if (section == null || sectionChanges == null || sectionChanges.Count == 0)
            {
                return;
            }

            try
            {
                ConfigurationElementCollection collection = section.GetCollection();
                // Changes with no key, or marked None, are left out and never written.
                List<IElement> elementChanges = sectionChanges.FindAll(p => p != null &&
                    !string.IsNullOrEmpty(p.Key) && p.Change != ChangeType.None);

                for (int index = 0; index < elementChanges.Count; index++)
                {
                    Microsoft.Web.Administration.ConfigurationElement element = null;
                    ConfigurationAttributeCollection attrCollection = null;
                    for (int innerIndex = 0; innerIndex < collection.Count; innerIndex++)
                    {
                        attrCollection = collection[innerIndex].Attributes;
                        // An existing entry is found by exact object equality on its "key"
                        // attribute, which makes the match case-sensitive. Only the first matching
                        // entry is touched.
                        if (attrCollection["key"] != null &&
                            object.Equals(attrCollection["key"].Value, elementChanges[index].Key))
                        {
                            element = collection[innerIndex];
                            // The value is written as soon as the key matches, whatever the change
                            // type. A Delete therefore writes the value and then removes the
                            // entry.
                            attrCollection["value"].Value = elementChanges[index].Value;
                            break;
                        }
                    }

                    if (element != null && elementChanges[index].Change == ChangeType.Delete)
                    {
                        collection.Remove(element);
                    }
                    else if (element == null)
                    {
                        if (elementChanges[index].Change == ChangeType.Add ||
                            elementChanges[index].Change == ChangeType.Update)
                        {
                            element = collection.CreateElement();
                            element.SetAttributeValue("key", elementChanges[index].Key);
                            element.SetAttributeValue("value", elementChanges[index].Value);
                            collection.Add(element);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private ConfigElementModel QueryConfiguration(string key, string configSection, string appPath, string siteName)
        {
            // Any empty argument returns null. Errors are raised through the event without
            // rethrowing.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(configSection) ||
                string.IsNullOrEmpty(appPath) || string.IsNullOrEmpty(siteName))
            {
                return null;
            }

            try
            {
                ConfigSectionModel section = QueryConfigSection(configSection, appPath, siteName);
                if (section == null)
                {
                    return null;
                }
                return section.GetElement(key);
            }
            catch (Exception ex)
            {
                LogException(ex, false);
            }

            return null;
        }

        private ConfigSectionModel QueryConfigSection(string configSection, string appPath, string siteName)
        {
            if (this.sites == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(configSection) || string.IsNullOrEmpty(appPath) ||
                string.IsNullOrEmpty(siteName))
            {
                return null;
            }

            // Site names are matched exactly, with case.
            SiteModel site = this.sites.Find(p => p.Name == siteName);
            if (site == null)
            {
                return null;
            }

            ApplicationModel app = site.GetApplicationByPath(appPath);
            return QueryConfigSection(configSection, app);
        }

        private ConfigSectionModel QueryConfigSection(string configSection, ApplicationModel app)
        {
            if (app == null || string.IsNullOrEmpty(configSection))
            {
                return null;
            }
            return app.GetSection(configSection);
        }

        /// <summary>
        /// Log the exception
        /// </summary>
        /// <param name="e"></param>
        private void LogException(Exception e, bool bThrowExceptions = true)
        {
            // A null exception is ignored. The event is raised before the optional rethrow, so
            // handlers run even when the caller then catches.
            if (e == null)
            {
                return;
            }
            if (ExceptionEvent != null)
            {
                ExceptionEvent(this, (ExceptionEventArgs)e);
            }
            if (bThrowExceptions)
            {
                throw e;
            }
        }

        /// <summary>
        /// Filter the applications of a site based on app pools names 
        /// specified in the activeAppPools parameter
        /// </summary>
        /// <param name="activeApppools"></param>
        /// <returns></returns>
        private List<SiteModel> FilterAppsByAppPools(List<string> activeApppools)
        {
            List<SiteModel> siteModels = new List<SiteModel>();
            try
            {
                using (ServerManager manager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
                {
                    foreach (Site site in manager.Sites)
                    {
                        SiteModel siteModel = GetSiteModel(site);

                        foreach (Microsoft.Web.Administration.Application app in
                            site.Applications)
                        {
                            // Entries in activeApppools must be lowercase to match.
                            if (activeApppools.Contains(app.ApplicationPoolName.ToLower()))
                            {
                                ApplicationModel appModel = LoadApplication(siteModel, app);
                                siteModel.AddApplication(appModel);
                            }
                        }
                        // Each site is added even when none of its apps matched.
                        siteModels.Add(siteModel);
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                siteModels = null;
            }
            return siteModels;
        }

        /// <summary>
        /// Retreive and load only the sites (with the application paths) based on the site names and app paths given 
        /// as filter
        /// </summary>
        /// <param name="appFilters"></param>
        private List<SiteModel> EnumerateSites(List<string> appFilters)
        {
            List<SiteModel> sitesList = new List<SiteModel>();
            try
            {
                using (ServerManager manager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
                {
                    foreach (Site site in manager.Sites)
                    {
                        string sitePath = (site.Name + "/").ToLower();
                        // Sites are picked by a lowercased substring test, so a filter "shop web/"
                        // also selects a site named "web". Apps are then filtered in GetSite, also
                        // ignoring case.
                        if (appFilters.Exists(p => p.ToLower().Contains(sitePath)))
                        {
                            SiteModel siteModel = GetSite(site, appFilters);
                            if (sites != null) // only if the sites are loaded
                            {
                                sitesList.Add(siteModel);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogException(e);
            }
            return sitesList;
        }

        /// <summary>
        /// Retreive and load only the site information
        /// based on the app pool names given as filter
        /// </summary>
        /// <param name="appPoolFilters"></param>
        private List<IApplicationPool> EnumerateAppPools(IList<string> appPoolFilters)
        {
            List<IApplicationPool> appPoolList = new List<IApplicationPool>();
            try
            {
                using (ServerManager manager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
                {
                    foreach (ApplicationPool appPool in manager.ApplicationPools)
                    {
                        // Entries in appPoolFilters must be lowercase to match. A null filter list
                        // throws here. Pools without a model are skipped.
                        if (appPoolFilters.Contains(appPool.Name.ToLower()))
                        {
                            IApplicationPool appPoolModel = GetAppPool(appPool);
                            if (appPoolModel != null)
                            {
                                appPoolList.Add(appPoolModel);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogException(e);
            }
            return appPoolList;
        }

        private List<WorkerProcessModel> EnumerateWorkerProcess()
        {
            List<WorkerProcessModel> workerProcessList = new List<WorkerProcessModel>();
            using (ServerManager manager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
            {
                // Yields an empty list when no worker process is running or they cannot be read.
                // Other errors are not caught here.
                if (CanLoadW3WPModels(manager))
                {
                    foreach (WorkerProcess wp in manager.WorkerProcesses)
                    {
                        if (wp != null)
                        {
                            WorkerProcessModel wpModel = new WorkerProcessModel(
                                wp.ProcessId, wp.AppPoolName);
                            if (wp.ApplicationDomains != null)
                            {
                                foreach (ApplicationDomain appDomain in wp.ApplicationDomains)
                                {
                                    wpModel.AddAppDomain(appDomain.Id);
                                }
                            }
                            workerProcessList.Add(wpModel);
                        }
                    }
                }
            }
            return workerProcessList;
        }

        private bool CanLoadW3WPModels(ServerManager manager)
        {
            bool canLoad = false;
            if (manager == null)
            {
                return canLoad;
            }

            try
            {
                // Errors while reading the processes count as nothing to load, not as a failure.
                canLoad = manager.WorkerProcesses.Count > 0;
            }
            catch (Exception)
            {
                canLoad = false;
            }
            return canLoad;
        }

        /// <summary>
        /// Clears the data 
        /// </summary>
        private void ClearData()
        {
            if (sites != null)
            {
                try
                {
                    // Each site and worker process is cleared through its own Clear before the
                    // lists are emptied. Errors are raised and rethrown.
                    sites.ForEach(p => p.Clear());
                    sites.Clear();
                }
                catch (Exception ex)
                {
                    LogException(ex, true);
                }
            }
            if (workerProcesses != null)
            {
                try
                {
                    foreach (KeyValuePair<int, IWorkerProcess> wp in workerProcesses)
                    {
                        wp.Value.Clear();
                    }
                    workerProcesses.Clear();
                }
                catch (Exception ex)
                {
                    LogException(ex, true);
                }
            }
            if (applicationPools != null)
            {
                applicationPools.Clear();
            }
        }
        #endregion

        #region Private Members
        private List<SiteModel> sites;

        private Dictionary<int, IWorkerProcess> workerProcesses;

        private List<IApplicationPool> applicationPools;

        private string hostName;

        /// <summary>
        /// Pending edits wait here until Save commits them or discards them on failure.
        /// </summary>
        private List<IChange> changes = new List<IChange>();

        private Dictionary<string, object> configSettings = new Dictionary<string, object>();
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Only clears the in-memory data and options. No server connection is held between
            // calls.
            Clear();
        }

        #endregion
    }
}
