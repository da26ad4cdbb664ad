/*
 * Groups performance-counter categories under one name and passes reading, recording and clearing
 * on to each category in list order. GetValue gathers each category's values into a dictionary
 * keyed by category name. Clear resets every category before dropping them and the MetricManager
 * reference stored by Initialize. Subgroups are held by name, but none of the value or record
 * calls reach them.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PerfMonitor
{
    //
    // Represents each category from the Performance Counter
    // Has Instances and counters
    [XmlRoot("Group")]
    public class PerformanceGroup
    {
        #region members
        MetricManager metricManager;

        public string Name { get; set; }

        /// <summary>
        /// Keyed by subgroup name; null or nameless subgroups are not added.
        /// </summary>
        public Dictionary<string, PerformanceGroup> SubGroups { get; private set; }

        public IEnumerable<PerformanceGroupCategory> Categories
        {
            get { return this.categories; }
        }

        /// <summary>
        /// Ordered list behind the read-only Categories view; AddCategory and RemoveCategory change
        /// it.
        /// </summary>
        List<PerformanceGroupCategory> categories;
        #endregion

        public PerformanceGroup(string name)
        {
            this.Name = name;
            this.categories = new List<PerformanceGroupCategory>();
            this.SubGroups = new Dictionary<string,PerformanceGroup>();
        }

        public void AddCategory(PerformanceGroupCategory category)
        {
            this.categories.Add(category);
        }

        public void RemoveCategory(PerformanceGroupCategory category)
        {
            this.categories.Remove(category);
            
        }
        public void AddSubGroup(PerformanceGroup subGroup)
        {
            // Dictionary.Add throws when a subgroup with the same name is already present, so
            // names must be unique within a group.
            if(subGroup != null && !string.IsNullOrEmpty(subGroup.Name))
                SubGroups.Add(subGroup.Name, subGroup);
        }
        public void RemoveSubGroup(PerformanceGroup subGroup)
        {
            if(subGroup != null)
                SubGroups.Remove(subGroup.Name);
        }

        /// <summary>
        /// Gets the Value of the counter
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, object> GetValue()
        {
            // When two categories share a Name, only the later one's values remain under that key.
            Dictionary<string, object> values = new Dictionary<string, object>();
            if (this.categories != null)
            {
                foreach (PerformanceGroupCategory category in this.categories)
                {
                    Dictionary<string, object> value = category.GetValue();
                    values[category.Name] = value;
                }
            }
            return values;
        }



        /// <summary>
        /// Records the current data to internal caches
        /// Relies on correct implementation of the 
        /// performance counters nextsample which is used internally
        /// for cooked and accumulated counters
        /// </summary>
        public void RecordData()
        {
            // Passes the call to every category in order; the overload below does the same with an
            // instance pattern.
            if (this.categories != null)
            {
                foreach (PerformanceGroupCategory category in this.categories)
                {
                    category.RecordData();
                }
            }
        }

        /// <summary>
        /// Records it for certain instance only
        /// </summary>
        /// <param name="instancePattern"></param>
        public void RecordData(string instancePattern)
        {
            if (this.categories != null)
            {
                foreach (PerformanceGroupCategory category in this.categories)
                {
                    category.RecordData(instancePattern);
                }
            }
        }

        Dictionary<string, object> LoadSubCategories(PerformanceGroupCategory category)
        {
            // This method is really not required
            // as it should just merge with the instance and sub dictionary.
            if (this.metricManager == null)
                return null;

            Dictionary<string, object> values = new Dictionary<string, object>();

            List<PerformanceGroupCategory> subCategories = this.categories.FindAll((p) => { return p.LinkCategory == category.DisplayName; });
            if (subCategories != null && subCategories.Count > 0)
            {
                int counter = 0;
                var metricGrp = this.metricManager.GetMetricGroup(this.Name);

                foreach (var subCategory in subCategories)
                {
                    string key = counter.ToString();
                    counter++;

                    var valueDict = subCategory.GetValue();
                    var subCatDict = this.LoadSubCategories(subCategory);

                    if (subCatDict != null && subCatDict.Count > 0)
                    {
                        foreach (var subValue in subCatDict)
                        {
                            valueDict[subValue.Key] = subValue.Value;
                        }
                    }

                    if (valueDict != null && valueDict.Count > 0)
                        values[key] = valueDict;
                }
            }
            return values;
        }

        /// <summary>
        /// Clears the metric instance
        /// </summary>
        public void Clear()
        {
            // Every category is reset before the list is emptied, and then the stored manager is
            // dropped.
            if (this.Categories != null)
            {
                foreach (PerformanceGroupCategory category in this.Categories)
                {
                    category.Clear();
                }
                this.categories.Clear();
            }
            if (this.metricManager != null)
                this.metricManager = null;
        }

        #region initialize

        /// <summary>
        /// Stores the shared MetricManager here only; categories receive theirs through their own
        /// Initialize.
        /// </summary>
        internal void Initialize(MetricManager metricManager)
        {
            this.metricManager = metricManager;
        }

        #endregion
    }
}
