/*
 * Wraps one performance counter category and the counters chosen from it, keyed by counter name.
 * SetGlobalCounter and SetInstanceCounters store the global instance and the instance pattern and
 * push them to existing counters. AddCounter applies the same stored settings to each counter it
 * adds, so calling the setters before or after adding counters ends in the same setup. Initialize
 * must supply the MetricManager before SetGlobalCounter or AddCounter, because both read its host
 * name and log errors through it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.Serialization;

namespace PerfMonitor
{
    /// <summary>
    /// The public settable properties carry the category's identity; the counters themselves live
    /// in the private dictionary and are reached through the methods below.
    /// </summary>
    [XmlRoot("Category")]
    public class PerformanceGroupCategory
    {
        #region members

        MetricManager metricManager;
        public string Group { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public bool HasInstances { get; set; }

        public string LinkCategory { get; set; }


        public IDictionary<string, PerformanceGroupCounter> Counters;
        Dictionary<string, PerformanceGroupCounter> counters;
        /// <summary>
        /// Global instance name, instance pattern and their states are remembered so AddCounter can
        /// configure counters added after SetGlobalCounter or SetInstanceCounters.
        /// </summary>
        string globalInstanceName;
        string instancePattern;
        bool globalInstanceState;
        bool instanceState;

        
        #endregion

        public PerformanceGroupCategory(string group, string name, string displayName, bool hasInstances, string linkCatName)
        {
            this.Group = group;
            this.Name = name;
            // An empty display name falls back to the category name.
            this.DisplayName = string.IsNullOrEmpty(displayName) ? name : displayName;
            this.HasInstances = hasInstances;
            this.LinkCategory = linkCatName;
            this.counters = new Dictionary<string, PerformanceGroupCounter>();
        }

        public void SetGlobalCounter(string globalInstanceName, bool globalInstanceStatus)
        {
            // An instance missing on the configured host logs error -301 and changes nothing, not
            // even the stored name. This path needs metricManager to be initialized first.
            if (!PerformanceCounterCategory.InstanceExists(globalInstanceName, this.Name, this.metricManager.HostName))
            {
                this.metricManager.LogException(-301, string.Format("{0} not found on {1}", globalInstanceName, this.Name));
                return;
            }

            // Counters in a category without instances are always set to the category-wide reading
            // with a null instance; counters in an instance category only get the global instance
            // when one is named.
            this.globalInstanceName = globalInstanceName;
            if (this.counters != null)
            {
                foreach (KeyValuePair<string, PerformanceGroupCounter> counter in this.counters)
                {
                    if (counter.Value != null)
                    {
                        if (!this.HasInstances)
                        {
                            counter.Value.SetGlobalCounter(null, true);
                        }
                        else if (!string.IsNullOrEmpty(globalInstanceName))
                        {
                            counter.Value.SetGlobalCounter(globalInstanceName, globalInstanceStatus);
                        }
                    }
                }
            }
            this.globalInstanceState = globalInstanceStatus;
        }

        public void SetInstanceCounters(string instancePattern, bool instanceStatus, int maxCounters = 500)
        {
            // The pattern is stored even for categories without instances, but only instance
            // categories pass it on, together with the counter limit, to their counters.
            this.instancePattern = instancePattern;
            if (this.counters != null && this.HasInstances)
            {
                foreach (KeyValuePair<string, PerformanceGroupCounter> counter in this.counters)
                {
                    if (counter.Value != null)
                    {
                        counter.Value.SetInstanceCounters(instancePattern, instanceStatus, maxCounters);
                    }
                }
            }
            this.instanceState = instanceStatus;
        }

        public void AddCounter(string counterName,
                                string displayName,
                                string type = "long",
                                double factor = 1.0,
                                bool bIsVolatile = false,
                                bool bIsRawData = false,
                                int nMaxCount = 500
                                )
        {
            // Checks the counter on the MetricManager's host; a missing counter adds error -101
            // and nothing else.
            if (!PerformanceCounterCategory.CounterExists(counterName, this.Name, this.metricManager.HostName)) 
            {
                this.metricManager.LogException(-101, string.Format("{0} not found on {1}", counterName, this.Name));
                return; // This is an error.. no such counter in the category
            }
            PerformanceGroupCounter newCounter;
            // The volatile flag only selects the VolatilePerformanceGroupCounter subclass; both
            // kinds are set up the same way afterwards.
            if (bIsVolatile)
            {
                newCounter = new VolatilePerformanceGroupCounter(counterName,
                                                             this.Name,
                                                             this.Group,
                                                             displayName,
                                                             this.DisplayName);
            }
            else
            {
                newCounter = new PerformanceGroupCounter(counterName,
                                                             this.Name,
                                                             this.Group,
                                                             displayName,
                                                             this.DisplayName);
            }

            if (this.counters != null)
            {
                // The new counter shares this category's MetricManager and then receives the
                // stored global and instance settings, so a counter added after SetGlobalCounter
                // reads the same instance as the earlier ones.
                newCounter.Initialize(this.metricManager);
                newCounter.IsRawData = bIsRawData;
                newCounter.Factor = factor;
                newCounter.CounterType = type;
                if (!this.HasInstances)
                {
                    newCounter.SetGlobalCounter(null, true);

                } else if (!string.IsNullOrEmpty(this.globalInstanceName)) {
                    newCounter.SetGlobalCounter(this.globalInstanceName, this.globalInstanceState);
                }
                if (this.HasInstances) {
                        newCounter.SetInstanceCounters(this.instancePattern, this.instanceState, nMaxCount);
                }
                // Adding a name that is already present replaces the earlier counter in the
                // dictionary.
                this.counters[counterName] = newCounter;
            }
        }

        public void RemoveCounter(string counterName)
        {
            if (this.counters != null && this.counters.ContainsKey(counterName))
            {
                PerformanceGroupCounter counter = this.counters[counterName];
                // The counter is reset before it is dropped from the dictionary.
                if(counter != null) counter.Reset();
                this.counters.Remove(counterName);
            }
        }

        /// <summary>
        /// clear the counter instance and individual counters
        /// </summary>
        public void Clear()
        {
            if (this.counters != null)
            {
                foreach (var cntr in this.counters)
                {
                    // Every counter is reset before the dictionary is emptied. The category then
                    // drops its MetricManager, so Initialize is needed again before AddCounter or
                    // SetGlobalCounter.
                    cntr.Value.Reset(); 
                }
                this.counters.Clear();
            }
            if (this.metricManager != null)
                this.metricManager = null;
        }

        /// <summary>
        /// Gets the Current Readvalue
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, object> GetValue()
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            if (this.counters != null)
            {
                foreach (KeyValuePair<string, PerformanceGroupCounter> counter in this.counters)
                {
                    // Each entry is whatever that counter's GetValue returns, keyed by counter
                    // name, with no instance check.
                    values[counter.Key] = counter.Value.GetValue();
                }
            }
            return values;
        }

        /// <summary>
        /// Records the current data for this category
        /// </summary>
        public void RecordData()
        {
            if (this.counters != null)
            {
                foreach (KeyValuePair<string, PerformanceGroupCounter> counter in this.counters)
                {
                    counter.Value.RecordData();
                }
            }
        }

        /// <summary>
        /// Records data for this instanceName
        /// </summary>
        /// <param name="instanceName">Instance Name</param>
        public void RecordData(string instanceName)
        {
            if (this.counters != null)
            {
                foreach (KeyValuePair<string, PerformanceGroupCounter> counter in this.counters)
                {
                    counter.Value.RecordData(instanceName);
                }
            }
        }

        /// <summary>
        /// Gets the previous value for an instance
        /// </summary>
        /// <param name="instanceName">Instance name</param>
        /// <returns></returns>
        public Dictionary<string, object> GetInstanceValue(string instanceName)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            // Asssume value is public or api is used
            if (this.counters != null)
            {
                foreach (KeyValuePair<string, PerformanceGroupCounter> counter in this.counters)
                {
                    // Counters that do not track the given instance are left out, so the result
                    // can hold fewer keys than GetValue.
                    if (counter.Value.HasInstance(instanceName))
                    {
                        values[counter.Key] = counter.Value.GetInstanceValue(instanceName);
                    }
                }
            }
            return values;
        }

        #region Initialize

        internal void Initialize(PerfMonitor.MetricManager metricManager)
        {
            // Stores the shared manager used for host lookups and error logging, and handed to
            // each new counter.
            this.metricManager = metricManager;
        }

        #endregion
    }
}
