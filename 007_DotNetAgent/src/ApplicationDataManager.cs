/*
 * Collects application parameter values and forwards them to composite metrics. AddAppParam merges
 * values that share a key and type into one AppParamData entry in AppParams. TrackAppParameter
 * later passes each entry to the global sum or average composite metric of the active metric
 * manager. Clear empties the dictionary. Each public method logs exceptions instead of throwing.
 */
using System;
using System.Collections.Generic;

using WelreRel.DotNetAgent.Logging;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Metrics;

using DotNetAgent.Trackers.Data;

using DotNetAgent.BasicTypes.Managers;

using DotNetAgent.Metrics;

namespace DotNetAgent
{
    public class ApplicationDataManager : IApplicationDataManager
    {
        public ApplicationDataManager(IConfigurationManager configManager)
        {
            AppParams = new Dictionary<string,IAppParamData>();
            ConfigManager = configManager;
        }

        public IDictionary<string,IAppParamData> AppParams
        {
            get;
            private set;
        }

        public IConfigurationManager ConfigManager
        {
            get;
            private set;
        }

        public void AddAppParam(string paramType, string key, object value)
        {
            try
            {
                // The check runs before insertion, so adding stops once the dictionary already
                // holds more than 50 entries; it can therefore reach 51.
                if (AppParams.Count > 50)
                    return;

                // For key "orders" and type "sum" the entry key is "orders-sum", so the same key
                // under "avg" gets a separate entry.
                string paramKey = string.Format("{0}-{1}", key, paramType);
                if (!string.IsNullOrEmpty(paramKey))
                {
                    IAppParamData param = null;
                    if (!AppParams.ContainsKey(paramKey))
                    {
                        param = new AppParamData(paramType, key);
                        AppParams.Add(paramKey, param);
                    }
                    else
                        param = AppParams[paramKey];
                    // Repeated calls for an existing entry add further values to it; a value that
                    // cannot convert to double throws and is logged by the catch below.
                    param.AddValue(Convert.ToDouble(value));
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("ex: {0}", ex.ToString());
            }
        }

        public void TrackAppParameter()
        {
            try
            {
                AgentLogger.Instance.Log.Debug("----------Track App Parameter BEGIN ----------");
                // With no collected entries, no config or metric lookup happens.
                if (AppParams.Count <= 0)
                    return;
                bool flag = false;
                IAgentConfig currentConfig = ConfigManager.GetCurrentConfig<IAgentConfig>();
                IMetricManager metricManager = MetricsController.ActiveMetricManager;
                IMetricData compositeMetricData = null;
                foreach (IAppParamData appParam in AppParams.Values)
                {
                    // The entry's type selects which composite metric receives it.
                    if (appParam.ParamType == "sum")
                        compositeMetricData = metricManager.GetMetric("GLOBAL_SUM_COMPOSITE", currentConfig, out flag).MetricData;
                    else if (appParam.ParamType == "avg")
                        compositeMetricData = metricManager.GetMetric("GLOBAL_AVG_COMPOSITE", currentConfig, out flag).MetricData;
                    if (compositeMetricData != null)
                        (compositeMetricData as IAppParameterCompositeMetricData).RecordAppParameter(appParam);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("ex: {0}", ex.ToString());
            }
        }

        public void Clear()
        {
            try
            {
                // Removing all entries also makes room again under the entry limit in AddAppParam.
                AppParams.Clear();
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("ex: {0}", ex.ToString());
            }
        }
    }
}
