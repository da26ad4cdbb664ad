/*
 * Reads IIS sites, applications, application pools and worker processes through a
 * Microsoft.Web.Administration ServerManager and caches them as models. Callers can query those
 * models, stage appSettings edits and write the edits back. Instance load methods open a
 * ServerManager on the stored host name, turn each IIS object into a model and replace the
 * matching cached collection; the query methods after that read only the cache. Config edits
 * change the section models and are recorded in the pending change list, and Save matches them to
 * live sites and application paths by name, writes them into each application's web configuration
 * and commits. Failures go through LogException, which raises ExceptionEvent and by default
 * rethrows, while the static helpers open their own short-lived managers and never touch the
 * cache.
 */
#region References

using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using WebServerManager.Extensions;
using WebServerManager.Interface;
using WebServerManager.Model;
using WebServerManager.EventArgs;
using WebServerManager.Enumerations;
using Site = Microsoft.Web.Administration.Site;
using System.Collections;

#endregion

namespace WebServerManager
{
    /// <summary>
    /// Exposes the sites, applications, application pools and worker processes of IIS through its server manager.
    /// </summary>
    public class IISManager : IDisposable
    {
        #region Constants

        /// <summary>
        /// Name of the only configuration section this class reads into models and writes back on
        /// Save.
        /// </summary>
        public const string APPSETTINGS = "appSettings";

        /// <summary>
        /// Host used when no host name is given, and the only host the static checks
        /// IsIISCompatible, IsSiteActive and IsApplicationPoolActive open.
        /// </summary>
        public const string LOCALHOST = "localhost";

        /// <summary>
        /// Service name handed to ServiceController by IsW3SVCRunning.
        /// </summary>
        public const string W3SVC = "w3svc";

        #endregion

        #region Events

        /// <summary>
        /// Raised by LogException for each exception it handles, before the exception is rethrown.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> ExceptionEvent;

        #endregion

        #region Fields

        /// <summary>
        /// Pending config element edits. RegisterChange adds each element reference at most once,
        /// and Save empties the list whether it succeeds or fails.
        /// </summary>
        private List<IChange> changes = new List<IChange>();
        /// <summary>
        /// Cached site models, replaced by the site load methods and read by the query methods.
        /// LoadSites(manager) and Save lock on it.
        /// </summary>
        private List<SiteModel> sites;
        /// <summary>
        /// Worker process models keyed by process id. LoadW3WPModels assigns by key, so a repeated
        /// id keeps the last model read.
        /// </summary>
        private Dictionary<int, IWorkerProcess> workerProcesses;
        private List<IApplicationPool> applicationPools;
        /// <summary>
        /// Host given to ServerManager.OpenRemote by the instance loads, by Save and by the
        /// enumerate helpers.
        /// </summary>
        private string hostName;
        #endregion
        #region Constructors

        /// <summary>
        /// A null or empty host name becomes localhost. The collections start empty, so queries
        /// made before any load return empty or null results instead of throwing.
        /// </summary>
        public IISManager(string hostName = null)
        {
            this.sites = new List<SiteModel>();
            this.workerProcesses = new Dictionary<int, IWorkerProcess>();
            this.applicationPools = new List<IApplicationPool>();
            this.hostName = string.IsNullOrEmpty(hostName) ? LOCALHOST : hostName;
        }
        #endregion
        #region Properties

        public IEnumerable<SiteModel> Sites
        {
            // Returns the internal list itself, so callers see later loads and Clear as they
            // happen.
            get { return this.sites; }
        }

        public IDictionary<int, IWorkerProcess> WorkerProcesses
        {
            // Exposed as a mutable dictionary, so callers can change the cache directly.
            get { return this.workerProcesses; }
        }

        public IEnumerable<IApplicationPool> ApplicationPools
        {
            get { return this.applicationPools; }
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// W3SVC service status
        /// </summary>
        /// <returns>True if the service is running, if any errors occur they are ignored and false returned (assuming it is not running)</returns>
        public static bool IsW3SVCRunning()
        {
            // Stays false unless the status read succeeds and reports Running.
            bool result = false;
            try
            {
                // The controller itself does not query the service. A missing service or access
                // failure surfaces when Status is read, and the catch turns it into false.
                ServiceController con = new ServiceController(W3SVC);
                result = con.Status == ServiceControllerStatus.Running;
            }
            catch
            {
                return false;
            }
            return result;
        }

        /// <summary>
        /// Queries the local server and takes the first site whose name, ignoring case, is a prefix
        /// of applicationPath. If no site matches, reading State throws, and like any other failure
        /// the catch makes the result true.
        /// </summary>
        public static bool IsSiteActive(string applicationPath, string hostName = null)
        {
            try
            {
                using (ServerManager serverManager = ServerManager.OpenRemote(LOCALHOST))
                {
                    // Prefix matching follows IIS site order. With sites "Default" and "Default
                    // Web Site", the path "Default Web Site/app" matches whichever of the two
                    // comes first.
                    Site appsite = serverManager.Sites.FirstOrDefault(x => applicationPath.ToLower().StartsWith(x.Name.ToLower()));

                    return (appsite.State == ObjectState.Started);
                }
            }
            catch { }
            // Any failure counts as active, so callers are not blocked when IIS cannot be read.
            return true;
        }

        /// <summary>
        /// Resolves the site by name prefix, then the application whose path is a suffix of
        /// applicationPath, then the pool by name ignoring case. A missing step makes the next line
        /// throw, and the catch then returns true.
        /// </summary>
        public static bool IsApplicationPoolActive(string applicationPath)
        {
            try
            {
                using (ServerManager serverManager = ServerManager.OpenRemote(LOCALHOST))
                {
                    Site appsite = serverManager.Sites.FirstOrDefault(x => applicationPath.ToLower().StartsWith(x.Name.ToLower()));
                    // For "Default Web Site/app", the application with path "/app" matches. The
                    // first application in the site's order whose path is a suffix wins.
                    string appPoolName = appsite.Applications.FirstOrDefault(x => applicationPath.ToLower().EndsWith(x.Path.ToLower())).ApplicationPoolName;
                    ApplicationPool apppool = serverManager.ApplicationPools.FirstOrDefault(x => appPoolName.ToLower() == x.Name.ToLower());
                    return (apppool.State == ObjectState.Started);
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Load all IIS object models
        /// </summary>
        public void LoadIIS()
        {
            // Clears the cache and reloads everything. LogException rethrows by default, so after
            // ExceptionEvent fires the caller still receives the exception.
            try
            {
                // Clear any previously laodes models
                Clear();
                // One manager loads the sites and pools; the worker processes come through a
                // separate manager in EnumerateWorkerProcess.
                LoadIIS7();
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        public void LoadIIS(List<string> appFilters)
        {
            // Filters take the form site name plus application path, for example "Default Web
            // Site/app". An empty filter means a full load.
            if (appFilters == null || appFilters.Count == 0)
            {
                // load all ap[pools & sites
                LoadIIS();
                return;
            }
            // Unlike the full load, this path opens a separate manager for sites, for pools and
            // for worker processes.
            LoadIIS7(appFilters);
        }

        /// <summary>
        /// Load only Sites from IIS
        /// </summary>
        /// <returns></returns>
        public bool LoadSites()
        {
            // Returns false and leaves the cache untouched when the local IIS check fails.
            bool bSuccess = false;
            if (!IsIISCompatible())
            {
                return bSuccess;
            }

            try
            {
                // The manager is disposed once LoadSites(manager) has copied everything it needs
                // into models.
                using (ServerManager manager = ServerManager.OpenRemote(this.hostName))
                {
                    this.LoadSites(manager);
                }
                bSuccess = true;
            }
            catch (Exception ex)
            {
                // LogException rethrows here, so the caller gets the exception after
                // ExceptionEvent has fired.
                this.LogException(ex);
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// A null or empty filter leaves the cached sites as they were and returns false.
        /// </summary>
        public bool LoadSites(List<string> appFilters)
        {
            bool bSuccess = false;
            if (appFilters != null && appFilters.Count > 0)
            {
                try
                {
                    // The sites are enumerated before the cache is cleared, so a failure while
                    // enumerating leaves the old list in place.
                    List<SiteModel> sites = EnumerateSites(appFilters);
                    this.sites.Clear();
                    this.sites.AddRange(sites);
                    bSuccess = true;
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Load only app pools from IIS
        /// </summary>
        /// <returns></returns>
        public bool LoadApplicationPools()
        {
            // Same shape as LoadSites(): local compatibility check first, then a full replacement
            // of the pool cache from one manager.
            bool bSuccess = false;

            if (!IsIISCompatible())
            {
                return bSuccess;
            }

            try
            {
                using (ServerManager manager = ServerManager.OpenRemote(this.hostName ?? LOCALHOST))
                {
                    LoadApplicationPools(manager);
                }
                bSuccess = true;
            }
            catch (Exception ex)
            {
                this.LogException(ex);
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Filters must already be lower case, because pool names are lower-cased before they are
        /// compared.
        /// </summary>
        public bool LoadApplicationPools(IList<string> appPoolFilters)
        {
            bool bSuccess = false;
            try
            {
                // Pools are fetched first and the cache is replaced only after that succeeds. A
                // null filter list fails inside EnumerateAppPools.
                List<IApplicationPool> appPools = EnumerateAppPools(appPoolFilters);
                applicationPools.Clear();
                applicationPools.AddRange(appPools);
                bSuccess = true;
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            return bSuccess;
        }

        /// <summary>
        /// Load only w3wp.exe worker process models
        /// </summary>
        /// <returns></returns>
        public bool LoadWorkerProcesses()
        {
            bool bSuccess = false;

            // Worker processes are only loaded when the local IIS check passes; otherwise the
            // cache keeps its current entries and false is returned.
            if (IsIISCompatible())
            {
                try
                {
                    this.LoadW3WPModels();
                    bSuccess = true;
                }
                catch (Exception ex)
                {
                    this.LogException(ex);
                    bSuccess = false;
                }
            }
            return bSuccess;
        }

        /// <summary>
        /// Writes the pending appSettings edits to each application's web configuration and returns
        /// how many edits were pending after trimming. Entries that are null or whose Change is
        /// None are dropped first.
        /// </summary>
        public int Save()
        {
            int result = 0;

            // On any failure the pending edits are discarded and LogException raises
            // ExceptionEvent and rethrows, so staged edits must be made again.
            try
            {
                // Trim change collection
                this.changes.RemoveAll(p => p == null || p.Change == ChangeType.None);

                // Saves go to the same host name the models were loaded from.
                using (ServerManager manager = ServerManager.OpenRemote(this.hostName))
                {
                    // Perform saves for all sites
                    lock (this.sites)
                    {
                        // Sites come from a fresh manager, and changes are matched to them by
                        // exact, case-sensitive site name. Changes for a site name IIS does not
                        // have are counted but not written.
                        foreach (Site site in manager.Sites)
                        {
                            List<IChange> siteChanges = this.changes.FindAll(p => p.Site == site.Name);

                            // The body runs once for each change of the site and passes the whole
                            // siteChanges list every time. SaveElementChanges looks keys up before
                            // adding, so a later pass finds an added key already present and only
                            // sets its value again.
                            for (int index = 0; index < siteChanges.Count; index++)
                            {
                                this.SaveApplicationChanges(site, siteChanges);
                            }
                        }

                        // One commit writes every application's configuration edits from all sites
                        // together.
                        manager.CommitChanges();
                    }

                    // Update the result
                    result = this.changes.Count;
                    // The count is read before clearing, so it reflects the edits just written.
                    this.changes.Clear();
                }
            }
            catch (Exception ex)
            {
                // Clear the changes
                this.changes.Clear();
                LogException(ex);
                result = -1;
            }

            return result;
        }

        /// <summary>
        /// Get applications from each web site registered
        /// </summary>
        /// <returns></returns>
        public List<ApplicationModel> GetApplications()
        {
            // Returns null, not an empty list, when no sites are loaded; callers check for it.
            if (this.sites == null || this.sites.Count == 0)
            {
                return null;
            }

            // Applications are gathered in site order and then in each site's own application
            // order.
            List<ApplicationModel> apps = new List<ApplicationModel>();
            foreach (SiteModel item in this.sites)
            {
                apps.AddRange(item.Applications);
            }
            return apps;
        }

        /// <summary>
        /// Updates the value of an existing key or adds a new key/value element to the section
        /// model. Nothing reaches IIS until Save. If UpdateValue reports no change, Change is left
        /// as it was before registering.
        /// </summary>
        public void AddConfiguration(string key, string value, string configSection, string appPath, string siteName)
        {
            if (this.sites == null)
            {
                return;
            }

            try
            {
                // Query for the element
                ConfigElementModel element = this.QueryConfiguration(key, configSection, appPath, siteName);

                // Check if the element exists
                if (element != null)
                {
                    // Update the attribute value
                    if (element.ValueAttribute.UpdateValue(value))
                    {
                        element.Change = ChangeType.Update;
                    }
                }
                else
                {
                    // Add the element
                    ConfigSectionModel section = this.QueryConfigSection(configSection, appPath, siteName);
                    // The section is missing when the site or application was not loaded, for
                    // example after a filtered load, or when it had no appSettings. The call then
                    // does nothing.
                    if (section == null)
                    {
                        return;
                    }

                    // The new element carries "key" and "value" attributes, the same attribute
                    // names SaveElementChanges looks up and writes.
                    element = new ConfigElementModel(section);
                    element.AddAttribute("key", key);
                    element.AddAttribute("value", value);
                    section.AddElement(element);

                    // Mark as add
                    element.Change = ChangeType.Add;
                }

                // Register change
                RegisterChange(element);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// Removes the element from its section model and marks it Delete so that Save removes the
        /// key from the web configuration.
        /// </summary>
        public void RemoveConfiguration(string key, string configSection, string appPath, string siteName)
        {
            if (this.sites == null)
            {
                return;
            }

            try
            {
                // Query for the value
                ConfigElementModel element = this.QueryConfiguration(key, configSection, appPath, siteName);
                if (element != null)
                {
                    // Remove the element from the section
                    element.Parent.RemoveElement(element);
                    // Mark as delete
                    element.Change = ChangeType.Delete;
                }
                // When the key was not found, element is null and RegisterChange returns without
                // recording anything.
                RegisterChange(element);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// Reads only the cached models and does not touch IIS. It returns null when the key,
        /// section, application or site cannot be found.
        /// </summary>
        public string QueryConfigurationValue(string key, string configSection, string appPath, string siteName)
        {
            if (this.sites == null)
            {
                return null;
            }

            ConfigElementModel element = this.QueryConfiguration(key, configSection, appPath, siteName);
            if (element == null)
            {
                return null;
            }
            // Convert.ToString turns a null attribute value into an empty string, so a present key
            // never yields null here.
            return Convert.ToString(element.ValueAttribute.Value);
        }

        /// <summary>
        /// After Reset, RegisterChange removes an already-registered element whose Change is back
        /// to None, or records it if Reset left a change to save.
        /// </summary>
        public void ResetConfigurationValue(string key, string configSection, string appPath, string siteName)
        {
            if (this.sites == null)
            {
                return;
            }

            ConfigElementModel element = this.QueryConfiguration(key, configSection, appPath, siteName);
            if (element != null)
            {
                element.Reset();
                RegisterChange(element);
            }
        }

        /// <summary>
        /// Get applications for a process from each web site registered
        /// </summary>
        /// <param name="processId"></param>
        /// <returns></returns>
        public List<ApplicationModel> GetApplications(int processId)
        {
            // Returns an empty list, never null, when the process id is not cached or no sites are
            // loaded. Applications are matched by the pool name of the cached process.
            List<ApplicationModel> apps = new List<ApplicationModel>();

            if (this.workerProcesses != null && this.sites != null && this.workerProcesses.Count > 0 && this.sites.Count > 0 &&
                this.workerProcesses.ContainsKey(processId))
            {
                IWorkerProcess process = this.workerProcesses[processId];
                if (process != null)
                {
                    foreach (SiteModel item in this.sites)
                    {
                        apps.AddRange(item.GetApplicationsBasedOnAppPool(process.ApplicationPool));
                    }
                }
            }
            return apps;
        }

        /// <summary>
        /// Get Model of the worker process running the app domain on the path
        /// </summary>
        /// <param name="appPath"></param>
        /// <returns>returns process model otherwise null</returns>
        public IWorkerProcess GetWorkerProcess(string appPath)
        {
            IWorkerProcess workerProcess = null;
            // Searches the cached processes in dictionary order and returns the first one that
            // hosts the app domain of the application whose FullPath equals appPath exactly, with
            // case counted.
            if (this.workerProcesses != null && this.workerProcesses.Count > 0 && this.sites != null && this.sites.Count > 0)
            {
                var processModels = new List<IWorkerProcess>(this.workerProcesses.Values);
                workerProcess = processModels.Find(p =>
                                                       {
                                                           bool bResult = false;
                                                           if (p != null && p.ApplicationDomains != null)
                                                           {
                                                               // The application lookup runs again for each process
                                                               // checked. A null result means no process can match.
                                                               ApplicationModel appModel =
                                                                   GetApplications().Find(
                                                                       app => app.FullPath == appPath);
                                                               foreach (string id in p.ApplicationDomains)
                                                               {
                                                                   bResult = appModel != null && appModel.AppDomainId == id;
                                                                   if (bResult)
                                                                   {
                                                                       // Found the process
                                                                       break;
                                                                   }
                                                               }
                                                           }
                                                           return bResult;
                                                       });
            }
            return workerProcess;
        }

        /// <summary>
        /// Get the applications running in the app pool
        /// </summary>
        /// <param name="applicationPool"></param>
        /// <returns></returns>
        public List<string> GetApplications(string applicationPool)
        {
            // Pool names are compared exactly, with case counted. The result holds the FullPath of
            // each matching application and is empty when the pool name is null or empty or no
            // sites are loaded.
            List<string> result = new List<string>();

            // Check inputs
            if (!string.IsNullOrEmpty(applicationPool))
            {
                List<ApplicationModel> applications = this.GetApplications();
                if (applications != null && applications.Count > 0)
                {
                    // Find the apps in the app pool
                    applications = applications.FindAll(p => p.ApplicationPool == applicationPool);

                    // Result containes the list of Physical Paths of these apps
                    result = applications.ConvertAll(p => p.FullPath);
                }
            }

            return result;
        }

        public ApplicationModel GetApplication(string appPath)
        {
            // Looks up the application by FullPath, ignoring case, and takes the first match in
            // site order. Null or empty input, or no loaded sites, returns null.
            if (this.sites == null || this.sites.Count == 0 || string.IsNullOrEmpty(appPath))
            {
                return null;
            }

            ApplicationModel app = null;

            foreach (SiteModel item in this.sites)
            {
                // The collection is copied into a List so that Find can be used on it.
                List<ApplicationModel> apps = new List<ApplicationModel>(item.Applications);
                app = apps.Find(p => string.Equals(p.FullPath, appPath, StringComparison.OrdinalIgnoreCase));
                if (app != null)
                {
                    break;
                }
            }
            return app;
        }

        /// <summary>
        /// Get all the applications registered on the machine with specified bitness
        /// </summary>
        /// <param name="x86"></param>
        /// <returns></returns>
        public List<ApplicationModel> GetApplications(bool x86)
        {
            // No loaded sites give no applications; an application whose pool is not loaded
            // counts as 64-bit, the pool default.
            List<ApplicationModel> apps = GetApplications() ?? new List<ApplicationModel>();
            // For example, an application in a cached pool with Is32Bit true appears only in the
            // x86 result.
            return x86
                       ? apps.FindAll(p => GetAppPool(p.ApplicationPool)?.Is32Bit == true)
                       : apps.FindAll(p => GetAppPool(p.ApplicationPool)?.Is32Bit != true);
        }

        public SiteModel GetSite(string siteName)
        {
            // Site names are compared ignoring case, unlike QueryConfigSection, which compares
            // them exactly.
            if (this.sites == null || this.sites.Count == 0 || string.IsNullOrEmpty(siteName))
            {
                return null;
            }

            return this.sites.Find(p => string.Equals(p.Name, siteName, StringComparison.OrdinalIgnoreCase));
        }

        public IApplicationPool GetAppPool(string applicationPoolName)
        {
            IApplicationPool result = null;
            if (this.applicationPools != null)
            {
                // Pool names are compared ignoring case. The result is null when no cached pool
                // matches.
                result = this.applicationPools.Find(p => string.Equals(p.Name, applicationPoolName, StringComparison.OrdinalIgnoreCase));
            }

            return result;
        }

        /// <summary>
        /// Each cached model's own Clear runs before the collection is emptied. LogException
        /// rethrows, so if clearing a site fails, the worker processes and pools are left as they
        /// were.
        /// </summary>
        public void Clear()
        {
            if (this.sites != null)
            {
                try
                {
                    this.sites.ForEach(p => p.Clear());
                    this.sites.Clear();
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }
            }

            if (this.workerProcesses != null)
            {
                try
                {
                    foreach (var process in this.workerProcesses)
                    {
                        process.Value.Clear();
                    }
                    this.workerProcesses.Clear();
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }
            }

            if (this.applicationPools != null)
            {
                this.applicationPools.Clear();
            }
        }

        public List<ApplicationModel> GetActiveApps()
        {
            // Stays null when no pool has a running worker process.
            List<ApplicationModel> activeApps = null;
            List<IApplicationPool> appPools = this.GetActiveAppPools();

            if (appPools != null && appPools.Count > 0)
            {
                // Lower-cased because FilterAppsByAppPools lower-cases each application's pool
                // name before comparing.
                List<string> activeApppools = appPools.ConvertAll(p => p.Name.ToLower());

                // Builds fresh site models from the server, not from the cache. Sites with no
                // application in an active pool are still returned, but contribute no
                // applications.
                List<SiteModel> activeSites = FilterAppsByAppPools(activeApppools);
                if (activeSites != null)
                {
                    activeApps = new List<ApplicationModel>();
                    foreach (SiteModel item in activeSites)
                    {                        
                        activeApps.AddRange(item.Applications);
                    }
                }                
            }
            return activeApps;
        }

        /// <summary>
        /// Get the active app pools (having worker processes)
        /// </summary>
        /// <returns></returns>
        public List<IApplicationPool> GetActiveAppPools()
        {
            // Reads the server's worker processes live rather than the cached dictionary, which is
            // only checked for null. Returns null when no worker process runs.
            List<IApplicationPool> appPools = null;

            if (this.workerProcesses != null)
            {
                List<WorkerProcessModel> processModels = EnumerateWorkerProcess();
                if (processModels != null && processModels.Count > 0)
                {
                    // Pool names are lower-cased to match the lower-cased pool names
                    // EnumerateAppPools compares against.
                    List<string> activeAppPoolNames = processModels.ConvertAll(p => p.ApplicationPool.ToLower());

                    appPools = EnumerateAppPools(activeAppPoolNames);
                }
            }
            return appPools;
        }

        #endregion

        #region Static API

        /// <summary>
        /// Check if IIS enabled on the machine
        /// </summary>
        /// <returns></returns>
        public static bool IsIISCompatible()
        {
            // Probes only localhost. A site count is never negative, so any successful read
            // returns true, and a failure to open the manager or read the sites returns false.
            try
            {
                int numSites = -1;
                using (ServerManager manager = ServerManager.OpenRemote(LOCALHOST))
                {
                    numSites = manager.Sites.Count;
                }
                return numSites >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Counts sites on the given host, or on localhost when none is given. Returns 0 when the
        /// local check fails; errors opening the given host are not caught.
        /// </summary>
        public static int GetSitesCount(string hostName = null)
        {
            int count = 0;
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
        /// Counts pools on the given host; the local check and error handling work as in
        /// GetSitesCount.
        /// </summary>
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
        /// Counts every application of every site, so each site's root application counts too. A
        /// host with two sites, each holding only its root application, gives 2.
        /// </summary>
        public static int GetApplicationsCount(string hostName = null)
        {
            int count = 0;
            if (IsIISCompatible())
            {
                using (ServerManager manager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
                {
                    foreach (Site site in manager.Sites)
                    {
                        foreach (Application app in site.Applications)
                        {
                            count++;
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Recycles the named pool only when it is Started or Starting. It returns false for an
        /// empty name, an unknown or stopped pool, or any exception.
        /// </summary>
        public static bool RecycleAppPool(string appPoolName,string hostName = null)
        {
            bool result = false;
            try
            {
                if(!string.IsNullOrEmpty(appPoolName) && IsIISCompatible())
                {
                    using(ServerManager manager = ServerManager.OpenRemote(hostName??LOCALHOST))
                    {
                        ApplicationPool appPool = manager.ApplicationPools[appPoolName];
                        if (appPool != null && (appPool.State == ObjectState.Started || appPool.State == ObjectState.Starting))
                        {
                            appPool.Recycle();
                            result = true;
                        }
                    }
                }
            }
            catch { }
            return result;
        }

        #endregion

        #region Internal methods

        internal ApplicationModel LoadApplication(SiteModel siteModel, Application app)
        {
            if (siteModel == null || app == null)
            {
                return null;
            }

            // Copies the path, pool name and enabled protocols of the application into a new model
            // attached to siteModel.
            return new ApplicationModel(siteModel, app.Path, app.ApplicationPoolName, app.EnabledProtocols);
        }

        /// <summary>
        /// Builds an appSettings model from the application's web configuration, copying every
        /// attribute of each element. Failures are logged without rethrowing and give null.
        /// </summary>
        internal ConfigSectionModel LoadConfigSection(ApplicationModel appModel, Application app)
        {
            if (app == null || appModel == null)
            {
                return null;
            }

            Configuration config = app.GetWebConfiguration();
            if (config == null)
            {
                return null;
            }
            try
            {
                ConfigurationSection section = config.GetSection(APPSETTINGS);
                if (section == null)
                {
                    return null;
                }

                ConfigSectionModel model = new ConfigSectionModel(appModel, APPSETTINGS);

                // lood all values
                foreach (ConfigurationElement item in section.GetCollection())
                {
                    ConfigElementModel value = this.LoadConfigElement(model, item);
                    model.AddElement(value);
                }
                return model;
            }
            catch (Exception ex)
            {
                this.LogException(ex, false);

                return null;
            }
        }

        internal ConfigElementModel LoadConfigElement(ConfigSectionModel section, ConfigurationElement item)
        {
            if (section == null || item == null)
            {
                return null;
            }

            ConfigElementModel model = new ConfigElementModel(section);
            // Every attribute is copied by name, so the model keeps whatever attributes the
            // element has besides key and value.
            foreach (ConfigurationAttribute attribute in item.Attributes)
            {
                model.AddAttribute(attribute.Name, attribute.Value);
            }

            return model;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Register changes
        /// </summary>
        /// <param name="element"></param>
        internal void RegisterChange(IChange element)
        {
            // Keeps a set of elements that have pending work. An element already registered is
            // dropped once its Change is back to None; otherwise it stays in the set once. A new
            // element is added only when it carries a change.
            if (element == null)
            {
                return;
            }

            // Check if the element is already registered
            if (this.changes.Contains(element))
            {
                // Remove if change if seted back to none
                if (element.Change == ChangeType.None)
                {
                    this.changes.Remove(element);
                }
                return;
            }

            if (element.Change != ChangeType.None)
            {
                // Add for new changes
                this.changes.Add(element);
            }
        }

        /// <summary>
        /// Runs the filtered loads in order: sites, then the pools used by their applications, then
        /// worker processes. If no site matches, GetApplications returns null, the ConvertAll
        /// throws, and the exception is logged and rethrown.
        /// </summary>
        private void LoadIIS7(List<string> appFilters)
        {
            try
            {
                // Reload all models
                this.Clear();

                // All sites have 1 or more applications
                this.LoadSites(appFilters);

                // Pool names are lower-cased because EnumerateAppPools compares lower-cased pool
                // names against this list.
                List<string> appPools = this.GetApplications().ConvertAll(p => p.ApplicationPool.ToLower());
                this.LoadApplicationPools(appPools);

                // Worker processes
                this.LoadWorkerProcesses();
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        private void LoadIIS7()
        {
            try
            {
                // Repeats the constructor's fallback so the load never opens an empty host name.
                this.hostName = string.IsNullOrEmpty(this.hostName) ? LOCALHOST : this.hostName;
                using (ServerManager manager = ServerManager.OpenRemote(this.hostName))
                {
                    // Web sites/Applications
                    this.LoadSites(manager);

                    // Application pools
                    this.LoadApplicationPools(manager);
                }

                this.LoadW3WPModels();
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void LoadIIS6()
        {
        }

        /// <summary>
        /// Replaces the cached sites under lock, with every application of each site.
        /// </summary>
        private void LoadSites(ServerManager manager)
        {
            try
            {
                lock (this.sites)
                {
                    this.sites.Clear();
                    foreach (Site item in manager.Sites)
                    {
                        SiteModel site = this.GetSite(item);
                        this.sites.Add(site);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// With no filter every application is loaded. With a filter, an application is kept only
        /// when the joined site name and path matches an entry.
        /// </summary>
        private SiteModel GetSite(Site site, IList<string> appFilter = null)
        {
            SiteModel model = null;
            if (site != null)
            {
                model = this.GetSiteModel(site);

                // Load its applications
                foreach (Application app in site.Applications)
                {
                    // Filters are compared, ignoring case, with the site name joined to the
                    // application path, for example "default web site/app"; the root application
                    // has path "/", so it becomes "default web site/".
                    if (appFilter == null || new List<string>(appFilter).Exists(f => f.ToLower() == (site.Name + app.Path).ToLower()))
                    {
                        // LoadApplication returns null only for null arguments, which cannot occur
                        // here because both site and app are known to be set.
                        ApplicationModel app31 = this.LoadApplication(model, app);
                        model.AddApplication(app31);
                    }
                }
            }
            return model;
        }

        /// <summary>
        /// Builds a site model with bindings, state and failed-request-tracing flags but no
        /// applications; callers add the applications they want.
        /// </summary>
        private SiteModel GetSiteModel(Site site)
        {
            SiteModel model = null;
            if (site != null)
            {
                model = new SiteModel(this, site.Name, site.Id);

                foreach (Binding item in site.Bindings)
                {
                    if (item != null)
                    {
                        // Port and address are taken only for IP:port:host bindings that have an
                        // endpoint. Other bindings get port 0 and an empty address but keep their
                        // raw binding information.
                        BindingModel binding = new BindingModel(
                            item.Protocol, item.Host,
                            item.EndPoint != null && item.IsIPPortHostBinding
                                ? item.EndPoint.Port
                                : 0,
                            item.EndPoint != null && item.IsIPPortHostBinding
                                ? item.EndPoint.Address.ToString()
                                : string.Empty,
                            item.BindingInformation);

                        model.AddBinding(binding);
                    }
                }
                // Unknown is set first so that it remains the state when reading site.State
                // throws.
                model.State = (int)ObjectState.Unknown;
                try
                {
                    //work around. At times site.State doesn't return appropriate value. It causes invalid cast exception
                    //it should be object state, not a string
                    model.State = (int)site.State;
                }
                catch(Exception e)
                {

                }

                // Failed request tracing
                model.HasFailedRequestTracing = site.TraceFailedRequestsLogging != null;
                // The enabled flag is read only when the tracing element exists; otherwise it
                // keeps the model's default.
                if (model.HasFailedRequestTracing)
                {
                    model.IsFailedRequestTracingEnabled = site.TraceFailedRequestsLogging.Enabled;
                }
            }

            return model;
        }

        /// <summary>
        /// Replaces the cached pools with one model per server pool. Whatever GetAppPool returns is
        /// added, including null for a pool without a process model.
        /// </summary>
        private void LoadApplicationPools(ServerManager manager)
        {
            if (manager == null)
            {
                return;
            }

            try
            {
                this.applicationPools.Clear();
                foreach (ApplicationPool item in manager.ApplicationPools)
                {
                    IApplicationPool appPool = this.GetAppPool(item);
                    this.applicationPools.Add(appPool);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private IApplicationPool GetAppPool(ApplicationPool appPool)
        {
            // Returns null when the pool or its process model is missing.
            IApplicationPool result = null;
            if (appPool != null && appPool.ProcessModel != null)
            {
                // Unknown stays the state when reading appPool.State throws.
                int state = (int)ObjectState.Unknown;
                try
                {
                    //work around. At times appPool.State doesn't return appropriate value. It causes invalid cast exception
                    //it should be object state, not a string
                    state = (int)appPool.State;
                }
                catch(Exception e)
                {

                }
                // IdleTimeout.Minutes is the minutes component of the TimeSpan, so a timeout of 1
                // hour 20 minutes is passed as 20.
                result = new ApplicationPoolModel(appPool.Name, appPool.AutoStart,
                                                  appPool.Enable32BitAppOnWin64,
                                                  appPool.ManagedRuntimeVersion,
                                                  appPool.ProcessModel.IdleTimeout.Minutes,
                                                  appPool.ProcessModel.LoadUserProfile,
                                                  appPool.ProcessModel.MaxProcesses,
                                                  appPool.ProcessModel.PingingEnabled,
                                                  state);
            }

            return result;
        }

        /// <summary>
        /// Enumerates before taking the lock, so the dictionary is locked only while it is cleared
        /// and refilled.
        /// </summary>
        private void LoadW3WPModels()
        {
            try
            {
                List<WorkerProcessModel> models = this.EnumerateWorkerProcess();
                lock (this.workerProcesses)
                {
                    this.workerProcesses.Clear();
                    foreach (WorkerProcessModel model in models)
                    {
                        this.workerProcesses[model.ProcessId] = model;
                    } 
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Changes are matched to applications by exact path, such as "/" for the root application
        /// or "/app". The section save runs once for each matching change, with the full list every
        /// time.
        /// </summary>
        private void SaveApplicationChanges(Site site, List<IChange> siteChanges)
        {
            if (site == null || siteChanges == null || siteChanges.Count == 0)
            {
                return;
            }

            try
            {
                // Perform save applications in the site
                foreach (Application application in site.Applications)
                {
                    List<IChange> appChanges = siteChanges.FindAll(p => p != null && p.Path == application.Path);
                    for (int index = 0; index < appChanges.Count; index++)
                    {
                        SaveSectionChanges(application,appChanges);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void SaveSectionChanges(Application application, List<IChange> appChanges)
        {
            if (application == null || appChanges == null || appChanges.Count == 0)
            {
                return;
            }

            // Opens the application's web.config-level configuration. Edits become persistent only
            // when Save commits the manager.
            Configuration config = application.GetWebConfiguration();
            try
            {
                ConfigurationSection section = config.GetSection(APPSETTINGS);

                // Retrieve the list of changes related to the section
                List<IElement> sectionChanges = appChanges.FindAll(p => p is IElement).ConvertAll(Extensions.Extensions.Converter<IChange, IElement>);
                // Drops the entries that the conversion left null.
                sectionChanges.RemoveAll(p => p == null);
                // Only elements of the appSettings section are written; changes to other sections
                // are counted in Save but not written.
                List<IElement> changes = sectionChanges.FindAll(p => p.Section == APPSETTINGS);

                // Perform save element changes
                for (int index = 0; index < changes.Count; index++)
                {
                    SaveElementChanges(section, changes);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Applies each change that has a key and pending work to the live appSettings collection.
        /// A found key has its value overwritten and is removed if marked Delete. A missing key is
        /// created for Add or Update, and a Delete for a missing key does nothing.
        /// </summary>
        private void SaveElementChanges(ConfigurationSection section, List<WebServerManager.Interface.IElement> sectionChanges)
        {
            if (section == null || sectionChanges == null || sectionChanges.Count == 0)
            {
                return;
            }

            try
            {
                // Iterate through the change lists
                var collection = section.GetCollection();
                // Elements with an empty key or no pending change are skipped.
                List<IElement> changes = sectionChanges.FindAll(p => p != null && !string.IsNullOrEmpty(p.Key) && p.Change != ChangeType.None);
                for (int index = 0; index < changes.Count; index++)
                {
                    ConfigurationElement element = null;
                    ConfigurationAttributeCollection elementAttributes = null;
                    for (int subIndex = 0; subIndex < collection.Count; subIndex++)
                    {
                        // Locate the appropriate variable (key)
                        elementAttributes = collection[subIndex].Attributes;
                        // The first element whose key attribute equals the change's key with
                        // object.Equals is used, which compares strings with case counted.
                        if (elementAttributes["key"] !=null &&  object.Equals(elementAttributes["key"].Value, changes[index].Key))
                        {
                            element = collection[subIndex];
                            elementAttributes["value"].Value = changes[index].Value;
                            break;
                        }
                    }

                    // Perform changes
                    if (element != null && changes[index].Change == ChangeType.Delete)
                    {
                        // Delete the key
                        collection.Remove(element);
                    }
                    else if (element == null)
                    {
                        // Create the key if necessary
                        if (changes[index].Change == ChangeType.Add ||
                            changes[index].Change == ChangeType.Update)
                        {
                            // add the item
                            element = collection.CreateElement();
                            // The new element gets the same key and value attributes that
                            // ConfigElementModel carries.
                            element.SetAttributeValue("key", changes[index].Key);
                            element.SetAttributeValue("value", changes[index].Value);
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

        /// <summary>
        /// Retrieve a value from the configuration file
        /// </summary>
        /// <param name="key">the app config key</param>
        /// <param name="configSection">the Configuration Section name e.g. appSettings</param>
        /// <param name="appPath">the FullPath of the web application</param>
        /// <param name="siteName">the IIS SiteName ot the web application</param>
        /// <returns></returns>
        private ConfigElementModel QueryConfiguration(string key, string configSection, string appPath, string siteName)
        {
            // All four inputs are required, and any null or empty one returns null.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(configSection) ||
                string.IsNullOrEmpty(appPath) || string.IsNullOrEmpty(siteName))
            {
                return null;
            }

            try
            {
                // Get the app config section model
                ConfigSectionModel section = this.QueryConfigSection(configSection, appPath, siteName);
                if (section == null)
                {
                    return null;
                }

                // The key lookup is left to the section model.
                return section.GetElement(key);
            }
            catch (Exception ex)
            {
                // Logged without rethrowing, so lookup failures give null instead of an exception.
                LogException(ex, false);
            }

            return null;
        }

        /// <summary>
        /// Get an app config section model from its application model
        /// </summary>
        /// <param name="configSection"></param>
        /// <param name="app"></param>
        /// <returns></returns>
        private ConfigSectionModel QueryConfigSection(string configSection, ApplicationModel app)
        {
            // Returns null for a null application, for example when the path matched no
            // application of the site.
            if (app == null || string.IsNullOrEmpty(configSection))
            {
                return null;
            }

            return app.GetSection(configSection);
        }

        /// <summary>
        /// Get an app config section model from its name
        /// </summary>
        /// <param name="configSection"></param>
        /// <param name="appPath"></param>
        /// <param name="siteName"></param>
        /// <returns></returns>
        private ConfigSectionModel QueryConfigSection(string configSection, string appPath, string siteName)
        {
            if (this.sites == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(configSection) || string.IsNullOrEmpty(appPath) || string.IsNullOrEmpty(siteName))
            {
                return null;
            }

            // Site names are compared exactly, with case counted, so "default web site" does not
            // find "Default Web Site".
            SiteModel site = this.sites.Find(p => p.Name == siteName);
            if (site == null)
            {
                return null;
            }

            // The lookup of the path within the site is left to the site model.
            ApplicationModel app = site.GetApplicationByPath(appPath);
            return this.QueryConfigSection(configSection, app);
        }

        /// <summary>
        /// Raises ExceptionEvent with the exception cast to ExceptionEventArgs, then rethrows
        /// unless bThrowExceptions is false. Most callers use the default and so rethrow.
        /// </summary>
        private void LogException(System.Exception e, bool bThrowExceptions = true)
        {
            if (e == null)
            {
                return;
            }

            // marshal to the listener
            if (this.ExceptionEvent != null)
            {
                this.ExceptionEvent(this, (ExceptionEventArgs)e);
            }

            if (bThrowExceptions)
            {
                // Throwing the variable restarts the stack trace at this line, so callers see this
                // method as the origin.
                throw e;
            }
        }

        /// <summary>
        /// Builds new site models from the server and keeps, for each site, only the applications
        /// whose lower-cased pool name is in the list. On failure the exception is logged and
        /// rethrown.
        /// </summary>
        private List<SiteModel> FilterAppsByAppPools(List<string> activeApppools)
        {
            List<SiteModel> filteredResult = new List<SiteModel>();
            try
            {
                using (ServerManager manager = ServerManager.OpenRemote(this.hostName ?? LOCALHOST))
                {
                    foreach (Site siteitem in manager.Sites)
                    {
                        SiteModel site = this.GetSiteModel(siteitem);
                        // Load its applications
                        foreach (Application app in siteitem.Applications)
                        {
                            // Requires the list entries to be lower-case, since only the
                            // application's pool name is lower-cased here.
                            if (activeApppools.Contains(app.ApplicationPoolName.ToLower()))
                            {
                                ApplicationModel app31 = this.LoadApplication(site, app);
                                site.AddApplication(app31);
                            }
                        }
                        filteredResult.Add(site);
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                filteredResult = null;
            }
            return filteredResult;
        }
        /// <summary>
        /// Picks the sites named in at least one filter and loads only their filtered applications.
        /// For example, the filter "Default Web Site/app" contains "default web site/" and so
        /// selects that site.
        /// </summary>
        private List<SiteModel> EnumerateSites(List<string> appFilters)
        {            
            List<SiteModel> filters = new List<SiteModel>();
            try
            {
                using (ServerManager manager = ServerManager.OpenRemote(this.hostName ?? LOCALHOST))
                {
                    foreach (Site siteitem in manager.Sites)
                    {
                        string sitePath = (siteitem.Name + "/").ToLower();
                        // A substring match, ignoring case: the filter is lower-cased and checked
                        // for the lower-cased site name followed by a slash.
                        if (appFilters.Exists(p => p.ToLower().Contains(sitePath)))
                        {
                            SiteModel site = this.GetSite(siteitem, appFilters);
                            if (this.sites != null)
                            {
                                filters.Add(site);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogException(ex);
            }
            return filters;
        }

        /// <summary>
        /// Returns models for the server pools whose lower-cased names are in the filter list;
        /// pools GetAppPool cannot model are skipped. Failures are logged and rethrown.
        /// </summary>
        private List<IApplicationPool> EnumerateAppPools(IList<string> appPoolFilters)
        {
            List<IApplicationPool> appPools = new List<IApplicationPool>();

            try
            {
                // Open a new manager
                using (ServerManager manager = ServerManager.OpenRemote(this.hostName ?? LOCALHOST))
                {
                    // enumerate registered application pools
                    foreach (ApplicationPool item in manager.ApplicationPools)
                    {
                        // List.Contains compares exactly, so an entry "DefaultAppPool" would never
                        // match, because the pool name is lower-cased here.
                        if (appPoolFilters.Contains(item.Name.ToLower()))
                        {
                            IApplicationPool appPool = GetAppPool(item);
                            if (appPool != null)
                            {
                                appPools.Add(appPool);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogException(ex);
            }
            return appPools;
        }
        /// <summary>
        /// Reads the server's running worker processes with their app domain ids. It has no catch,
        /// so errors opening the manager reach the caller, and the list is empty when no process
        /// runs.
        /// </summary>
        private List<WorkerProcessModel> EnumerateWorkerProcess()
        {
            List<WorkerProcessModel> processModels = new List<WorkerProcessModel>();

            using (ServerManager manager = ServerManager.OpenRemote(this.hostName ?? LOCALHOST))
            {
                // Checks the count first, so reading the collection is skipped when it fails or is
                // empty.
                if (this.CanLoadW3WPModels(manager))
                {
                    // enumerate remote WorkerProceses registered
                    foreach (WorkerProcess item in manager.WorkerProcesses)
                    {
                        if (item != null)
                        {
                            WorkerProcessModel model =
                                new WorkerProcessModel(item.ProcessId, item.AppPoolName);
                            if (item.ApplicationDomains != null)
                            {
                                for (int index = 0; index < item.ApplicationDomains.Count; index++)
                                {
                                    model.AddAppDomain(item.ApplicationDomains[index].Id);
                                }
                            }

                            processModels.Add(model);
                        }
                    }
                }
            }
            return processModels;
        }

        /// <summary>
        /// Check if any worker processes are running
        /// </summary>
        /// <returns></returns>
        private bool CanLoadW3WPModels(ServerManager manager)
        {
            // False for a null manager, for no running processes, or when the count cannot be
            // read.
            bool result = false;

            if (manager == null)
            {
                return result;
            }

            try
            {
                result = manager.WorkerProcesses.Count > 0;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Only the caches are cleared. No ServerManager is held between calls, since each one is
        /// opened and disposed inside a single method.
        /// </summary>
        public void Dispose()
        {
            this.Clear();
        }

        #endregion
    }
}
