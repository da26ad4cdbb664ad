/*
 * A counter whose instance set is rebuilt before each recording, so instances that appear or
 * disappear between collections are picked up.
 */
using System.Xml.Serialization;
using PerfMonitor.Interfaces;

namespace PerfMonitor
{
	public class VolatilePerformanceGroupCounter : PerformanceGroupCounter
	{
		public VolatilePerformanceGroupCounter(string name, string category, string group, string displayName, string categoryDisplayName) :
			base(name, category, group, displayName, categoryDisplayName)
		{ }

		/// <summary>
		/// Old counters are closed and the pattern is matched again, capped at the manager's
		/// MaxInstances; with no stored pattern, only the global counter is recorded.
		/// </summary>
		public override void RecordData()
		{
			// Reset instance counters
			ResetInstanceMetrics();
			// Reset and update instance pattern matches
			SetInstanceCounters(instancePattern, EnableInstanceMetrics, metricManager.MaxInstances);
			// Record
			base.RecordData();
		}
	}
}
