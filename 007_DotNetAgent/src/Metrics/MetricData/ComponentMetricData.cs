/*
 * Accumulates summed response time, call count and error count for one named component. For
 * external components it also keeps a per-host breakdown in ExternalServerDataMap. Live calls
 * enter through RecordResponseTime and pre-aggregated totals through UpdateComponentData. Both
 * update the component totals and, when a host is known, the host entry returned by
 * GetExternalComponentData. AddJSONObject emits one dictionary per host when any host was seen,
 * otherwise one dictionary for the whole component.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Metrics.MetricData.External;

namespace DotNetAgent.Metrics.MetricData
{
    public class ComponentMetricData : MetricDataBase, IComponentMetricData
    {
        public ComponentMetricData(IComponentInfo componentInfo)
            : this(componentInfo.ComponentName, componentInfo.IsExternal)
        {
        }

        /// <summary>
        /// Initialize must run here, because ResetData, the record paths and AddJSONObject all use
        /// ExternalServerDataMap without a null check.
        /// </summary>
        public ComponentMetricData(string componentName, bool isExternal)
        {
            this.ComponentName = componentName;
            this.Initialize(isExternal);
        }

        public string ComponentName { get; protected set; }

        public long ResponseTime { get; protected set; }

        public long ComponentCount { get; protected set; }

        public bool IsExternal { get; protected set; }

        public ConcurrentDictionary<string, IExternalCompMetaData> ExternalServerDataMap { get; protected set; }

        /// <summary>
        /// Only adds to the response-time sum. Call counting is done by the callers through
        /// ComponentCount.
        /// </summary>
        public override void RecordData(long value)
        {
            AgentLogger.Instance.Log.Debug("----------RecordData in ComponentData end----------");
            this.ResponseTime += value;
        }

        /// <summary>
        /// Clears the host map entirely, so host entries are recreated by the next call that names
        /// a host.
        /// </summary>
        public override void ResetData()
        {
            base.ResetData();

            this.ResponseTime = 0;
            this.ComponentCount = 0;
            this.ErrCount = 0;
            this.ExternalServerDataMap.Clear();
        }

        /// <summary>
        /// Host, IP and port are taken only when both connection objects are non-null, the
        /// component is external, and the host is not "UnknownHost". Otherwise host stays empty,
        /// port stays -1, and only the component totals change. The error count is 0 when
        /// errCountInfo is null.
        /// </summary>
        public void RecordResponseTime(long responseTime, IConnectionInfo connectionInfo, IHttpConnectionInfo httpConnectionInfo, IErrorCountInfo errCountInfo)
        {
            string host = string.Empty;
            string ip = string.Empty;
            int port = -1;
            long errCount = 0;

            if (connectionInfo != null && httpConnectionInfo != null && this.IsExternal == true && connectionInfo.HostNameOrIP != "UnknownHost")
            {
                host = connectionInfo.HostNameOrIP;
                ip = connectionInfo.IpAddress;
                port = connectionInfo.Port;
            }
            if(errCountInfo != null)
                errCount = errCountInfo.ExceptionCount;

            this.RecordResponseTime(responseTime, host, ip, port, errCount);
        }

        /// <summary>
        /// Each call counts as one invocation and adds its time to a running sum, not an average.
        /// Calls of 100 and 50 leave ResponseTime 150 and ComponentCount 2.
        /// </summary>
        public void RecordResponseTime(long responseTime, string host, string ip, int port,long errCount)
        {

            this.ComponentCount++;
            this.RecordData(responseTime);
            this.RecordErrorData(errCount);
           
            if (string.IsNullOrEmpty(host) == false)
            {
                IExternalCompMetaData compMetaData = this.GetExternalComponentData(host, ip, port);

                if (compMetaData != null)
                {
                    compMetaData.RecordData(responseTime);
                    compMetaData.RecordErrData(errCount);

                }
            }
        }

        /// <summary>
        /// Merges a batch: count is added as given, and responseTime is treated as an already
        /// summed total. The host entry is updated through UpdateData with the same batch.
        /// </summary>
        public void UpdateComponentData(long responseTime, long count, string host, string ip, int port, long errCount)
        {
            this.ComponentCount += count;
            this.RecordData(responseTime);

            if (string.IsNullOrEmpty(host) == false)
            {
                IExternalCompMetaData compMetaData = this.GetExternalComponentData(host, ip, port);

                if (compMetaData != null)
                {
                    compMetaData.UpdateData(responseTime, count);
                    compMetaData.RecordErrData(errCount);
                }
            }
            this.RecordErrorData(errCount);
        }

        // Always Comp Metric Data has some data.
        public override bool HasData
        {
            get { return true; }
        }

        public long ErrCount { get; protected set; }

        private void RecordErrorData(long errCount)
        {
            ErrCount += errCount;
        }

        public override void AddJSONObject(IList<object> jsonList)
        {
            Dictionary<string, object> jsonDict = null;

            // When hosts exist, each dictionary carries that host's own rt, ct and error. The
            // component-wide totals are then not emitted separately.
            if (this.ExternalServerDataMap.Count > 0)
            {
                foreach (var key in this.ExternalServerDataMap.Keys)
                {
                    jsonDict = new Dictionary<string, object>();

                    var extServerData = this.ExternalServerDataMap[key];
                    jsonDict.Add("name", this.ComponentName);
                    jsonDict.Add("rt", extServerData.ResponseTime);
                    jsonDict.Add("ct", extServerData.Count);
                    // The boolean is sent as 1 or 0.
                    jsonDict.Add("isExt", Convert.ToInt32(this.IsExternal));
                    jsonDict.Add("ip", extServerData.IpAddress);
                    jsonDict.Add("host", extServerData.Host);
                    jsonDict.Add("port", extServerData.Port);
                    jsonDict.Add("error", extServerData.ErrCount);

                    jsonList.Add(jsonDict);
                }
            }
            else
            {
                jsonDict = new Dictionary<string, object>();
                jsonDict.Add("name", this.ComponentName);
                jsonDict.Add("rt", this.ResponseTime);
                jsonDict.Add("ct", ComponentCount);
                jsonDict.Add("isExt", Convert.ToInt32(IsExternal));
                jsonDict.Add("error", this.ErrCount);
                jsonList.Add(jsonDict);
            }
        }

        /// <summary>
        /// Writes a one-element list holding only ResponseTime through JSONFormatter. Counts and
        /// errors are not included.
        /// </summary>
        public override void Write(TextWriter writer)
        {
            List<object> jsonList = new List<object>();
            jsonList.Add(this.ResponseTime);
            writer.Write(JSONAdaptor.JSONFormatter.Instance.ToJSON(jsonList));
        }

        private void Initialize(bool isExternal)
        {
            this.ExternalServerDataMap = new ConcurrentDictionary<string, IExternalCompMetaData>();
            this.ComponentCount = 0;
            this.IsExternal = isExternal;
        }

        private IExternalCompMetaData GetExternalComponentData(string host, string ip, int port)
        {
            IExternalCompMetaData compMetaData = null;

            try
            {
                if (string.IsNullOrEmpty(host) == false)
                {
                    // Keyed by host alone, so the ip and port from the first call for a host are
                    // kept. Later calls with other values for that host share the same entry.
                    compMetaData = this.ExternalServerDataMap.GetOrAdd(host, key => new ExternalCompMetaData(host, ip, port));
                }
            }
            catch (Exception ex)
            {
                // On failure the error is logged and null is returned. Callers then skip the
                // per-host update while the component totals still change.
                AgentLogger.Instance.Log.ErrorFormat("Exception in RecordExternalResponseTime: {0}, st: {1}", ex.Message, ex.StackTrace);
            }

            return compMetaData;
        }
    }
}
