/*
 * Builds a performance-monitor configuration from a key/value property file through the static
 * GetConfig factory, which is the only public way to create an instance. Missing files or keys
 * fall back to built-in defaults. Referenced file paths that do not exist as given are re-anchored
 * next to the property file. The comma-separated "monitor.operations" value becomes the Operations
 * list, plus a read-only map from each operation's URL property name to its configured value.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;

namespace DotNetAgent.AgentService.Monitoring
{
	public class PerformanceMonitorServiceConfig: IMonitoringServiceConfig
	{
		public static PerformanceMonitorServiceConfig GetConfig(string configFile)
		{
			PerformanceMonitorServiceConfig config = new PerformanceMonitorServiceConfig();

			PropertyFileReader reader = PropertyFileReader.ReadFromFile(configFile);
			// A file that could not be read gives an empty property set, so every setting below
			// takes its default value instead of failing.
			if (reader == null) reader = new PropertyFileReader(new StringDictionary());
			
			config.MonitorType = reader.GetStringProperty("monitor.type", string.Empty);
			config.ConfigFile = reader.GetStringProperty("monitor.configfile", "MetricsConfig.xml");
			// If the configured path does not exist as given, only its file name is kept and
			// joined to the property file's folder. For example, "conf/MetricsConfig.xml" with
			// configFile "C:\agent\monitor.conf" becomes "C:\agent\MetricsConfig.xml".
			if (!File.Exists(config.ConfigFile)) config.ConfigFile = Path.Combine(Path.GetDirectoryName(configFile), Path.GetFileName(config.ConfigFile));
			config.Enabled = reader.GetBooleanProperty("monitor.enabled", false);
			config.Interval = reader.GetLongProperty("monitor.interval", 60000);
			config.CollectorConfigFile = reader.GetStringProperty("collector.config", "collector.conf");
			if (!File.Exists(config.CollectorConfigFile)) config.CollectorConfigFile = Path.Combine(Path.GetDirectoryName(configFile), Path.GetFileName(config.CollectorConfigFile));
            config.OperationsUrl = reader.GetStringProperty("monitor.base.url", "arh");
            string operations = reader.GetStringProperty("monitor.operations", string.Empty);
			// Empty entries are dropped but whitespace is not trimmed. "cpu,,mem" yields "cpu" and
			// "mem", while "cpu, mem" yields "cpu" and " mem".
			string[] operationsArray = operations.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			Dictionary<string, string> operationAPIs = new Dictionary<string, string>();
			foreach (string operation in operationsArray)
			{
				config.operations.Add(operation);
				string propName = string.Format("monitor.{0}.url", operation);
				// The map is keyed by the full property name, such as "monitor.cpu.url", not by
				// the bare operation. When that property is absent, the operation name itself is
				// the value. A repeated operation appears twice in the list but keeps a single map
				// entry.
				operationAPIs[propName] = reader.GetStringProperty(propName, operation);
			}
			// The dictionary is wrapped read-only once all operations are in, so callers cannot
			// change the map after GetConfig returns.
			config.OperationAPIs = new Util.ReadOnlyDictionary<string, string>(operationAPIs);
			return config;
		}


		/// <summary>
		/// The constructor is protected, so outside code obtains instances through GetConfig, and a
		/// subclass starts with an empty operations list.
		/// </summary>
		protected PerformanceMonitorServiceConfig()
		{
			operations = new List<string>();
		}

			//Config params for PerformanceMonitor
		public string MonitorType { get; protected set; }

		public string ConfigFile { get; protected set; }

		public string CollectorConfigFile { get; private set; }

		public bool Enabled { get; protected set; }

		public long Interval { get; protected set; }

        public string OperationsUrl { get; private set; }

        public BasicTypes.IReadOnlyDictionary<string, string> OperationAPIs { get;protected set; }


		private List<string> operations;
		/// <summary>
		/// Exposes the internal list typed only as an enumerable, without a read-only wrapper.
		/// </summary>
		public IEnumerable<string> Operations
		{
			get { return operations; }
		}

	}
}
