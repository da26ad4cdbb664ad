using System.Collections.Generic;
using PerfMonitor.Interfaces;

namespace PerfMonitor.Services.IIS
{
	/// <summary>
	/// This class is reserved for smart filter
	/// </summary>
	internal class AppFilter
	{
		/// <summary>
		/// Whether to use smart filters
		/// </summary>
		public bool UseSmartFilter { get; protected set; }

		private int maxAppCount = 500;
		public int MaxAppCount
		{
			get { return maxAppCount; }
			internal set { maxAppCount = value; }
		}
		/// <summary>
		/// Whether to filter out application pools or not
		/// </summary>
		public bool UseAppFilter { get; protected set; }

		/// <summary>
		/// The list of monitored application pool names
		/// </summary>
		public Dictionary<string, string> MonitoredAppNames { get; protected set; }

		public AppFilter(bool useAppFilter = false, Dictionary<string, string> monitoredAppNames = null,
			bool bSmartFilter=false, int maxAppCount = 500)
		{
			UseAppFilter = useAppFilter;
			MonitoredAppNames = monitoredAppNames;
            UseSmartFilter = bSmartFilter;
			MaxAppCount = maxAppCount;
		}

		public bool IsMonitored(string appName)
		{
			// With the filter off every app is monitored; with it on, only listed names, and none
			// when the list is null.
			bool result = !UseAppFilter;
			if (UseAppFilter )
			{
				if (MonitoredAppNames != null)
				{
					if (MonitoredAppNames.ContainsKey(appName))
						result = true;
				}
			}
			return result;
		}

		public void Trim(int maxAppCount)
		{
			this.maxAppCount = maxAppCount;
			if (MonitoredAppNames != null)
			{
				if (MonitoredAppNames.Count > maxAppCount)
				{
					List<string> keys = new List<string>(MonitoredAppNames.Keys);
					// Removes the first maxAppCount keys from the copy, leaving the surplus beyond
					// them, which is then deleted from the dictionary; which keys survive follows
					// the dictionary's enumeration order.
					keys.RemoveRange(0, maxAppCount);
					foreach(string key in keys)
					{
						MonitoredAppNames.Remove(key);
					}
				}
			}
		}
	}
}
