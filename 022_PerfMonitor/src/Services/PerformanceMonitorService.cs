/*
 * Loads an optional key/value monitor config and a metrics config, builds the metric manager and
 * the PerformanceMetrics tree, and then records counter values either from a repeating timer or
 * when RecordData is called. Recorded values are read back one at a time through QueryData or as a
 * whole through the JSON export strategy. Start has to succeed before RecordData, Export or
 * QueryData return anything, because metricManager and metrics are only built there. Public
 * methods catch their exceptions and report failure through a false, zero or empty result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.ServiceProcess;
using System.Timers;
using System.Threading;
using DotNetAgent.Util;
using PerfMonitor.Interfaces;
using PerfMonitor.Strategies;
using PerfMonitor.Model;

namespace PerfMonitor.Services
{
	/// <summary>
	/// Registers this type under the service name "PerfMon", which the attribute exposes through
	/// its Name property.
	/// </summary>
	[PerfMonService("PerfMon")]
	public class PerformanceMonitorService : IPerformanceMonitorService
	{
		#region Public Properties
		/// <summary>
		/// Raised only from RaiseDataCollectedEvent, so only while auto collection is on; a handler
		/// can set GCRequestHandled on the args to choose the lighter reset that follows.
		/// </summary>
		public event EventHandler<DataCollectionEventArgs> OnDataCollected;

		public PerformanceMonitorService()
		{
			// JSON is the default export format; the protected strategy field lets a subclass use
			// another one.
			strategy = new JsonStrategy();
		}
		#endregion

		#region Public Methods
		// following two methods are public so PerformanceMonitor can access them
		public virtual bool Start(string configFile = DEFAULT_CONFIG_FILE)
		{
			// Only the config file path is supplied here; the other three settings are passed as
			// null.
			PerfMonServiceConfig config = new PerfMonServiceConfig(configFile, null, null, null);
			return Start(config);
		}

		/// <summary>
		/// The monitor config is loaded first, then the manager and metrics are built, and the
		/// timer is started last, so an exception in setup leaves no timer running and returns
		/// false.
		/// </summary>
		public virtual bool Start(PerfMonServiceConfig config)
		{
			bool bStarted = false;
			try
			{
				this.config = config;
				InitializeMonitorConfig(config.MonitorConfigFile);
				Initialize(config.MetricsConfigFile, config.ReplacePatterns, config.HostName);

				// Trigger counter collection accordingly
				isScheduledCollection = config.IsAutoCollection;
				if (isScheduledCollection)	// start a timer to collect
				{
					dataCollectionTimer = new System.Timers.Timer();
					// With AutoReset on, Elapsed repeats every CollectionInterval milliseconds on
					// a thread-pool thread, so ticks can overlap if one recording takes longer
					// than the interval.
					dataCollectionTimer.AutoReset = true;
					dataCollectionTimer.Interval = config.CollectionInterval;
					dataCollectionTimer.Elapsed += dataCollectionTimer_Elapsed;
					dataCollectionTimer.Start();
				}
				bStarted = true;
			}
			catch (Exception)
			{ }
			return bStarted;
		}

		/// <summary>
		/// The manager is set to null before ResetData(true) runs, so that reset skips ClearMetrics
		/// and only clears the metrics tree and queues the delayed GC.
		/// </summary>
		public bool Stop()
		{
			bool bStopped = false;
			try
			{
				if (dataCollectionTimer != null)
				{
					dataCollectionTimer.Elapsed -= dataCollectionTimer_Elapsed;
					dataCollectionTimer.Enabled = false;
					dataCollectionTimer.Stop();
				}

				if (metricManager != null)
				{
					metricManager.ClearAll();
					metricManager = null;
				}

				ResetData(true);
				bStopped = true;
			}
			catch (Exception)
			{ }
			return bStopped;
		}
		#endregion

		#region Protected Methods
		/// <summary>
		/// Returns true once the metrics are recorded, even if the event handler that follows
		/// throws, because RaiseDataCollectedEvent catches its own exceptions.
		/// </summary>
		public virtual bool RecordData()
		{
			bool bOK = false;
			try
			{
				if (metrics != null)
				{
					metrics.RecordData();
					bOK = true;
					if (isScheduledCollection)
					{
						RaiseDataCollectedEvent();
					}
				}
			}
			catch (Exception)
			{ }

			return bOK;
		}

		public void ResetData()
		{
			ResetData(false);
		}

		/// <summary>
		/// An empty instance name is passed so the strategy exports every instance; the result is
		/// empty when there is no strategy or the export throws.
		/// </summary>
		public string Export()
		{
			return ExportStrategy(string.Empty);
		}

		/// <summary>
		/// Returns 0 both before Start and when no metric matches, so a missing metric cannot be
		/// told apart from a real zero.
		/// </summary>
		public double QueryData(string instanceName, string groupName, string categoryName, string counterName)
		{
			double value = 0;
			if (metricManager != null)
			{
				IMetricData metricData = metricManager.GetMetricData(groupName, instanceName, categoryName, counterName);
				if (metricData != null)
					value = metricData.Value;
			}
			return value;
		}

		protected virtual string ExportStrategy(string instanceName)
		{
			string jsonString = string.Empty;
			try
			{
				if (strategy != null)
				{
					jsonString = strategy.Export(metricManager, instanceName);
				}
			}
			catch { }
			return jsonString;
		}

		/// <summary>
		/// The forced branch queues a work item that waits 100 ms and then calls GC.Collect, so the
		/// collection runs after this method has already returned.
		/// </summary>
		protected virtual void ResetData(bool bForceGCCollection)
		{
			try
			{
				if (metricManager != null)
				{
					metricManager.ClearMetrics();	// This clears previous samples
				}

				if (bForceGCCollection)
				{
					metrics.Clear();	// This calls close counters
					ThreadPool.QueueUserWorkItem((p) =>
					{
						Thread.Sleep(100);	// maintain the instance counters a little longer for resets
						GC.Collect();
					});
				}
			}
			catch (Exception)
			{ }
		}

		/// <summary>
		/// Initialize performance metrics
		/// </summary>
		/// <param name="configFile"></param>
		/// <param name="replacePatterns"></param>
		/// <param name="hostName"></param>
		protected virtual void Initialize(string configFile = DEFAULT_CONFIG_FILE, IDictionary<string, string> replacePatterns = null, string hostName = null)
		{
			// The manager is created first because the config parser receives it while building
			// the metrics.
			InitializeMetricManager(hostName);
			InitializeMetrics(configFile, replacePatterns);
		}

		protected virtual void InitializeMetricManager(string hostName)
		{
			// metrics instances
			if (this.metricManager == null)
				this.metricManager = new MetricManager();

			// Without a host name the manager keeps whatever host name it already has.
			if (!string.IsNullOrEmpty(hostName))
				metricManager.InitializeHostName(hostName);
		}

		/// <summary>
		/// Parse config and create all the metrics
		/// </summary>
		protected void InitializeMetrics(string configFile, IDictionary<string, string> replacePatterns)
		{
			// Parsing the metrics configuration file
			ConfigParserUtility.Initialize(replacePatterns);
			// Replacement patterns are registered with the parser before parsing, so they are in
			// effect while the config file is read.
			this.metrics = ConfigParserUtility.ParseConfig(metricManager, configFile);
		}

		/// <summary>
		/// A bare file name such as "default.conf" is resolved against the application base
		/// directory; keys are stored lowercased, and if the file is missing configDict keeps its
		/// previous value.
		/// </summary>
		private void InitializeMonitorConfig(string configDictFile)
		{
			try
			{
				if (string.IsNullOrEmpty(configDictFile))
					configDictFile = DEFAULT_MONITOR_CONFIG;

				string configDir = Path.GetDirectoryName(configDictFile);
				if (string.IsNullOrEmpty(configDir))
				{	// file name only
					configDir = AppDomain.CurrentDomain.BaseDirectory;
					configDictFile = Path.Combine(configDir, Path.GetFileName(configDictFile));
				}

				if (Directory.Exists(configDir) && File.Exists(configDictFile))
				{
					PropertyFileReader reader = PropertyFileReader.ReadFromFile(configDictFile);
					configDict = new Dictionary<string, string>();
					foreach (string key in reader.Properties.Keys)
					{
						configDict[key.ToLower()] = reader.Properties[key];
					}
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Nothing is written when the dictionary is null or empty, or when the target file does
		/// not already exist.
		/// </summary>
		protected void SaveMonitorConfig(string configDictFile, IDictionary<string, string> configDict = null)
		{
			if (configDict == null || configDict.Count == 0)
				return;

			try
			{
				if (string.IsNullOrEmpty(configDictFile))
					configDictFile = DEFAULT_MONITOR_CONFIG;

				string configDir = Path.GetDirectoryName(configDictFile);
				if (string.IsNullOrEmpty(configDir))
				{	// file name only
					configDir = AppDomain.CurrentDomain.BaseDirectory;
					configDictFile = Path.Combine(configDir, Path.GetFileName(configDictFile));
				}

				if (Directory.Exists(configDir) && File.Exists(configDictFile))
				{
					StringDictionary props = new StringDictionary();
					foreach (string key in configDict.Keys)
					{
						props[key] = configDict[key];
					}

					PropertyFileWriter writer = new PropertyFileWriter(props, configDictFile);
					writer.ReplaceProperties(configDictFile, false);
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Handlers run synchronously on the calling thread; if a handler throws, the catch below
		/// skips the reset, otherwise a handler that sets GCRequestHandled gets only ClearMetrics
		/// instead of the full clear and GC.
		/// </summary>
		protected void RaiseDataCollectedEvent()
		{
			try
			{
				DataCollectionEventArgs args = new DataCollectionEventArgs();
				EventHandler<DataCollectionEventArgs> eventHandler = OnDataCollected;
				if (eventHandler != null)
				{
					eventHandler(this, args);
				}

				ResetData(!args.GCRequestHandled);
			}
			catch (Exception) { }
		}
		#endregion

		#region Timer Delegate
		/// <summary>
		/// Runs on a thread-pool thread and relies on RecordData to catch its own exceptions.
		/// </summary>
		private void dataCollectionTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			RecordData();
		}
		#endregion

		#region Private Variables
		private const string DEFAULT_CONFIG_FILE = "MetricsConfig.xml";
		private const string DEFAULT_MONITOR_CONFIG = "default.conf";
		protected PerformanceMetrics metrics;
		protected IStrategy strategy;
		private bool isScheduledCollection = false;
		private System.Timers.Timer dataCollectionTimer = null;
		internal MetricManager metricManager;
		private PerfMonServiceConfig config = null;
		// configDict is the main configuration file loaded
		protected IDictionary<string, string> configDict = null;
		#endregion
	}
}
