using System.Collections.Generic; 
using System.Xml.Serialization;
using PerfMonitor.Interfaces;

namespace PerfMonitor
{
	/// <summary>
	///  A collection class for all groups of counters requested.
	/// </summary>
	[XmlRoot("Metrics")]
	public class PerformanceMetrics
	{
		#region public properties
		/// <summary>
		/// all the counter groups managed
		/// </summary>
		public List<PerformanceGroup> Groups { get; private set; }

		/// <summary>
		/// all the metrics managed
		/// </summary>
		public List<IMetricInstances> Metrics { get; private set; }

		/// <summary>
		/// constructor for metrics with a configuable instance name
		/// </summary>
		/// <param name="name"></param>
		public PerformanceMetrics(string name)
		{
			Groups = new List<PerformanceGroup>();
			Metrics = new List<IMetricInstances>();
			Name = string.IsNullOrEmpty(name) ? "default" : name;
		}

		/// <summary>
		/// metrics name
		/// </summary>
		public string Name { get; private set; } 
		#endregion

		#region public methods
		/// <summary>
		/// get all the counter values, counter group name as the key
		/// </summary>
		/// <returns></returns>
		public Dictionary<string,object> GetValue()
		{
			var metrics = new Dictionary<string,object>();
			if (Groups != null)
			{
				foreach (PerformanceGroup group in Groups)
				{
					// Each group's values are nested under its name; a repeated group name
					// overwrites the earlier one.
					metrics[group.Name] = group.GetValue();
				}
			}
			return metrics;
		}

		public void RecordData()
		{
			if (Groups != null)
			{
				foreach (PerformanceGroup group in Groups)
				{
					group.RecordData();
				}
			}
		}

		public void RecordData(string instanceName)
		{
			if (Groups != null)
			{
				foreach (PerformanceGroup group in Groups)
				{
					// The instance name is masked per group because masking depends on the group
					// name; Initialize must be called first, otherwise metricManager is null here.
					string maskedInstanceName = metricManager.GetMaskedInstanceName(instanceName, group.Name);
					group.RecordData(maskedInstanceName);
				}
			}
		}

		/// <summary>
		/// add a new group
		/// </summary>
		/// <param name="group"></param>
		public void AddGroup(PerformanceGroup group)
		{
			if (Groups != null)
			{
				Groups.Add(group);
			}
		}

		/// <summary>
		/// Remove a group by name
		/// </summary>
		/// <param name="groupName"></param>
		public void RemoveGroup(string groupName)
		{
			if (Groups != null)
			{
				// Removes every group with that name, not just the first one.
				Groups.RemoveAll(p => p.Name == groupName);
			}
		}

		public void Clear()
		{
			if (Groups != null)
			{
				foreach (PerformanceGroup group in Groups)
				{
					// Each group is cleared before the list is emptied so its counters are closed
					// rather than just dropped.
					group.Clear();
				}
				Groups.Clear();
			}

			if (metricManager != null) metricManager = null;
		}
		#endregion

		#region Private Members
		private MetricManager metricManager;
		#endregion

		#region Internal Methods
		internal void Initialize(MetricManager metricManager)
		{
			this.metricManager = metricManager;
		}
		#endregion
	}
}
