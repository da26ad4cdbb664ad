using System;
using System.Collections.Generic;
using WebServerManager.Interface;

namespace WebServerManager.Util
{
    public class RecycleUtility
    {

        /// <summary>
        /// recycle the app pools which are used (or not used) by the given sites
        /// </summary>
        /// <param name="sitesCollection">sites which has application domains required for some application which has separate app pool</param>
        /// <param name="except">true to restart running application pools which are not in sites collection, false to restart running application pools which are in sites collection</param>
        /// <returns>no of app pools that has been recycled</returns>
        /// <remarks>littel change in code will lead to restart all running app pools</remarks>
        public static int RecycleAppPools(List<string> sitesCollection, bool except)
        {
            // An empty list is returned when loading fails or nothing matches, so the count can be
            // zero without any pool being touched.
            List<string> appPoolCollection = GetAppPools(sitesCollection, except);
            RecycleAppPools(appPoolCollection);
            return appPoolCollection.Count;
        }

        /// <summary>
        /// release all active application pools
        /// </summary>
        public static void RecycleAllAppPools()
        {
            List<string> runningAppPools = GetRunningAppPools();
            RecycleAppPools(runningAppPools);
        }

        /// <summary>
        /// recycle the provided app pool collection
        /// </summary>
        /// <param name="appPools">app pools to recycle</param>
        public static void RecycleAppPools(IList<string> appPools)
        {
            foreach (var appPool in appPools)
            {
                // Each pool is recycled by name through a static call, so one pool shared by
                // several chosen sites is recycled once because the list holds no duplicates.
                IISManager.RecycleAppPool(appPool);
            }
        }

        /// <summary>
        /// gets the currently running app pool names
        /// </summary>
        /// <returns>collection of app pools that are running (not stopped) in the server</returns>
        private static List<string> GetRunningAppPools()
        {
            List<string> appPools = new List<string>();
            List<IApplicationPool> runningAppPools = new List<IApplicationPool>();
            // Any failure while reading pools is swallowed and leaves the list empty, so a failed
            // read recycles nothing rather than throwing.
            try
            {
                using (IISManager iisManager = new IISManager())
                {
                    runningAppPools = iisManager.GetActiveAppPools();
                    if (runningAppPools != null)
                    {
                        appPools = runningAppPools.ConvertAll(delegate(IApplicationPool appPool)
                        {
                            return appPool.Name;
                        });
                    }
                }
            }
            catch
            {
            }
            return appPools;
        }

        /// <summary>
        /// based on the parameters, gets app pools used by list of sites
        /// </summary>
        /// <param name="sitesCollection">sites collection</param>
        /// <param name="except">true to return app pools other than sites collection , false to return app pools used by sites collection</param>
        /// <returns></returns>
        private static List<string> GetAppPools(List<string> sitesCollection, bool except = false)
        {
            //select those app pool belongs to the applications in the sites
            List<string> appPoolsOfAppsMappedToSites = new List<string>();
            List<string> appPoolsOfOtherApps = new List<string>();
            try
            {
                using (IISManager iisManager = new IISManager())
                {
                    iisManager.LoadIIS();
                    foreach (var app in iisManager.GetActiveApps())
                    {
                        // Site names are matched against the application's full path,
                        // case-insensitively, so a site entry must equal site name plus
                        // application path, for example "Default Web Site/" for a root
                        // application.
                        if (sitesCollection.Exists(delegate(string site) { return site.ToLower() == app.FullPath.ToLower(); }))
                        {
                            // Pool names are kept distinct in each list, so a pool serving several
                            // applications appears once.
                            if (!appPoolsOfAppsMappedToSites.Contains(app.ApplicationPool))
                            {
                                appPoolsOfAppsMappedToSites.Add(app.ApplicationPool);
                            }
                        }
                        else if (!appPoolsOfOtherApps.Contains(app.ApplicationPool))
                        {
                            appPoolsOfOtherApps.Add(app.ApplicationPool);
                        }
                    }
                }
            }
            catch
            {

            }
            // Only one of the two lists is returned; the other is cleared because it is no longer
            // needed.
            if (except)
            {
                appPoolsOfOtherApps.RemoveAll(delegate(string pool) { return appPoolsOfAppsMappedToSites.Contains(pool); });
                appPoolsOfAppsMappedToSites.Clear();
                return appPoolsOfOtherApps;
            }
            else
            {
                appPoolsOfOtherApps.Clear();
                return appPoolsOfAppsMappedToSites;
            }
        }
        
        private static Dictionary<string, string> GetIISApps()
        {
            Dictionary<string, string> iapApps = new Dictionary<string, string>();
            try
            {
                IISManager iisManager = new IISManager();
                iisManager.LoadIIS();
                List<Model.ApplicationModel> apps = iisManager.GetApplications();
                if (apps != null)
                {
                    foreach (var app in apps)
                    {
                        // Keys are lower-cased full paths; Add throws on a duplicate path, and the
                        // catch then returns the entries gathered so far.
                        iapApps.Add(app.FullPath.ToLower(), app.ApplicationPool);
                    }
                }
            }
            catch
            {

            }
            return iapApps;
        }

        private static bool IsAppPoolExists(string appPool, Dictionary<string, string> iisApps, IList<string> siteCollection)
        {
            bool exists = false;
            foreach (var site in siteCollection)
            {
                // The indexer throws when a site is not a key, so site names must already be
                // lower-cased full paths present in the dictionary.
                if (iisApps[site].Equals(appPool))
                {
                    exists = true;
                    break;
                }
            }
            return exists;
        }

    }
}
