/*
 * Counts errors in two maps keyed by string, one by error type and one by error level.
 * GetErrorData finds or creates the entry for an error's type and adds one hit to the entry for
 * its level. UpdateErrors merges counts from a Hashtable, sending the "fatal" and "warning" keys
 * to the level map and every other key to the type map. UpdateStore pulls another store's counts
 * into this one through that store's CopyTo methods, and AddJSONObject writes both maps as one
 * flat "logmetric" dictionary. Most methods catch and log their own exceptions, so a failure shows
 * up as a null result or a partial update.
 */
using System.Collections;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes.Trackers.Exceptions;

namespace DotNetAgent.Metrics.MetricData
{
    public class ExceptionStore : IExceptionStore
    {
        /// <summary>
        /// Error type to its count entry. Entries are added on first sight by GetErrorData and
        /// UpdateErrors, and by CopyToErrorMetricData when this map is its destination; only
        /// ResetData removes them.
        /// </summary>
        readonly Dictionary<string, IErrorMetricData> currExceptionMetricMap = new Dictionary<string, IErrorMetricData>();
        /// <summary>
        /// Error level to its count entry. GetLogMetricData adds entries here, and so does
        /// CopyToLogMetricData when this map is its destination.
        /// </summary>
        readonly Dictionary<string, IErrorMetricData> currLogMetricMap = new Dictionary<string, IErrorMetricData>();

        public ExceptionStore()
        {
        }

        /// <summary>
        /// Each entry gets its own ResetData before the maps are cleared. An entry that a caller
        /// still holds from GetErrorData is therefore reset too, rather than keeping its old
        /// counts.
        /// </summary>
        public void ResetData()
        {
            foreach(var exceptionKey in currExceptionMetricMap.Keys)
            {
                if(currExceptionMetricMap[exceptionKey]!=null)
                {
                    currExceptionMetricMap[exceptionKey].ResetData();
                }
            }
            foreach (var log in currLogMetricMap.Keys)
            {
                if (currLogMetricMap[log] != null)
                {
                    currLogMetricMap[log].ResetData();
                }
            }
            currExceptionMetricMap.Clear();
            currLogMetricMap.Clear();
        }

        /// <summary>
        /// Returns the entry for errorInfo.ErrorType, creating it from errorInfo when absent, but
        /// does not count on it; only the level entry gets a hit here. A null or empty ErrorType
        /// returns null while the level is still counted. A null errorInfo throws inside the try,
        /// is logged, and also returns null.
        /// </summary>
        public IErrorMetricData GetErrorData(IErrorInfo errorInfo)
        {
            IErrorMetricData errorMetricData = null;
            try
            {

                if (!string.IsNullOrEmpty(errorInfo.ErrorType))
                {
                    currExceptionMetricMap.TryGetValue(errorInfo.ErrorType, out errorMetricData);
                    if (errorMetricData == null)
                    {
                        errorMetricData = new ErrorMetricData(errorInfo);
                        currExceptionMetricMap.Add(errorInfo.ErrorType, errorMetricData);
                    }
                }
                RecordLogMetricData(errorInfo.ErrorLevel);
            }
            catch(System.Exception exception)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in GetErrorData. {0}, st: {1}", exception.Message, exception.StackTrace);
            }
            return errorMetricData;
        }

        /// <summary>
        /// Data flows from the argument into this store: the other store walks its own maps and
        /// adds their counts into this store's maps.
        /// </summary>
        public void UpdateStore(IExceptionStore exceptionStore)
        {
            exceptionStore.CopyToErrorMetricData(currExceptionMetricMap);
            exceptionStore.CopyToLogMetricData(currLogMetricMap);
        }
        public void CopyToErrorMetricData(Dictionary<string, IErrorMetricData> errorMetricDest)
        {
            try
            {
                IErrorMetricData errorMetricData = null;
                if (currExceptionMetricMap != null)
                {
                    foreach (KeyValuePair<string, IErrorMetricData> keyValuePair in currExceptionMetricMap)
                    {
                        // TryGetValue sets errorMetricData to null on a miss, so the variable
                        // reused across iterations never carries the entry from the previous key.
                        errorMetricDest.TryGetValue(keyValuePair.Key, out errorMetricData);
                        // A key missing from the destination gets a fresh entry built from the key
                        // alone. For example, a source entry "IOException" with ErrorCount 3 and
                        // no such key in the destination yields a new "IOException" entry that is
                        // then passed 3.
                        if (errorMetricData == null)
                        {
                            errorMetricData = new ErrorMetricData(keyValuePair.Key);
                            errorMetricDest.Add(keyValuePair.Key, errorMetricData);
                        }
                        errorMetricData.UpdateErrorMetricData(keyValuePair.Value.ErrorCount);
                    }
                }
            }
            catch(System.Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in CopyToErrorMetricData. {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}",e.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Same find-or-create-then-update walk as CopyToErrorMetricData, over the level map
        /// instead of the type map.
        /// </summary>
        public void CopyToLogMetricData(Dictionary<string, IErrorMetricData> logMetricDest)
        {
            try
            {
                IErrorMetricData errorMetricData = null;
                if (currLogMetricMap != null)
                {
                    foreach (KeyValuePair<string, IErrorMetricData> keyValuePair in currLogMetricMap)
                    {
                        logMetricDest.TryGetValue(keyValuePair.Key, out errorMetricData);
                        if (errorMetricData == null)
                        {
                            errorMetricData = new ErrorMetricData(keyValuePair.Key);
                            logMetricDest.Add(keyValuePair.Key, errorMetricData);
                        }
                        errorMetricData.UpdateErrorMetricData(keyValuePair.Value.ErrorCount);
                    }
                }
            }
            catch (System.Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in CopyToLogMetricData. {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", e.StackTrace.ToString());
            }
        }

        public void UpdateErrors(Hashtable logMetricMap)
        {
            try
            {
                IErrorMetricData errorMetricData = null;
                if (logMetricMap != null)
                {
                    if(logMetricMap.ContainsKey("fatal"))
                        UpdateLogMetricMap(logMetricMap, "fatal");
                    if(logMetricMap.ContainsKey("warning"))
                        UpdateLogMetricMap(logMetricMap, "warning");
                    foreach (string key in logMetricMap.Keys)
                    {
                        currExceptionMetricMap.TryGetValue(key, out errorMetricData);
                        if (errorMetricData == null)
                        {
                            errorMetricData = new ErrorMetricData(key);
                            currExceptionMetricMap.Add(key, errorMetricData);
                        }
                        // Values go through double and are then truncated to long, so 12.7 gives
                        // 12; a null value converts to 0.
                        errorMetricData.UpdateErrorMetricData((long)System.Convert.ToDouble(logMetricMap[key]));
                    }
                }
            }
            catch (System.Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at UpdateErrors method : {0}", e.Message);

            }
            
        }
        /// <summary>
        /// Writes nothing unless the level map has entries, even when error types were counted.
        /// Both maps land in one dictionary keyed by ErrorType, with type entries written second,
        /// so a type named the same as a level overwrites that level's count.
        /// </summary>
        public void AddJSONObject(IDictionary<string, object> map)
        {
            Dictionary<string, object> syntheticAgentLog = new Dictionary<string, object>();
            if (currLogMetricMap.Count > 0)
            {
                foreach (IErrorMetricData metricData in currLogMetricMap.Values)
                {
                    syntheticAgentLog[metricData.ErrorType] = metricData.ErrorCount;
                }
                foreach (IErrorMetricData metricData in currExceptionMetricMap.Values)
                {
                    syntheticAgentLog[metricData.ErrorType] = metricData.ErrorCount;
                }
                map["logmetric"] = syntheticAgentLog;
            }
        }

        /// <summary>
        /// Adds one hit to the level's entry. A null or empty level yields no entry, so nothing is
        /// counted.
        /// </summary>
        private void RecordLogMetricData(string errorLevel)
        {
            try
            {
                IErrorMetricData errorMetricData = GetLogMetricData(errorLevel);
                if (errorMetricData != null)
                    errorMetricData.RecordError();
            }
            catch (System.Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in RecordLogMetricData. {0}, st: {1}", e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Moves one key out of the table. Its value, truncated to long as in UpdateErrors, goes to
        /// the level entry, and the key is removed from the caller's Hashtable.
        /// </summary>
        private void UpdateLogMetricMap(Hashtable map, string logMetricKey)
        {
            if(map.ContainsKey(logMetricKey))
            {
                long count = (long)System.Convert.ToDouble(map[logMetricKey]);
                UpdateLogMetricData(logMetricKey, count);
                map.Remove(logMetricKey); 
            }
        }

        /// <summary>
        /// Unlike RecordLogMetricData, passes a whole count to the level entry instead of one hit.
        /// </summary>
        private void UpdateLogMetricData(string errorLevel, long count)
        {
            try
            {
                IErrorMetricData errorMetricData = GetLogMetricData(errorLevel);
                if(errorMetricData!=null)
                    errorMetricData.UpdateErrorMetricData(count);
            }
            catch (System.Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in RecordLogMetricData. {0}, st: {1}", e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Find-or-create for the level map. A null or empty level returns null without adding
        /// anything.
        /// </summary>
        private IErrorMetricData GetLogMetricData(string errorLevel)
        {
            IErrorMetricData errorMetricData = null;
            try
            {
                if (!string.IsNullOrEmpty(errorLevel))
                {
                    currLogMetricMap.TryGetValue(errorLevel, out errorMetricData);
                    if (errorMetricData == null)
                    {
                        errorMetricData = new ErrorMetricData(errorLevel);
                        currLogMetricMap.Add(errorLevel, errorMetricData);
                    }
                }
            }
            catch (System.Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in UpdateLogMetricData. {0}, st: {1}", e.Message, e.StackTrace);
            }
            return errorMetricData;
        }
    }
}
