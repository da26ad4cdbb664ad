using System;
using System.Collections.Generic;
using Wintellect.PowerCollections;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Process-wide filter state; all members are static and shared by every caller.
    /// </summary>
    public class AppFilter
    {
        private static readonly Set<String> filteredAppNames = new Set<String>();
        public static Boolean UseAppFilter { get; set; }
        public const String DEFAULT_DOMAIN = "DefaultDomain";

        public static IEnumerable<String> FilteredAppNames { get { return filteredAppNames; } }
        /*
         * <summary>Initialize the AppFitler with the application names to check</summary>
         * <param name="filters">The Filter will check the application path against these application names.</param>
         * <param name="useAppFilter">True if the Filter has to check application name patterns agains the application path</param>
         */

        public static Boolean Initialize(IEnumerable<String> filters, Boolean useAppFilter)
        {
            Boolean bRetVal = false;
            UseAppFilter = useAppFilter;
            // A null list keeps the existing names and reports success, while an empty list
            // reports false.
            if (filters == null) return true;

            List<String> appNameList = new List<String>(filters);
            if (appNameList.Count > 0)
            {
				foreach (String appName in appNameList)
				{
                	// Names are stored lower-cased and trimmed, so " App " and "app" become one
                	// entry in the set.
                	filteredAppNames.Add(appName.ToLower().Trim());
				}
                bRetVal = true;
            }

            return bRetVal;
        }

		/// <summary>
		/// Adds to the existing names; entries from earlier calls are never removed.
		/// </summary>
		public static Boolean ReInitialize(IEnumerable<String> filters, Boolean useAppFilter)
		{
			return Initialize(filters, useAppFilter);
		}


        /// <summary>
        /// Returns true to skip. With the filter off, only the default domain is skipped; with it
        /// on, only names not in the set are skipped.
        /// </summary>
        public static Boolean SkipApplication(Guid agentUniqueId, String appName)
        {
            //skip app if 
            //[1] appName is null
            if (String.IsNullOrEmpty(appName)) return true;

            //[2] uId is empty
            if (agentUniqueId == Guid.Empty) return true;

            if (UseAppFilter)
            {
                // The input is not trimmed, so "app " does not match a stored "app".
                return !filteredAppNames.Exists((s) => String.Equals(s, appName, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                return String.Equals(DEFAULT_DOMAIN, appName, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
