/*
 * Loads a metrics XML file into a tree of performance groups and categories, and passes the root
 * element's settings (host, instance limit, info group and file, visibility flags) to a
 * MetricManager. ParseConfig loads the document and refreshes the static cache of
 * performance-counter categories for the manager's host. ParseGroups then walks Group elements
 * recursively and drops any category missing from that cache. Every attribute goes through
 * GetAttributeValue, which applies the substitutions set by Initialize, so Initialize must run
 * before ParseConfig for those substitutions to take effect. The helper region adds a small JSON
 * writer and a recursive dictionary merge.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

namespace PerfMonitor
{
    /// <summary>
    /// Static helper that turns the metrics XML into a PerformanceMetrics tree and configures the
    /// MetricManager; the category cache is shared static state, so one parse runs at a time.
    /// </summary>
    internal class ConfigParserUtility
    {
        /// <summary>
        /// Key-to-replacement pairs applied to every attribute value read; when it is null or
        /// empty, values are used exactly as written in the XML.
        /// </summary>
        internal static IDictionary<string, string> ReplacePatterns { get; private set; }

        /// <summary>
        /// Replaces the whole pattern set, so calling it with no argument removes all
        /// substitutions; only parses started afterwards see the change.
        /// </summary>
        public static void Initialize(IDictionary<string, string> replacePatterns = null)
        {
            ReplacePatterns = replacePatterns;
        }

        /// <summary>
        /// Synchronized on a static method locks the type, so concurrent parses run one after
        /// another; this matters because InitializeCategories clears and refills the shared
        /// category cache mid-parse.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static PerformanceMetrics ParseConfig(MetricManager metricManager, string configFile = Constants.METRICS_CONFIG_DV)        
        {
            // MetricsConfig.xml file will be the default.
            if (metricManager == null)
            {
                // A null manager returns null immediately, without touching Errors.log.
                return null;
            }

            string errorMessage = "";
            try
            {
                XmlDocument xdoc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched while loading.
                xdoc.XmlResolver = null;

                string dirName = Path.GetDirectoryName(configFile);
                // A bare name such as the default MetricsConfig.xml has an empty directory part,
                // so it is looked up in the application base directory instead of the current
                // working directory.
                if (string.IsNullOrEmpty(dirName))
                {
                    dirName = AppDomain.CurrentDomain.BaseDirectory;
                    configFile = Path.Combine(dirName, Path.GetFileName(configFile));
                }

                if(Directory.Exists(dirName) && File.Exists(configFile))
                {
                    xdoc.Load(configFile);
                }
                else
                {
                    // This exception is caught below like any other, so a missing file ends in a
                    // null return and an Errors.log entry rather than reaching the caller.
                    throw new WarningException(configFile + " not found in " + dirName);
                }

                // Only a root element named Metrics matches; without it node is null, every
                // attribute reads as null and ParseGroups returns null, so the parse ends in the
                // catch block at the latest when the groups are iterated.
                XmlNode node = xdoc.SelectSingleNode("Metrics");
                string name = GetAttributeValue(node, "Name");
                PerformanceMetrics metrics = new PerformanceMetrics(name);
                metrics.Initialize(metricManager);

                string hostName = GetAttributeValue(node, "Host");
                // An absent Host attribute reads as an empty string, so it falls back to the local
                // machine name.
                hostName = String.IsNullOrEmpty(hostName) ? Environment.MachineName : hostName;
                if (!String.IsNullOrEmpty(hostName))
                {
                    metricManager.InitializeHostName(hostName);
                }
                // Must run before ParseGroups, whose category checks read this cache; it queries
                // the manager's HostName, not the local hostName variable.
                InitializeCategories(metricManager.HostName);

                int maxInstances;
                // A missing or non-numeric MaxInstance, e.g. "abc", keeps the manager's current
                // MaxInstances and passes that same value back to Initialize.
                if (!int.TryParse(GetAttributeValue(node, "MaxInstance"), out maxInstances))
                {
                    maxInstances = metricManager.MaxInstances;
                }
                metricManager.Initialize(maxInstances);

                var groups = ParseGroups(node, metricManager);
                foreach (var group in groups)
                {
                    metrics.AddGroup(group);
                }

                var infoGroup = GetAttributeValue(node, "InfoGroup");

                // When the InfoGroup attribute is absent, infoGroup is an empty string rather than
                // null.
                metricManager.Initialize(name, infoGroup);
                metricManager.AddInstanceManager(infoGroup, name); // Inserts or replaces instance manager to record instances of each group. This is for JSON Strategy

                string infoFile = GetAttributeValue(node, "InfoFile");
                if (!string.IsNullOrEmpty(infoFile))
                {
                    // A path that does not resolve from the working directory is retried by file
                    // name in the base directory, and InitializeInfo receives that path whether or
                    // not the file exists there.
                    if (!File.Exists(infoFile))
                    {
                        infoFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(infoFile));
                    }
                    metricManager.InitializeInfo(infoFile);
                }

                var showNode = GetAttributeValue(node, "ShowNode");
                var showGroups = GetAttributeValue(node, "ShowGroups");
                var showCategories = GetAttributeValue(node, "ShowCategories");
                var showInstances = GetAttributeValue(node, "ShowInstances");

                bool node_v;
                bool groups_v,categories_v,instances_v;
                // Each flag is true unless the attribute parses as false; Boolean.TryParse accepts
                // only true/false ignoring case, so values like "0" or "no" still mean visible.
                if (!Boolean.TryParse(showNode, out node_v)) 
                {
                    node_v = true;
                }
                if (!Boolean.TryParse(showGroups, out groups_v)) 
                {
                    groups_v = true;
                }
                if (!Boolean.TryParse(showCategories, out categories_v)) 
                {
                    categories_v = true;
                }
                if (!Boolean.TryParse(showInstances, out instances_v)) 
                {
                    instances_v = true;
                }
                
                metricManager.SetDataVisibility(node_v,groups_v,categories_v,instances_v);
                
                return metrics;

            }
            catch (Exception ex)
            {
                // The log text is the exception message, a newline, then the stack trace.
                errorMessage = string.Format("{1}{0}{2}", Environment.NewLine, ex.Message, ex.StackTrace);
            }
            try
            {
                // Errors.log is overwritten on each failure, and any error while writing it is
                // swallowed so the method still returns null.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Errors.log"), errorMessage);
            }
            catch (Exception)
            {
            }
            return null;

        }

        /// <summary>
        /// Reads only the direct Group children of the given node, builds each group with its
        /// categories and counters, then recurses into that group's element for nested Groups;
        /// groups come back in document order.
        /// </summary>
        private static List<PerformanceGroup> ParseGroups(XmlNode xdoc, MetricManager metricManager)
        {
            if (xdoc == null || metricManager == null)
            {
                return null;
            }

            List<PerformanceGroup> groups = new List<PerformanceGroup>();
            var nodes = xdoc.SelectNodes("Group");
            foreach (XmlNode groupNode in nodes)
            {
                var type = GetAttributeValue(groupNode, "Type");
                string groupValue = GetAttributeValue(groupNode, "Name");
                PerformanceGroup pmgroup = new PerformanceGroup(groupValue);
                // The group name becomes holder for many generic settings
                pmgroup.Initialize(metricManager);

                var infoGroup = GetAttributeValue(groupNode, "InfoGroup");
                // Each group registers an instance manager under its own InfoGroup value and group
                // name, the same way the root does in ParseConfig.
                metricManager.AddInstanceManager(infoGroup, groupValue); // Inserts or replaces instance manager to record instances of each group. 

                // Process categories
                foreach (XmlNode categoryNode in groupNode.SelectNodes("Category"))
                {
                    var categoryName = GetAttributeValue(categoryNode, "Name");
                    // Lookup is an exact, case-sensitive key match against the cache; unknown
                    // categories are logged with code -201 and skipped, so a group can end up with
                    // no categories.
                    if (!IsExistingPerformanceCounterCategory(categoryName))
                    {
                        metricManager.LogException(-201, string.Format("{0} not found", categoryName));
                        continue;
                    }

                    var displayName = GetAttributeValue(categoryNode, "DisplayName");

                    var hasInstancesValue = GetAttributeValue(categoryNode, "HasInstances");
                    // Convert.ToBoolean throws on text other than true/false, and that exception
                    // reaches ParseConfig's catch, failing the whole parse.
                    var hasInstances = !string.IsNullOrEmpty(hasInstancesValue) && Convert.ToBoolean(hasInstancesValue);

                    var linkValue = GetAttributeValue(categoryNode, "LinkCategory");

                    PerformanceGroupCategory pmcat = new PerformanceGroupCategory(groupValue, categoryName, displayName, hasInstances, linkValue);
                    // The group name becomes holder for many generic settings
                    pmcat.Initialize(metricManager);

                    // Set instance specifics
                    int maxInstances = 0;
                    // maxInstances starts at 0 for each category and every Instance element
                    // overwrites it, so all counters get the MaxCount of the last Instance, or 0
                    // when the category has no instances.
                    if (hasInstances)
                    {
                        var instancesNode = categoryNode.SelectSingleNode("Instances");
                        var instances = categoryNode.SelectNodes("Instances/Instance");
                        if (instances != null)
                        {
                            foreach (XmlNode instanceNode in instances)
                            {
                                var instanceType = GetAttributeValue(instanceNode, "Type");
                                var instanceName = GetAttributeValue(instanceNode, "Name");
                                var instancePattern = GetAttributeValue(instanceNode, "Pattern");

                                var instanceEnabled = GetAttributeValue(instanceNode, "Enabled");
                                var instanceMaxCount = GetAttributeValue(instanceNode, "MaxCount");
                                
                                // A missing Enabled attribute counts as enabled; any other value
                                // except "true" in any case, e.g. "yes", disables the instance.
                                if (String.IsNullOrEmpty(instanceEnabled)){
                                    instanceEnabled = "True";
                                }
                                if (!int.TryParse(instanceMaxCount, out maxInstances)) {
                                    maxInstances = metricManager.MaxInstances;
                                }
                                var isEnabled = string.Equals(instanceEnabled, true.ToString(), StringComparison.OrdinalIgnoreCase);

                                // The comparison is case-sensitive: only exactly "Global"
                                // registers a named global counter, and every other Type,
                                // including empty, registers counters by Pattern.
                                if (instanceType == "Global")
                                {
                                    pmcat.SetGlobalCounter(instanceName, isEnabled);
                                }
                                else
                                {
                                    pmcat.SetInstanceCounters(instancePattern, isEnabled, maxInstances);
                                }
                            }
                        }
                    }

                    // Get counters
                    var counters = categoryNode.SelectNodes("Counter");
                    foreach (XmlNode counterNode in counters)
                    {
                        var name = GetAttributeValue(counterNode, "Name");
                        var counterDisplayName = GetAttributeValue(counterNode, "DisplayName");

                        var factor = GetAttributeValue(counterNode, "Factor");
                        var counterType = GetAttributeValue(counterNode, "Type");

                        bool isVolatile;
                        if (!Boolean.TryParse(GetAttributeValue(counterNode, "IsVolatile"), out isVolatile))
                        {
                            isVolatile = false;
                        }

                        bool rawData;
                        if (!Boolean.TryParse(GetAttributeValue(counterNode, "IsRawData"), out rawData))
                        {
                            rawData = false;
                        }

                        double dfactor = 1.0;                        
                        // The exact placeholder text yields the processor count, e.g. 8 on an
                        // eight-core machine; no other substitution syntax is recognised here.
                        if (factor == "$(Environment.ProcessorCount)")
                        {
                            pmcat.AddCounter(name, counterDisplayName, counterType, Environment.ProcessorCount, isVolatile, rawData, maxInstances);
                        }
                        else
                        {
                            // A failed TryParse sets dfactor to 0, so the literal 1.0 is passed
                            // instead; a missing or non-numeric Factor therefore means no scaling.
                            if (!Double.TryParse(factor, out dfactor))
                            {
                                pmcat.AddCounter(name, counterDisplayName, counterType, 1.0, isVolatile, rawData, maxInstances);
                            }
                            else
                            {
                                pmcat.AddCounter(name, counterDisplayName, counterType, dfactor, isVolatile, rawData, maxInstances);
                            }
                        }
                    }

                    pmgroup.AddCategory(pmcat);
                }

                // Process sub groups

                var subgroups = ParseGroups(groupNode, metricManager);
                // A group with no nested Group elements gets an empty list back, so it simply gets
                // no subgroups.
                if (subgroups != null && subgroups.Count > 0)
                {
                    foreach (var subgroup in subgroups)
                    {
                        pmgroup.AddSubGroup(subgroup);
                    }
                }

                groups.Add(pmgroup);
            }

            return groups;

        }

        /// <summary>
        /// Returns null when the node or the attribute name is missing, an empty string when the
        /// attribute is absent, and otherwise the value after substitution.
        /// </summary>
        private static string GetAttributeValue(XmlNode node, string attribute)
        {
            string result = null;
            if (node == null || string.IsNullOrEmpty(attribute))
            {
                return result;
            }
            if (node.Attributes != null && node.Attributes[attribute] != null)
            {
                result = node.Attributes[attribute].Value;
            }            
            else
            {
                result = string.Empty;
            }

            result = GetMaskedValue(result);

            return result;
        }

        /// <summary>
        /// Each key is tested against the original value, but replacements build on the running
        /// result; with patterns "$(A)"→"x$(B)" then "$(B)"→"y", "$(A)" becomes "x$(B)" because
        /// "$(B)" was not in the original.
        /// </summary>
        private static string GetMaskedValue(string value)
        {
            var result = value;
            if (string.IsNullOrEmpty(value))
            {
                return result;
            }

            if (ReplacePatterns != null && ReplacePatterns.Count > 0)
            {
                foreach (var pattern in ReplacePatterns)
                {
                    if (value.Contains(pattern.Key))
                    {
                        result = result.Replace(pattern.Key, pattern.Value);
                    }
                }
            }

            return result;
        }

        #region Helper Methods

        /// <summary>
        /// Builds JSON text by recursion on the runtime type; the string check must come before
        /// IEnumerable because strings are enumerable, and any exception yields an empty string.
        /// </summary>
        internal static string ToJson(object jsonObj)
        {
            if (jsonObj == null)
            {
                return null;
            }

            try
            {
                if (jsonObj is string)
                {
                    // Surrounding quote characters are trimmed before quoting, so both abc and
                    // "abc" become "abc".
                    return String.Format("{1}{0}{1}", jsonObj.ToString().Trim('"'), "\"");
                }

                if (jsonObj is IDictionary)
                {
                    var res = string.Empty;
                    var dict = jsonObj as IDictionary;
                    foreach (var key in dict.Keys)
                    {
                        // Keys go through ToJson too, so string keys are quoted while numeric keys
                        // are written bare.
                        res += String.Format("{0}:{1},", ToJson(key), ToJson(dict[key]));
                    }

                    if (!String.IsNullOrEmpty(res))
                    {
                        // Each entry ends with a comma, so the last one is removed, e.g.
                        // "a":1,"b":2, becomes {"a":1,"b":2}; an empty dictionary gives {}.
                        res = String.Format("{{{0}}}", (res.LastIndexOf(",") == res.Length - 1 ? res.Remove(res.Length - 1, 1) : res));
                    }
                    else res = "{}";

                    return res;
                }

                if (jsonObj is IEnumerable)
                {
                    var res = string.Empty;
                    var enum1 = jsonObj as IEnumerable;
                    foreach (var ele in enum1)
                    {
                        res += String.Format("{0},", ToJson(ele));
                    }

                    if (!String.IsNullOrEmpty(res))
                    {
                        res = String.Format("[{0}]", (res.LastIndexOf(",") == res.Length - 1 ? res.Remove(res.Length - 1, 1) : res));
                    }
                    else res = "[]";

                    return res;
                }

                if (jsonObj is bool)
                {
                    // Booleans are written as quoted upper-case strings, "TRUE" or "FALSE", not as
                    // JSON literals.
                    return string.Format("\"{0}\"", jsonObj.ToString().ToUpper());
                }

                return jsonObj.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Category cache keyed by name with the default case-sensitive comparer; it is static,
        /// filled only by InitializeCategories and shared by all callers.
        /// </summary>
        private static Dictionary<string, PerformanceCounterCategory> perfCategories = new Dictionary<string, PerformanceCounterCategory>();

        /// <summary>
        /// Null or empty names are never found, and the result reflects only the last
        /// InitializeCategories call.
        /// </summary>
        internal static bool IsExistingPerformanceCounterCategory(string categoryName)
        {
            bool found = false;
            if (!string.IsNullOrEmpty(categoryName))
            {
                found = perfCategories.ContainsKey(categoryName);
            }
            return found;
        }

        /// <summary>
        /// Returns null for any name not in the cache.
        /// </summary>
        internal static System.Diagnostics.PerformanceCounterCategory GetCategory(string categoryName)
        {
            PerformanceCounterCategory result = null;
            if (IsExistingPerformanceCounterCategory(categoryName))
            {
                result = perfCategories[categoryName];
            }
            return result;
        }

        internal static void InitializeCategories(string hostName = null)
        {
            // Clearing first means that if category enumeration throws, the cache is left empty or
            // partly filled until the next successful call.
            perfCategories.Clear();
            foreach (var category in PerformanceCounterCategory.GetCategories(hostName ?? Environment.MachineName))
            {
                if (category != null && ! string.IsNullOrEmpty(category.CategoryName))
                {
                    perfCategories[category.CategoryName] = category;
                }
            }
        }

        /// <summary>
        /// Returns a new merged dictionary only when both inputs are non-null; otherwise it returns
        /// the original cast to Dictionary, which is null when the original is null or another
        /// IDictionary type. The copy is shallow, and null new values never overwrite existing
        /// ones.
        /// </summary>
        internal static Dictionary<string, object> MergeDictionaries(IDictionary<string, object> originalDictionary, IDictionary<string, object> newDictionary)
        {
            var res = originalDictionary as Dictionary<string, object>;
            if (originalDictionary != null && newDictionary != null)
            {
                res = new Dictionary<string, object>(originalDictionary);
                foreach (string key in newDictionary.Keys)
                {
                    if (res.ContainsKey(key))
                    {
                        var value = newDictionary[key];
                        if (value != null)
                        {
                            if (res[key] == null)
                            {
                                res[key] = value;
                            }
                            else if (value.GetType() != res[key].GetType())
                            {
                                // Replace value
                                res[key] = newDictionary[key];
                            }
                            else if (value is string)
                            {
                                res[key] = value;
                            }
                            else if (value is IDictionary<string, object>)
                            {
                                // Nested dictionaries of the same type merge recursively under the
                                // same rules.
                                res[key] = MergeDictionaries(res[key] as IDictionary<string, object>, value as IDictionary<string, object>);
                            }
                            else if (value is IEnumerable)
                            {
                                var list1 = res[key] as IEnumerable;
                                var list2 = value as IEnumerable;

                                // Merge simple enumerables
                                res[key] = MergeEnumerables(list1, list2);
                            }
                            else
                            {
                                // any other object is replaced by the new value
                                res[key] = value;
                            }
                        }
                    }
                    else  // oraginal dictionary does not have the property in newDictionary
                    {
                        // Keys only in the new dictionary are added as they are, including null
                        // values.
                        res[key] = newDictionary[key];
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Keeps the original elements in order, including duplicates, then appends each new
        /// element not already present by Equals, e.g. [1,1,2] with [2,3] gives [1,1,2,3]; neither
        /// argument may be null.
        /// </summary>
        private static IEnumerable MergeEnumerables(IEnumerable origKeyValue, IEnumerable newKeyValue)
        {
            var concatList = new ArrayList();
            foreach (object ele in origKeyValue)
            {
                concatList.Add(ele);
            }

            foreach (object ele in newKeyValue)
            {
                if (!concatList.Contains(ele))
                {
                    concatList.Add(ele);
                }
            }
            return concatList;
        }

        #endregion
    }
}
