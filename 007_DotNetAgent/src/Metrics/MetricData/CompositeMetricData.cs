/*
 * Bundles one transaction's apdex response metric with stores for components, exceptions,
 * performance values, HTTP response codes and app parameters. Record methods route each event to
 * the matching store, and AddJSONObject nests the store output after the apdex output. The
 * UpdateMetricData overloads merge either another composite or a decoded hashtable into these
 * stores. HasData, RecordData, Write and ErrorCount reflect only the apdex metric.
 */
using System.Collections;
using System;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.Exceptions;
using System.Collections.Generic;
using System.IO;

namespace DotNetAgent.Metrics.MetricData
{
    public class CompositeMetricData : ICompositeMetricData
    {
        #region Variable Declaration
        /// <summary>
        /// The only member the constructor can leave null. Record, reset, serialize and error
        /// members check it before use.
        /// </summary>
        private IApdexMetricData apdexMetricData = null;
        private IComponentStore componentStore = null;
        private IExceptionStore exceptionStore = null;
        private IPerformanceMetricStore performanceStore = null;
        private IResponseMetricStore responseMetricStore = null;

        private IAppParameterStore appParameterStore = null;
        #endregion

        #region Constructor
        /// <summary>
        /// Every store is created here, so they are non-null from construction on.
        /// </summary>
        public CompositeMetricData(IApdexMetricData _apdexMetricData)
        {
            this.apdexMetricData = _apdexMetricData;
            this.componentStore = new ComponentStore();
            this.exceptionStore = new ExceptionStore();
            this.performanceStore = new PerformaceMetricStore();
            this.responseMetricStore = new HttpResponseMetricStore();
            this.appParameterStore =new AppParameterStore();
        }
        #endregion

        #region Public Properties
        public IApdexMetricData ApdexMetricData
        {
            get { return this.apdexMetricData; }
        }

        public IComponentStore ComponentStore
        {
            get { return this.componentStore; }
        }

        public IExceptionStore ExceptionStore
        {
            get { return this.exceptionStore; }
        }

        public IPerformanceMetricStore PerformanceStore
        {
            get { return this.performanceStore; }
        }

        public IResponseMetricStore ResponseStore
        {
            get { return this.responseMetricStore; }
        }
        #endregion

        #region ICompositeMetricData Members

        public string DisplayName {get;set;}

        /// <summary>
        /// Depends only on the apdex metric. Data held only in the stores does not make this true.
        /// </summary>
        public bool HasData
        {
            get { return this.apdexMetricData != null ? this.apdexMetricData.HasData : false; }
        }

        public void RecordData(long value)
        {
            if (apdexMetricData != null)
                apdexMetricData.RecordData(value);

        }

        /// <summary>
        /// Stores are reset in order. An exception in one is logged and skips the stores after it.
        /// </summary>
        public void ResetData()
        {
            try
            {
                if (apdexMetricData != null)
                    apdexMetricData.ResetData();

                if (componentStore != null)
                    componentStore.ResetData();

                if (exceptionStore != null)
                    exceptionStore.ResetData();

                if (performanceStore != null)
                    performanceStore.ResetData();

                if (responseMetricStore != null)
                    responseMetricStore.ResetData();
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("ex: {0}", ex.ToString());
            }
        }
        #endregion

        #region IJSONWriter Members
        /// <summary>
        /// Appends nothing when the apdex metric is null. Otherwise it appends one list: the apdex
        /// output first, then a single map whose keys (such as "components") come from the stores,
        /// added only if any store wrote a key.
        /// </summary>
        public void AddJSONObject(IList<object> jsonList)
        {
            try
            {
                if (apdexMetricData != null)
                {
                    var jsonData = new List<object>();
                    apdexMetricData.AddJSONObject(jsonData);

                    var jsonMap = new Dictionary<string, object>();
                    componentStore.AddJSONObject(jsonMap);
                    exceptionStore.AddJSONObject(jsonMap);
                    if (performanceStore != null)
                        performanceStore.AddJSONObject(jsonMap);
                    if (responseMetricStore != null)
                        responseMetricStore.AddJSONObject(jsonMap);

                    if (jsonMap.Count > 0)
                        jsonData.Add(jsonMap);

                    jsonList.Add(jsonData);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in CompositeMetric Data AddJSONObject. {0}", ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", ex.StackTrace.ToString());
            }
        }
        #endregion

        #region IProtocolWriter Members

        public void Write(TextWriter writer)
        {
            if (apdexMetricData != null)
                apdexMetricData.Write(writer);
        }

        #endregion

        #region BG Agent Methods
        public void UpdateMetricData(ICompositeMetricData compositeMetricData)
        {
            // Merges the other composite store by store. Each of its stores is read into the
            // matching store here.
            apdexMetricData.UpdateMetricData(compositeMetricData.ApdexMetricData);
            this.componentStore.UpdateStore(compositeMetricData.ComponentStore);
            this.exceptionStore.UpdateStore(compositeMetricData.ExceptionStore);
            this.performanceStore.UpdateStore(compositeMetricData.PerformanceStore);
            this.responseMetricStore.UpdateStore(compositeMetricData.ResponseStore);
        }

        /// <summary>
        /// Recognized keys are "components" (ArrayList), "logmetric" (Hashtable) and "httpcode"
        /// (Hashtable). A value of another type becomes null through the "as" cast and is passed on
        /// as null. The performance store receives the whole table and picks its own keys.
        /// </summary>
        public void UpdateMetricData(IApdexMetricData apdexMetric, Hashtable componentMetricDataList)
        {
            apdexMetricData.UpdateMetricData(apdexMetric);

            if (componentMetricDataList != null)
            {
                if (componentMetricDataList.ContainsKey("components"))
                {
                    var components = componentMetricDataList["components"] as ArrayList;
                    componentStore.UpdateComponents(components);
                }
                if (componentMetricDataList.ContainsKey("logmetric"))
                {
                    var logMetrics = componentMetricDataList["logmetric"] as Hashtable;
                    exceptionStore.UpdateErrors(logMetrics);
                }

                performanceStore.UpdatePerformanceData(componentMetricDataList);
                if (componentMetricDataList.ContainsKey("httpcode"))
                {
                    var httpcodes = componentMetricDataList["httpcode"] as Hashtable;
                    responseMetricStore.UpdateResponseData(httpcodes);
                }
            }
        }
        #endregion

        #region ICompositeMetricStore Members
        public void RecordCompMetricData(long respTime, IComponentInfo componentInfo, IConnectionInfo connectionInfo, 
            IHttpConnectionInfo httpConnectionInfo, IErrorCountInfo errCountInfo)
        {

            // The component is created on first use. A null result, such as for an empty name,
            // leaves the event unrecorded.
            IComponentMetricData compMetricData = this.componentStore.GetComponentData(componentInfo);
            if (compMetricData != null)
            {
                compMetricData.RecordResponseTime(respTime, connectionInfo, httpConnectionInfo,errCountInfo);
            }
        }

        public void RecordErrorMetricData(IErrorInfo errorInfo)
        {
            AgentLogger.Instance.Log.Debug("Recording Exception..");
            // The error store returns the counter for this error and creates it if needed. Each
            // call adds one occurrence.
            IErrorMetricData errorMetric = this.exceptionStore.GetErrorData(errorInfo);

            if (errorMetric != null)
                errorMetric.RecordError();
        }

        public void RecordPerformanceData(PerformanceTypeEnum perfType, long value)
        {
            IPerformanceMetricData perfMetric = this.performanceStore.GetPerformanceData(perfType);
            if (perfMetric != null)
                perfMetric.RecordData(value);
        }

        public void RecordHttpResponseData(int statusCode)
        {
            // The counter is chosen by status code and then given the same code as its value.
            IResponseCodeMetricData responseMetric = this.responseMetricStore.GetResponseData(statusCode);

            if (responseMetric != null)
                responseMetric.RecordData(statusCode);
        }

        public void RecordBytesInData(long bytesIn)
        {
        }

        public void RecordBytesOutData(long bytesOut)
        {
        }

        public void RecordAppParameter(IAppParamData appParamData)
        {
            // Entries are per key and type. An empty key yields null and the parameter is ignored.
            IAppParameterMetricData apmData = this.appParameterStore.GetAppParamMetricData(appParamData);

            if (apmData != null)
                apmData.RecordData(appParamData);
        }
        #endregion

        public long ErrorCount
        {
            // Reports 0 when there is no apdex metric.
            get { return this.apdexMetricData != null ? this.apdexMetricData.ErrorCount : 0; }
        }

        public string ErrorType { get; set; }

        /// <summary>
        /// Counts into the apdex metric only. The exception store is filled separately through
        /// RecordErrorMetricData.
        /// </summary>
        public void RecordError()
        {
            if (this.apdexMetricData != null)
                this.apdexMetricData.RecordError();
        }

        public void UpdateErrorMetricData(long count)
        {

        }
    }
}
