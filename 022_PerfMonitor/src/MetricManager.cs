/*
 * Keeps collected metric values in a four-level tree of group, instance, namespace and metric
 * name, and renders that tree as nested dictionaries for JSON output. CreateMetricData finds or
 * builds each level on the way down. ToJson walks the same levels back up through
 * GetMetricGroupData, GetMetricInstanceData and GetMetricData, folding in logged errors,
 * configured ids from the instance managers and the show flags. Alongside the tree it holds the
 * last counter sample for each counter name, a list of logged errors, and instance managers keyed
 * by group name, which InitializeInfo fills from a JSON file. AddInstanceManager must run before
 * InitializeInfo, since the file is matched only against managers that already exist.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

using JSONAdaptor;
using System.Collections;

namespace PerfMonitor
{
    using PerfMonitor.Interfaces;
    using PerfMonitor.Model;
    using System.IO;
    //
    // This contains the apis for
    // - Create Instance of Counter
    // - Create a compliant data value
    // - format of the value
    // - Error code management
    // 
    internal class MetricManager : IMetricManager
    {
        #region members
        /// <summary>
        /// Top of the tree, keyed by group name; CreateMetricData adds entries and ClearMetrics
        /// empties it.
        /// </summary>
        private Dictionary<string, IMetricGroup> metrics;
        /// <summary>
        /// Last sample recorded per counter name, returned by GetPreviousSample; ClearMetrics
        /// leaves it alone and only ClearAll empties it.
        /// </summary>
        private Dictionary<string, CounterSample> countersamples;
        protected ErrorCodeManager errCodeManager;
        /// <summary>
        /// Errors logged during collection, in order of first report; GetException folds them into
        /// the ErrCode and Msg entries of the output.
        /// </summary>
        internal List<ExceptionModel> exceptions;
        /// <summary>
        /// Instance managers keyed by group name. The one under metricsRoot supplies top-level ids
        /// through GetConfiguration, and the others tag instances inside their own group, or add
        /// deleted markers for them, in ToJson.
        /// </summary>
        internal Dictionary<string, InstanceManager> instanceManager;
        internal bool EnableInstanceMetrics { get; set; }
        internal string HostName { get; private set; }
        /// <summary>
        /// Starts at 500 from the constructor; only the Initialize(int) overload changes it.
        /// </summary>
        internal int MaxInstances { get; private set; }

        /// <summary>
        /// Key that wraps the whole output when showNode is set, and also the group name under
        /// which GetConfiguration looks for the root instance manager.
        /// </summary>
        string metricsRoot = "default";
        /// <summary>
        /// Id key name: InitializeInfo stores scalar ids under it and uses it to pick the fallback
        /// instance manager by GroupID.
        /// </summary>
        string metricsID = "id";
        /// <summary>
        /// Visibility flags read while building output. Setting showGroups, showCategories or
        /// showInstances to false flattens that level by merging its child dictionaries into the
        /// parent instead of nesting them under their keys; showNode set to false drops the
        /// metricsRoot wrapper.
        /// </summary>
        protected bool showNode = true;
        protected bool showGroups = true;
        protected bool showCategories = true;
        protected bool showInstances = true;

        /// <summary>
        /// Returns the live group dictionary itself, so changes made through it show up in the next
        /// ToJson.
        /// </summary>
        public IDictionary<string, IMetricGroup> Metrics
        {
            get { return this.metrics; }
        }

        #endregion

        /// <summary>
        /// Initializes the new instance of the MetricManager class
        /// </summary>
        internal MetricManager()
        {
            this.metrics = new Dictionary<string, IMetricGroup>();
            this.errCodeManager = new ErrorCodeManager(); 
            this.countersamples = new Dictionary<string, CounterSample>();
            // Null host name until InitializeHostName supplies a non-empty one; this is the value
            // the categories pass to the counter lookups.
            this.HostName = null;
            this.MaxInstances = 500;
            exceptions = new List<ExceptionModel>();
            this.EnableInstanceMetrics = true;
            this.instanceManager = new Dictionary<string, InstanceManager>();
        }

        //
        // For Future expansion
        public virtual void Initialize(int maxInstances = 500)
        {
            this.MaxInstances = maxInstances;
        }

        /// <summary>
        /// Initializes the MertrccsRoot and metricsId
        /// </summary>
        /// <param name="metricsRoot">root node name</param>
        /// <param name="metricsID">id key property name for instance</param>
        public void Initialize(string metricsRoot, string metricsID = null)
        {
            // Empty or null arguments fall back to "default" and "id", so neither key is ever
            // empty.
            this.metricsRoot = string.IsNullOrEmpty(metricsRoot) ? "default" : metricsRoot;
            this.metricsID = string.IsNullOrEmpty(metricsID) ? "id" : metricsID;
        }

        /// <summary>
        /// Initialize with the hostname
        /// </summary>
        /// <param name="hostName">host name</param>
        public void InitializeHostName(string hostName)
        {
            // An empty or null name keeps the current host name instead of clearing it.
            this.HostName = string.IsNullOrEmpty(hostName) ? this.HostName : hostName;
        }

        /// <summary>
        /// Gets the instance from the index.
        /// </summary>
        /// <param name="group">group name</param>
        /// <returns>IMetrixInstance object or null</returns>
        public IMetricGroup GetMetricGroup(string group)
        {
            // A missing group gives null rather than an exception. GetMetric, GetMetricNSData and
            // GetMetricData chain on this lookup, and each returns null as soon as one level is
            // missing.
            if (this.metrics != null && this.metrics.ContainsKey(group))
                return this.metrics[group];
            return null;
        }

        /// <summary>
        /// Get the Metrics
        /// </summary>
        /// <param name="group">group name</param>
        /// <param name="metricInstance">instance name</param>
        /// <returns></returns>
        public IMetricInstances GetMetric(string group, string metricInstance)
        {
            IMetricGroup groupObj = this.GetMetricGroup(group);
            if (groupObj != null && groupObj.Metrics.ContainsKey(metricInstance))
                return groupObj.Metrics[metricInstance];
            return null;
        }

        /// <summary>
        /// Gets the category from the Metrics
        /// </summary>
        /// <param name="groupName">Group name</param>
        /// <param name="metricInstance">instance name</param>
        /// <param name="metricNamespace">namespace key</param>
        /// <returns></returns>
        public IMetricNamespace GetMetricNSData(string groupName, string metricInstance, string metricNamespace)
        {
            IMetricInstances instance = GetMetric(groupName, metricInstance);
            if (instance != null && instance.MetricNSData.ContainsKey(metricNamespace))
                return instance.MetricNSData[metricNamespace];
            return null;
        }

        /// <summary>
        /// Returns the Metric Data from the Metrics
        /// </summary>
        /// <param name="groupName">group name</param>
        /// <param name="metricInstance">instance name</param>
        /// <param name="metricNamespace">namespace key</param>
        /// <param name="metricName">metric name</param>
        /// <returns></returns>
        public IMetricData GetMetricData(string groupName, string metricInstance, string metricNamespace, string metricName)
        {
            IMetricNamespace category = GetMetricNSData(groupName, metricInstance, metricNamespace);
            if (category != null && category.MetricData.ContainsKey(metricName))
                return category.MetricData[metricName];
            return null;
        }

        /// <summary>
        /// Creates an instance of MetricData
        /// </summary>
        /// <param name="groupName">group name</param>
        /// <param name="metricInstance">instance name</param>
        /// <param name="metricNamespace">namespace key</param>
        /// <param name="metricName">metric name</param>
        /// <returns></returns>
        public IMetricData CreateMetricData(string groupName, string metricInstance, string metricNamespace, string metricName)
        {
            // Find-or-create down the tree: each missing level is built and linked into its
            // parent, and an existing level is reused. The first call with (cpu, _Total,
            // Processor, Time) creates all four objects; a second call with the same arguments
            // creates nothing and returns the same MetricData.
            IMetricGroup group = this.GetMetricGroup(groupName);
            IMetricInstances instance = this.GetMetric(groupName, metricInstance);
            IMetricNamespace category = null;
            IMetricData data = null;

            if (group == null)
            {
                group = new MetricGroup(groupName);
                this.metrics[groupName] = group;
            }

            // A group that was just created has no instances, because GetMetric went through the
            // same missing group, so in that case this branch always builds a new instance.
            if (instance == null)
            {
                instance = new MetricsBase(metricInstance);
                group.Metrics[metricInstance] = instance;
            }
            else
            {
                // Lower levels are looked up only under an existing parent. Under a parent created
                // above they cannot exist, so category and data stay null and get built.
                category = this.GetMetricNSData(groupName, metricInstance, metricNamespace);
            }

            if (category == null)
            {
                category = new MetricNameHolder(metricInstance, metricNamespace);
                instance.MetricNSData[metricNamespace] = category;
            }
            else
            {
                data = this.GetMetricData(groupName, metricInstance, metricNamespace, metricName);
            }

            if (data == null)
            {
                data = new MetricData(metricNamespace, metricName);
                category.MetricData[metricName] = data;
            }
            return data;
        }

        /// <summary>
        /// return the json object of all the metrics
        /// </summary>
        /// <returns>Dictionary object containing the metric values from the group</returns>
        public Dictionary<string, object> ToJson(string instanceName)
        {
            // Output is built in layers: error and id entries first, then each group's data merged
            // with any same-named default entry, then instance ids and deleted markers, then the
            // optional metricsRoot wrapper. With all flags on, metricsRoot "default", no errors,
            // no root ids, and Time=5 under group cpu, instance _Total, namespace Processor, the
            // result is {default: {ErrCode: "", Msg: "", cpu: {_Total: {Processor: {Time: 5}}}}}.
            // instanceName only reaches GetConfiguration.
            Dictionary<string, object> result = new Dictionary<string, object>();
            Dictionary<string, object> groupDataValues = new Dictionary<string, object>();
            // Step 1 Initialize with Errors and with all possible ids

            // Step 2 Get Default Config
            groupDataValues = ConfigParserUtility.MergeDictionaries(this.GetException(), this.GetConfiguration(instanceName));

            // Step 3 Gather Individual groupDataValues
            if (this.metrics != null)
            {
                foreach (var groupEntry in this.metrics)
                {
                    // Get the Group Data
                    Dictionary<string, object> data = this.GetMetricGroupData(groupEntry.Value);
                    // A null group yields null data and is left out; a group with no instances
                    // yields an empty dictionary and still appears.
                    if (data == null)
                        continue;

                    // Update the data with the default
                    if (groupDataValues.ContainsKey(groupEntry.Key))
                    {
                        // An existing entry under the group's name that is not a dictionary is
                        // merged as an empty one.
                        var defValue = groupDataValues[groupEntry.Key] as Dictionary<string, object>;
                        defValue = defValue ??
                                    new Dictionary<string, object>();
                        data = ConfigParserUtility.MergeDictionaries(data, defValue);
                    }

                    // remove Instances ? 
                    InstanceManager iManager = this.GetInstanceManager(groupEntry.Key);
                    // Each instance known to the group's manager gets its id stored under the
                    // manager's GroupID. A known instance with no current data is still emitted,
                    // as a stub holding deleted=true and its id.
                    if (showInstances && iManager != null)
                    {
                        foreach (KeyValuePair<string, InstanceInfo> info in iManager.InstanceMappings)
                        {
                            if (data.ContainsKey(info.Key))
                            {
                                var dataEntry = data[info.Key] as Dictionary<string, object>;
                                dataEntry = dataEntry ?? new Dictionary<string, object>();
                                dataEntry[iManager.GroupID] = info.Value.InstanceID;
                            }
                            else
                            {
                                // mark it as delete
                                data[info.Key] = new Dictionary<string, object>()
                                {
                                    { "deleted", true},
                                    { iManager.GroupID, info.Value.InstanceID }
                                };
                            }

                        }
                    }

                    // With showGroups off, the group's contents are merged straight into the top
                    // level, so keys from different groups share one dictionary.
                    if (showGroups)
                        groupDataValues[groupEntry.Key] = data;
                    else
                        groupDataValues = ConfigParserUtility.MergeDictionaries(groupDataValues, data);
                }
            }

            // Add it to the metricRoot or make the result value.
            if (showNode)
                result[this.metricsRoot] = groupDataValues;
            else
                result = groupDataValues;

            return result;
        }

        /// <summary>
        /// Gets the default configuration ids of the root instance manager. Can be overridden.
        /// </summary>
        /// <param name="instanceName">Instance Name</param>
        /// <returns> dictionary with the configured ids </returns>
        public virtual Dictionary<string, object> GetConfiguration(string instanceName)
        {
            // Reads ids only from the instance manager registered under metricsRoot. Entries with
            // an empty key are skipped and a null InstanceInfo gives an empty string, so with
            // id=42 loaded the result maps id to 42.
            Dictionary<string, object> result = new Dictionary<string, object>();
            InstanceManager iManager = this.GetInstanceManager(this.metricsRoot);

            if (iManager != null)
            {
                foreach (KeyValuePair<string, InstanceInfo> id in iManager.InstanceMappings)
                {
                    if (!string.IsNullOrEmpty(id.Key))
                        result[id.Key] = id.Value != null ? id.Value.InstanceID : "";
                }
            }
            return result;
        }

        /// <summary>
        /// Clear all the Metrics.
        /// </summary>
        public virtual void ClearAll()
        {
            // Clears the metric tree, errors and instance managers first, then also drops the
            // stored counter samples, so GetPreviousSample returns the default sample afterwards.
            this.ClearMetrics();
            if (this.countersamples != null)
                this.countersamples.Clear();
        }

        /// <summary>
        /// Clear all the metrics
        /// </summary>
        public void ClearMetrics()
        {
            // Cleanup the instances, categories and data values
            if (this.metrics != null && this.metrics.Count > 0)
            {
                // Inner dictionaries are emptied before the outer ones are cleared, so any group
                // or instance object still referenced elsewhere, for example through the Metrics
                // property, is left empty rather than holding old children.
                foreach (KeyValuePair<string, IMetricGroup> results in this.metrics)
                {
                    foreach (KeyValuePair<string, IMetricInstances> instances in results.Value.Metrics)
                    {
                        instances.Value.MetricNSData.Clear();
                    }
                    results.Value.Metrics.Clear();
                }
                this.metrics.Clear();
            }
            // Exceptions Loggged
            if (exceptions != null)
            {
                this.exceptions.Clear();
            }
            // instance manager
            if (instanceManager != null)
            {
                // Each InstanceManager is cleared before the dictionary drops it, so loaded ids
                // are gone and AddInstanceManager plus InitializeInfo must run again to restore
                // them.
                foreach (var result in this.instanceManager)
                {
                    result.Value.Clear();
                }
                this.instanceManager.Clear(); 
            }
        }

        /// <summary>
        /// Hook for subclasses; the base version returns the instance name unchanged and ignores
        /// category.
        /// </summary>
        public virtual string GetMaskedInstanceName(string instanceName, string category)
        {
            // default behaviour is to return the instanceName
            return instanceName;
        }

        #region caches

        /// <summary>
        /// Records a counter sample
        /// </summary>
        /// <param name="counter">counter name</param>
        /// <param name="sampleData">sample data</param>
        internal void RecordCounterSample(string counter, CounterSample sampleData)
        {
            // Empty counter names and default-valued samples are ignored, so a default sample
            // never overwrites a stored one.
            if (string.IsNullOrEmpty(counter) || sampleData == default(CounterSample))
                return;
            if (countersamples != null)
                countersamples[counter] = sampleData;
        }

        /// <summary>
        /// Returns the default CounterSample when nothing was recorded, which is the same value
        /// RecordCounterSample refuses to store.
        /// </summary>
        internal CounterSample GetPreviousSample(string counter)
        {
            if (this.countersamples != null && this.countersamples.ContainsKey(counter))
                return this.countersamples[counter];
            return default(CounterSample);
        }

        /// <summary>
        /// Sets the error once
        /// </summary>
        /// <param name="errID">error id</param>
        /// <param name="exMsg">error message</param>
        internal void LogException(int errID, string exMsg)
        {
            // Whether a repeated report is kept out depends on how ExceptionModel defines equality
            // for Contains; new models are appended, keeping first-report order for GetException.
            var model = new ExceptionModel(errID, exMsg);
            if (!this.exceptions.Contains(model))
                this.exceptions.Add(model);
        }

        /// <summary>
        /// Adds the Instance manager
        /// </summary>
        /// <param name="groupId">group id key</param>
        /// <param name="groupName">group name</param>
        internal void AddInstanceManager(string groupId, string groupName)
        {
            // One manager per group name; a second call with the same group name keeps the first
            // manager and its GroupID.
            if (this.instanceManager != null && !this.instanceManager.ContainsKey(groupName))
                this.instanceManager[groupName] = new InstanceManager(groupId, groupName);
        }

        /// <summary>
        /// Drops the group's instance manager from the dictionary without calling its Clear, unlike
        /// ClearMetrics.
        /// </summary>
        internal void RemoveInstance(string groupName)
        {
            if (this.instanceManager != null && this.instanceManager.ContainsKey(groupName))
                this.instanceManager.Remove(groupName); 
        }

        /// <summary>
        /// Initialize the instance names
        /// Load the Instance Id information
        /// </summary>
        /// <param name="infoFile">instance information file</param>
        internal void InitializeInfo(string infoFile)
        {
            // Loads ids from a UTF-16 JSON file into the instance managers already registered; an
            // empty path, a missing file or content that is not a JSON object changes nothing.
            if (string.IsNullOrEmpty(infoFile))
                return;

            if (File.Exists(infoFile))
            {
                var content = File.ReadAllText(infoFile, Encoding.Unicode);
                Hashtable objs = JSONFormatter.Instance.ToObject(content) as Hashtable;
                if (objs != null)
                {
                    // Managers are matched by GroupID, not by their group-name key; the one whose
                    // GroupID equals metricsID is the fallback for keys that no manager claims.
                    var infoManager = new List<InstanceManager>(this.instanceManager.Values);
                    InstanceManager defaultInstanceManager = infoManager.Find((p) => { return p.GroupID == this.metricsID; });
                    foreach (string key in objs.Keys)
                    {
                        // With metricsID "id" and managers whose GroupIDs are id and disk, the
                        // entry id:42 lands on the fallback, matches its GroupID and stores id=42.
                        // The entry disk:{C:7} is an object for a non-fallback manager, so C: maps
                        // to 7. An unknown key other falls back but does not equal id and is
                        // skipped.
                        var instanceMgr = infoManager.Find((p) => { return string.Equals(p.GroupID, (string)key, StringComparison.OrdinalIgnoreCase); });
                        if (instanceMgr == null)
                            instanceMgr = defaultInstanceManager;
                        if (instanceMgr == null)
                            continue;
                        var id = objs[key];
                        // Nested objects are read only for non-fallback managers. Any other value
                        // is stored under metricsID, and only when the key itself is the manager's
                        // GroupID.
                        if (id is Hashtable && instanceMgr != defaultInstanceManager)
                        {
                            var ids = id as Hashtable;
                            foreach (var instanceName in ids.Keys)
                            {
                                instanceMgr.AddInstance((string)instanceName, Convert.ToString(ids[instanceName]));
                            }
                        } else
                        {
                            if ( string.Equals(key, instanceMgr.GroupID, StringComparison.OrdinalIgnoreCase))
                                instanceMgr.AddInstance(this.metricsID, Convert.ToString(id)); 
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Show the value or not
        /// </summary>
        /// <param name="showNode">show Data node</param>
        /// <param name="showGroups">show groups </param>
        /// <param name="showCategories">show categories</param>
        /// <param name="showInstances">show instances</param>
        internal void SetDataVisibility(bool showNode = true, bool showGroups = true, bool showCategories = true, bool showInstances = true)
        {
            // Flags take effect on the next ToJson call; nothing already built is reshaped.
            this.showNode = showNode;
            this.showGroups = showGroups;
            this.showCategories = showCategories;
            this.showInstances = showInstances;
        }


        #endregion

        #region helpers

        protected virtual Dictionary<string, object> GetMetricGroupData(IMetricGroup group, string instanceName = null)
        {
            Dictionary<string, object> values = null;
            // When instanceName is given, only instances matching it case-insensitively are
            // included; ToJson passes none, so it gets every instance.
            bool hasFilter = !string.IsNullOrEmpty(instanceName);
            if (group != null)
            {
                values = new Dictionary<string, object>();
                // Data Filling order is important. Go in decreasing order.
                foreach (var instance in group.Metrics)
                {
                    // looking for instance ?
                    if (hasFilter && !string.Equals(instanceName, instance.Key, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var data = this.GetMetricInstanceData(instance.Value);
                    if (data != null)
                    {
                        // With showInstances off, every instance's namespaces are merged into one
                        // dictionary for the group.
                        if (showInstances)
                            values[instance.Key] = data;
                        else
                            values = ConfigParserUtility.MergeDictionaries(values, data);
                    }
                }
            }
            return values;
        }

        protected virtual Dictionary<string, object> GetMetricInstanceData(IMetricInstances instance)
        {
            Dictionary<string, object> values = null;
            if (instance != null)
            {
                // Namespaces whose data comes back null are skipped; with showCategories off,
                // their metric names are merged into the instance's dictionary instead of being
                // nested by namespace.
                values = new Dictionary<string, object>();
                foreach (var category in instance.MetricNSData)
                {
                    var data = this.GetMetricData(category.Value);
                    if (data != null)
                    {
                        if (showCategories)
                            values[category.Key] = data;
                        else
                            values = ConfigParserUtility.MergeDictionaries(values, data);
                    }
                }
            }
            return values;
        }

        protected virtual Dictionary<string, object> GetMetricData(IMetricNamespace category)
        {
            Dictionary<string, object> values = null;
            if (category != null)
            {
                values = new Dictionary<string, object>();
                foreach (var data in category.MetricData)
                {
                    // Only each MetricData's Value is emitted, keyed by metric name.
                    values[data.Key] = data.Value.Value;
                }
            }
            return values;
        }

        protected Dictionary<string, object> GetException()
        {
            // ErrCode and Msg are present in both branches, as empty strings when nothing was
            // logged. With errors -101 and -301 logged, ErrCode ends with -101;-301; and Msg holds
            // one code=message line for each.
            var values = new Dictionary<string, object>();
            if (exceptions != null && exceptions.Count > 0)
            {
                var exMessage = new StringBuilder(512);
                var exCount = new StringBuilder(128);
                exceptions.ForEach((p) =>
                {
                    exCount.AppendFormat("{0};", p.ExceptionCode);
                    exMessage.AppendFormat("{0}={1}{2}", p.ExceptionCode, p.ExceptionMessage, Environment.NewLine);
                });

                values["ErrCode"] = string.Format("The following errors occured during data collection : {0}", exCount.ToString());
                values["Msg"] = exMessage.ToString();
            } else
            {
                values["ErrCode"] = string.Empty;
                values["Msg"] = string.Empty;
            }
            return values;
        }

        protected InstanceManager GetInstanceManager(string groupName)
        {
            // Null for group names with no registered manager, which ToJson and GetConfiguration
            // treat as nothing to add.
            InstanceManager result = null;
            if (this.instanceManager != null && this.instanceManager.ContainsKey(groupName))
                result = this.instanceManager[groupName];
            return result;
        }

        #endregion
    }
}
