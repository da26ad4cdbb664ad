/*
 * Trackers that record a captured exception as part of an HTTP-style transaction trace. The
 * constructor builds an ErrorInfo from the exception and bumps the exception count. TrackError
 * records that error into the transaction's metrics unless ExceptionFilter ignores the type.
 * GetTraceJsonMap appends a capped entry to the trace's shared "loginfo" list. CallerInfo exposes
 * the stack trace for spans. SqlExceptionTracker also bumps a separate SQL exception count.
 */
using System;
using System.Collections.Generic;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.Exceptions;
using DotNetAgent.BasicTypes.Trackers.http;
using DotNetAgent.Trackers.http;
using WelreRel.DotNetAgent.Logging;
using Timer = DotNetAgent.Util.Timer;

namespace DotNetAgent.Trackers.Exceptions
{
    public class ExceptionTracker : HttpRequestTracker, IExceptionTracker
    {
        #region Constructor

        public ExceptionTracker(ITransactionTrackerState transaction, IJointPointSignature signature,
                                IMetricManager metricManager,
                                IException exception)
            : base(transaction, signature, metricManager)
        {
            AgentLogger.Instance.Log.Debug("Exception Tracker Created.");
            Exception = exception;
            ErrorInfo = new ErrorInfo(Exception.ExceptionType, Exception.ExceptionLevel);
            // _trackerCountData is set only in IncrementTrackerCount, so that method must already
            // have run before this line is reached.
            _trackerCountData.IncrementExceptionCount(Exception.ExceptionType);
        }

        #endregion

        public void TrackError(ITransactionMetricData transactionMetricData, IConfigurationManager configManager)
        {

        }


        public IErrorInfo ErrorInfo { get; private set; }

        /// <summary>
        /// The filter is checked on each call, so a ReInitialize between calls changes the outcome.
        /// If MetricData is not an ICompositeMetricData, the "as" cast yields null and the
        /// resulting exception is caught and logged.
        /// </summary>
        public override void TrackError(ITransactionMetricData transactionMetricData, IAgentConfig config)
        {
            try
            {
                if (ExceptionFilter.IsIgnoreException(Exception.ExceptionType))
                    return;
                (transactionMetricData.MetricData as ICompositeMetricData).RecordErrorMetricData(ErrorInfo);

            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception occured in TrackError. {0}", ex.Message);
            }
        }

        /// <summary>
        /// The base map is filled first. The "loginfo" list is then created on first use and
        /// reused, so every exception tracker writing into the same traceDataMap adds to one list.
        /// </summary>
        public override void GetTraceJsonMap(IDictionary<string, object> traceDataMap)
        {
            try
            {
                base.GetTraceJsonMap(traceDataMap);
                object errorData;
                if (!traceDataMap.TryGetValue("loginfo", out errorData))
                {
                    errorData = new List<object>();
                    traceDataMap["loginfo"] = errorData;
                }
                List<object> errorDataList = errorData as List<object>;
                // The check runs before adding, so entries are still accepted while the list holds
                // 20. For example, a list at 20 grows to 21, and one at 21 stops. Exceptions with
                // no message add nothing.
                if (errorDataList != null && errorDataList.Count <= 20 &&
                    !string.IsNullOrEmpty(Exception.Message))
                {
                    Dictionary<string, object> errorInfo = new Dictionary<string, object>(5);
                    // Start time in milliseconds elapsed since baseTime, truncated to a long.
                    errorInfo["time"] = (long) (StartTime - baseTime).TotalMilliseconds;
                    errorInfo["level"] = Exception.ExceptionLevel;
                    errorInfo["err_clz"] = Exception.ExceptionType;
                    errorInfo["str"] = Exception.Message;

                    // If StackTraceModel is null, the lifted comparison is false, so "st" is left
                    // out instead of throwing.
                    if(Exception.StackTraceModel?.Frames.Count > 0)
                    {
                        errorInfo["st"] = Exception.StackTraceModel.GetJsonMap();
                    }

                    errorDataList.Add(errorInfo);
                }
            }
            catch(Exception exception)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ExceptionTracker GetJsonMap.. {0}, {1}", exception.Message, exception.StackTrace);
            }

        }

        /// <summary>
        /// Always returns a map and never null; it is empty when there is no stack trace or it has
        /// no frames.
        /// </summary>
        public override object CallerInfo()
        {
            Dictionary<string, object> spanMap = new Dictionary<string, object>();

            if (Exception.StackTraceModel != null && Exception.StackTraceModel.Frames.Count > 0)
                spanMap["exception_st"] = Exception.StackTraceModel.GetJsonMap();

            return spanMap;
        }
       
        protected ITrackerCountInfo _trackerCountData;
        /// <summary>
        /// Stores the counter before the base call so that the constructors here can use it for
        /// their exception counts.
        /// </summary>
        public override void IncrementTrackerCount(ITrackerCountInfo trackerCountData)
        {
            _trackerCountData = trackerCountData;
            base.IncrementTrackerCount(trackerCountData);

        }
    }

    /// <summary>
    /// Its base constructor already counts a general exception, so each SQL exception increments
    /// both the exception count and the SQL exception count.
    /// </summary>
    public class SqlExceptionTracker : ExceptionTracker
    {
        #region Constructor
        public SqlExceptionTracker(ITransactionTrackerState transaction, IJointPointSignature signature,
                                   IMetricManager metricManager, IException exception)
            : base(transaction, signature, metricManager, exception)
        {
            _trackerCountData.IncrementSqlExceptionCount(Exception.ExceptionType);
        }
        #endregion
        public override void IncrementTrackerCount(ITrackerCountInfo trackerCountData)
        {
            _trackerCountData = trackerCountData;
            base.IncrementTrackerCount(trackerCountData);
        }
    }

    
}
