/*
 * Serializes the manager's metrics to a JSON string through the shared JSONFormatter.
 */
using System.Collections.Generic; 
using PerfMonitor.Interfaces;
using JSONAdaptor;

namespace PerfMonitor.Strategies
{
	/// <summary>
	/// JSON Strategy
	/// </summary>
	public class JsonStrategy : IStrategy
	{
		#region IStrategy Members

		public string Export(IMetricManager metricManager, string instancename)
		{
			// Without a manager there is nothing to export, so an empty string is returned.
			if (metricManager == null)
				return string.Empty;
			
			Dictionary<string, object> pc = metricManager.ToJson(instancename);
			return JSONFormatter.Instance.ToJSON(pc);	
		}

		#endregion
	}
}
