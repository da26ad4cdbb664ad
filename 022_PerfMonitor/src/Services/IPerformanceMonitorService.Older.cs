/*
 * Declares the performance-monitor service contract: initialization from a configuration file path
 * or an XmlNode, refresh and termination, and metric selection checks. It also covers application
 * filtering, retrieval of collected data as a SubJobList from request text, and masking of
 * application and instance names.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using PerfMonitor;
using PerfMonitor.Services.IIS;

namespace PerfMonitor.Services
{
    /// <summary>
    /// Performance Monitor Service
    /// </summary>
    public interface IPerformanceMonitorService
    {
        void AlviRelConfig(string key, object value);

        /// <summary>
        /// Both Initialize overloads share the refreshDictionary flag; the file path may be left
        /// null.
        /// </summary>
        void Initialize(string configFile = null, bool refreshDictionary = false);

        void Initialize(XmlNode configuration, bool refreshDictionary = false);

        List<KeyValuePair<string, string>> BuildTierApplicationIdMappings();

        Dictionary<string, List<string>> GetApplicationComponentNodeMapping();
        
        void Terminate();

        void RefreshData();

        /// <summary>
        /// Reports whether a metric name is selected and returns its logical name, collection ID
        /// and category through out parameters.
        /// </summary>
        bool IsMetricSelected(string name, out string logicalName, out int collectionId, out string category);

        void FilterApplications(Dictionary<string, string> appNamesDictionary, bool bApplySmartFilter = false);

        Dictionary<string, string> GetFilteredApplications();

        string Version();

        ServiceState State { get; }

        SubJobList GetData(StringReader requestContent);

        List<string> GetAllApplications();

        Dictionary<string, int> GetMetricCollectionInterval();

        string GetMaskedApplicationName(string instanceName);

        string GetMaskedInstanceName(string instanceName, string category, bool isDirect);

        Dictionary<string, string> GetMonitorConfiguration();

        /// <summary>
        /// Get current rule configurations 
        /// </summary>
        Dictionary<string, object> GetConfiguration(string appName);

        XmlNode GetConfigurationXMLNode();
    }
}
