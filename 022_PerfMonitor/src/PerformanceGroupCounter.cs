using System.Collections.Generic;
using System.Xml.Serialization;
using System.Diagnostics;
using System;
using System.Text.RegularExpressions;
using System.Threading;
using PerfMonitor.Interfaces;

namespace PerfMonitor
{
	/// <summary>
	/// managed counter class for nested config
	/// </summary>
	[XmlRoot("Counter")]
	public class PerformanceGroupCounter
	{	
		#region Internal members
		private static DateTime startTime = new DateTime(1601, 9, 1, 0, 0, 0, DateTimeKind.Utc);
		private const double startUtcTime = 7037168332415.0;

		internal MetricManager metricManager;

		private PerformanceCounterCategory category;
		private PerformanceCounter globalCounter;
		private Dictionary<string, PerformanceCounter> instanceMetrics;
		protected string globalInstancePattern;
		protected string instancePattern;
		#endregion

		#region Properties
		/// <summary>
		/// metrics group name
		/// </summary>
		public string Group { get; set; }

		/// <summary>
		/// Name of performance counter
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// metrics category
		/// </summary>
		public string Category { get; set; }

		/// <summary>
		/// metrics category name for display
		/// </summary>
		public string CategoryDisplayName { get; set; }

		/// <summary>
		/// metrics display name
		/// </summary>
		public string DisplayName { get; set; }

		/// <summary>
		/// metrics conversion factor
		/// </summary>
		public double Factor { get; set; }

		/// <summary>
		/// Type of performance counter
		/// </summary>
		public string CounterType { get; set; }

		/// <summary>
		/// flag that turns on/off the global counter
		/// </summary>
		public bool EnableGlobalMetrics { get; set; }

		/// <summary>
		/// flag that turns on/off the instance counters
		/// </summary>
		public bool EnableInstanceMetrics { get; set; }

		/// <summary>
		/// flag that indiciates the raw data capture
		/// </summary>
		public bool IsRawData { get; set; }

		#endregion

		#region Public Methods
		/// <summary>
		///  Constructor for the Counter
		/// </summary>
		/// <param name="name"></param>
		/// <param name="category"></param>
		/// <param name="group"></param>
		public PerformanceGroupCounter(string name, string category, string group) :
			this(name, category, group, null, null)
		{
		}

		/// <summary>
		/// full constructor
		/// </summary>
		public PerformanceGroupCounter(string name, string category, string group, string displayName, string categoryDisplayName)
		{
			Group = group;
			Name = name;
			DisplayName = string.IsNullOrEmpty(displayName) ? name : displayName;
			Category = category;
			CategoryDisplayName = string.IsNullOrEmpty(categoryDisplayName) ? this.Category : categoryDisplayName;
			Factor = 1.0;
			this.category = ConfigParserUtility.GetCategory(category);
			CounterType = string.Empty;
			EnableGlobalMetrics = EnableInstanceMetrics = false;
		}

		/// <summary>
		/// Creates global counter
		/// </summary>
		/// <param name="globalInstance"></param>
		public void SetGlobalCounter(string globalInstance, bool enableGlobalMetrics = true)
		{
			// With no category or no such counter on the host, no global counter is kept and an
			// error is logged; later reads of "Total" then report 0.
			if (category == null || !PerformanceCounterCategory.CounterExists(Name, Category, metricManager.HostName))
			{
				this.globalCounter = null;
				metricManager.LogException(-101, string.Format("Counter {0} not found on host {1}", Name, metricManager.HostName));
				return;
			}

			globalInstancePattern = globalInstance;
			if (string.IsNullOrEmpty(globalInstance))
			{
				// No instance name given: the counter is opened read-only on the category as a
				// whole.
				this.globalCounter = new PerformanceCounter(Category, Name, true) { MachineName = metricManager.HostName };	
			}
			else
			{
				this.globalCounter = new PerformanceCounter(Category, Name, globalInstance) { MachineName = metricManager.HostName };
			}
			EnableGlobalMetrics = enableGlobalMetrics;
		}

		/// <summary>
		/// Creates instances counters
		/// </summary>
		/// <param name="pattern"></param>
		/// <param name="maxCounter">Limit of total instance counters</param>
		public void SetInstanceCounters(string pattern, bool enableInstanceMetrics = true, int maxCounter = 500)
		{
			// An empty pattern leaves existing instance counters and the enable flag unchanged.
			if (string.IsNullOrEmpty(pattern))
				return;

			instancePattern = pattern;
			if (category != null)
			{
				instanceMetrics = new Dictionary<string, PerformanceCounter>();
				List<string> instanceNames = new List<string>(category.GetInstanceNames());
				// "*" is a glob, not a valid regex, so it is turned into ".*" to match every
				// instance.
				if (pattern == "*")
					pattern = ".*";
				List<string> filteredInstances = instanceNames.FindAll(p => Regex.IsMatch(p, pattern, RegexOptions.IgnoreCase));

				if (globalCounter != null)
				{
					// The global instance is dropped so it is not reported twice, once as "Total"
					// and once as an instance.
					filteredInstances.Remove(globalCounter.InstanceName);
				}

				// Caps the list at maxCounter, keeping the first entries in the order the category
				// returns them; e.g. 620 matches with the default 500 keeps 500.
				if (filteredInstances.Count > maxCounter)
				{
					filteredInstances.RemoveRange(maxCounter, filteredInstances.Count - maxCounter);
				}

				foreach (string inst in filteredInstances)
				{
					// Instances whose masked name comes back empty are skipped; two instances
					// masking to the same name keep only the last counter.
					string maskedName = metricManager.GetMaskedInstanceName(inst, Category);
					if (!string.IsNullOrEmpty(maskedName))
						instanceMetrics[maskedName] = new PerformanceCounter(Category, Name, inst, metricManager.HostName);
				}
			}

			EnableInstanceMetrics = enableInstanceMetrics;
		}

		/// <summary>
		/// Reset counters
		/// </summary>
		public void Reset()
		{
			ResetGlobalMetrics();
			ResetInstanceMetrics();

			// Drops the manager reference, so Initialize must be called again before reuse.
			if (metricManager != null) metricManager = null;
		}

		/// <summary>
		/// Get editable performance counter value
		/// </summary>
		/// <returns></returns>
		/// <remarks>
		/// For instances that can be created dynamically, the metrics instances 
		/// that do not have counter will not be able to collect data
		/// </remarks>
		public Dictionary<string, object> GetValue()
		{
			Dictionary<string, object> values = new Dictionary<string, object>();

			// Get global counter data first
			string fullCounterPath = GetCounterPath("Total");
			// "Total" is always present; it is 0 when there is no global counter.
			double value = GetCounterValue(globalCounter, fullCounterPath);

			values["Total"] = value;

			if (instanceMetrics != null)
			{
				foreach (var instanceCounterPair in instanceMetrics)
				{
					PerformanceCounter instanceCounter = instanceCounterPair.Value;
					string instanceName = instanceCounterPair.Key;
					string fullPath = GetCounterPath(instanceName);
					double instanceValue = GetCounterValue(instanceCounter, fullPath);

					values[instanceCounterPair.Key] = instanceValue;
				}
			}

			return values;
		}

		/// <summary>
		/// Record counter data by instance name
		/// </summary>
		public virtual void RecordData()
		{
			RecordGlobalCounter();

			// Instance values need the flag on both this counter and the manager.
			if (instanceMetrics != null && EnableInstanceMetrics && metricManager.EnableInstanceMetrics)
			{
				foreach (KeyValuePair<string, PerformanceCounter> instanceCounterPair in instanceMetrics)
				{
					PerformanceCounter instanceCounter = instanceCounterPair.Value;
					string instanceName = instanceCounterPair.Key;
					RecordInstanceValue(instanceCounter, instanceName);
				}
			}
		}

		public void RecordData(string instanceName)
		{
			if (string.IsNullOrEmpty(instanceName))
				return;

			// "Total" is reserved for the global counter and is never looked up among instances.
			if (instanceName == "Total")
			{
				RecordGlobalCounter();
				return;
			}

			if (instanceMetrics != null && EnableInstanceMetrics && instanceMetrics.ContainsKey(instanceName))
			{
				PerformanceCounter pc = instanceMetrics[instanceName];
				RecordInstanceValue(pc, instanceName);
			}
		}

		public bool HasInstance(string instanceName)
		{
			if (instanceName == "Total")
			{
				return globalCounter != null;
			}

			return instanceMetrics == null ? false : instanceMetrics.ContainsKey(instanceName);
		}

		internal void Initialize(MetricManager metricManager)
		{
			this.metricManager = metricManager;
		}

		internal double GetInstanceValue(string instanceName)
		{
			double value = 0;

			if (instanceName == "Total")
			{
				if (globalCounter != null)
				{
					value = GetCounterValue(globalCounter, GetCounterPath("Total"));
					// The global value is recorded under DisplayName, as instances are.
					metricManager.CreateMetricData(Group, "Total", CategoryDisplayName, DisplayName).RecordData(value);
				}
			}
			else
			{
				if (instanceMetrics != null && instanceMetrics.ContainsKey(instanceName))
				{
					PerformanceCounter counter = instanceMetrics[instanceName];
					value = GetCounterValue(counter, GetCounterPath(instanceName));
					metricManager.CreateMetricData(Group, instanceName, CategoryDisplayName, DisplayName).RecordData(value);
				}
			}
			return value;
		}
		#endregion

		#region protected methods
		protected void ResetGlobalMetrics()
		{
			if (globalCounter != null)
			{
				globalCounter.Close();
				globalCounter = null;
			}
		}

		protected void ResetInstanceMetrics()
		{
			if (instanceMetrics != null)
			{
				foreach (KeyValuePair<string, PerformanceCounter> instanceCounterPair in instanceMetrics)
				{
					if (instanceCounterPair.Value != null)
					{
						instanceCounterPair.Value.Close();
					}
				}

				instanceMetrics.Clear();
				instanceMetrics = null;
			}
		}
		#endregion

		#region private Methods
		/// <summary>
		/// Gets a value from a performance counter.
		/// </summary> 
		/// <param name="counter">System.Diagnostics performance counter</param> 
		/// <returns>value of the counter</returns>
		private double GetCounterValue(PerformanceCounter counter, string counterPath)
		{
			double value = 0;
			try
			{
				if (counter != null)
				{
					if (IsRawData)
					{
						value = GetRawCounterValue(counter, counterPath);
					}
					else
					{
						// A first NextValue call primes rate counters; their value is only
						// meaningful from the second call.
						value = counter.NextValue();
						if (counter.CounterType == PerformanceCounterType.Timer100Ns || counter.CounterType == PerformanceCounterType.Timer100NsInverse)
						{
							// The pause gives Timer100Ns counters (and inverse ones such as % Processor Time) a time window between the two
							// samples, so the second read is not computed over a near-zero
							// interval.
							Thread.Sleep(50);	// I.e. sample processor utilization over 50 ms
						}
						if (counter.CounterType == PerformanceCounterType.ElapsedTime)
						{
							value = counter.NextValue();
						}
						else
						{
							value = counter.NextValue();
						}
					}

					// factor of 0 is most certainly a configuration error
					if (Factor != 0)
						value /= Factor;

					// check counter type
					switch (CounterType.ToLower())
					{
						case "float":
							value = Math.Round(value, 2);
							break;
						case "long":
							value = (long)Math.Round(value);
							break;
						default:
							value = Math.Round(value);
							break;
					}
				}
			}
			catch (Exception e)
			{
				// -1 marks a failed read, so a real value of -1 cannot be told apart from an
				// error.
				value = -1.0;
				metricManager.LogException(-1, string.Format("Unable to read {0} due to {1}", counterPath, e.Message));
			}
			return value;
		}

		/// <summary>
		/// Gets the raw value, primarily for diagnostic purposes. 
		/// </summary>
		/// <param name="counter"></param>
		/// <returns></returns>
		private double GetRawCounterValue(PerformanceCounter counter, string counterPath)
		{
			double value = 0;

			try
			{
				// Original sample
				CounterSample current = counter.NextSample();
				// Previous sample
				CounterSample previous = metricManager.GetPreviousSample(counterPath);
				// Without an earlier sample for this path only a single-sample value can be
				// computed; the current sample is stored afterwards for the next call.
				if (previous != default(CounterSample))
				{
					value = Calculate(previous, current);
				}
				else
				{
					value = Calculate(current);
				}
				metricManager.RecordCounterSample(counterPath, current);
			}
			catch (Exception e)
			{
				value = -1.0;
				metricManager.LogException(-1, string.Format("Unable to read {0} due to {1}", counterPath, e.Message));
			}

			return value;
		}

		#region Values Calculation Functions
		// see http://msdn.microsoft.com/en-us/library/b95c0te6.aspx

		// Calculate the value using counter sample statistics for single-sample counters
		private double Calculate(CounterSample current)
		{
			return CounterSample.Calculate(current);
		}

		// Calculate the value using counter sample statistics for dual-sample counters 
		private double Calculate(CounterSample baseSample, CounterSample current)
		{
			double value = CounterSample.Calculate(baseSample, current);

			// Samples of different types cannot be compared, so the library result is returned as
			// is.
			if (baseSample.CounterType != current.CounterType)
			{
				return value;
			}

			// For plain item counts the result is the change since the previous sample, e.g. raw
			// 120 then 150 gives 30.
			if (current.CounterType == PerformanceCounterType.NumberOfItems32
			|| current.CounterType == PerformanceCounterType.NumberOfItems64)
			{
				value = current.RawValue - baseSample.RawValue;
			}

			return value;
		}
		#endregion

		/// <summary>
		/// load a single counter instance
		/// </summary>
		/// <param name="counter"></param>
		/// <param name="instanceName"></param>
		private void RecordInstanceValue(PerformanceCounter counter, string instanceName)
		{
			if (string.IsNullOrEmpty(instanceName))
				return;

			string counterPath = GetCounterPath(instanceName);
			double value = GetCounterValue(counter, counterPath);
			IMetricData metricData = metricManager.CreateMetricData(Group, instanceName, CategoryDisplayName, DisplayName);
			// A missing counter still creates the metric entry but records no value.
			if (counter != null)
			{
				metricData.RecordData(value);
			}
		}

		private void RecordGlobalCounter()
		{
			// Get global counter data first
			if (EnableGlobalMetrics)
			{
				RecordInstanceValue(globalCounter, "Total");
			}
		}

		private string GetCounterPath(string instanceName)
		{
			if (string.IsNullOrEmpty(instanceName))
				return string.Empty;
			// The path is used as the key for stored previous samples, e.g. "Processor/% Processor
			// Time/Total".
			return string.Format("{0}/{1}/{2}", Category, Name, instanceName);
		}
		#endregion
	}
}
