/*
 * Per-transaction metadata: root tracker, timing, error and exception state, naming, identifiers,
 * inbound and outbound origin details, HTTP request data and form capture, custom parameters,
 * thread identity and CPU time. Several members take the web context or request as a plain object.
 * The two DropTransaction overloads take either the configuration manager or a ready bool.
 */
using System;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Http;
using DotNetAgent.BasicTypes.Trackers;
using System.Xml.Serialization;

namespace DotNetAgent.BasicTypes.Sequences
{
    public interface ITransactionMetaData
    {
        ITracker RootTracker { get;}

        bool IsDropped{ get; }

        DateTime RequestBeginTime { get; }

        void SetRequestBeginTime(DateTime requestBeginTime);

        void SetRootTracker(ITracker rootTracker);

        bool HasError { get; }        

        IException Exception { get;}

        DateTime StartTime { get; }
        DateTime EndTime { get; }

        long DurationInMilliSeconds { get; }

        /// <summary>
        /// Returns an untyped object for a string key; callers cast the result.
        /// </summary>
        Object GetTrace(string key);

        bool IsWeb { get; }

        ITransactionName TransactionName { get; }

        string TransactionId { get; }

        string TraceParentSpanId { get; }
        void ClearData();

        bool HasInboundOrigin { get; }

        bool IsTrustedInboundCaller { get; }

        string InboundOriginFlow { get; }

        bool InboundOriginAsync{ get; }

        string OutboundOriginFlow{ get; }

        void SetTraceIdFromRequestHeader(object context);

        IHttpRequest HttpRequest { get; }

        void SetUpWebTransactionMetaData(Object context);

        /// <summary>
        /// ASP.NET Core form capture; context is its HttpContext.
        /// </summary>
        System.Threading.Tasks.Task CaptureHttpFormParamsAsync(object context);

        /// <summary>
        /// Takes the context as an object, like the async form capture above, but returns no task.
        /// </summary>
        void CaptureMultipartFormFieldsIfParsed(object context);

        void StopTimer();

        IDictionary<string,string> CustomParams { get; }

        void AddCustomParam(string parameterKey,string parameterValue);

        //Methods

        void SetError(bool hasError);

        void SetException(IException exception);                

        int CurrentManagedThreadId { get; }        

        string CurrentManagedThreadName { get; }

        /// <summary>
        /// Settable, unlike the other timing members.
        /// </summary>
        TimeSpan CPUTime { get; set; }

        void SetTransactionName(ITransactionName transactionName);

        void DropTransaction(IConfigurationManager configManager);
        void Dispose();

        void DropTransaction(bool canDrop);

        void SetTraceParentInRequestHeader(string spanId, object request);
    }
}
