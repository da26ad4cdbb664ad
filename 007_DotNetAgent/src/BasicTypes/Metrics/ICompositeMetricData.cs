/*
 * Bundles an Apdex record with component, exception, performance and response-code stores. Its
 * Record methods take the same key types those stores look up by: IComponentInfo, IErrorInfo,
 * PerformanceTypeEnum and an integer status code. UpdateMetricData takes either another composite
 * or an Apdex record with a Hashtable of component data.
 */
using System.Collections;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.Exceptions;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface ICompositeMetricData : IMetricData, IJSONWriter, IErrorMetricData
    {
        IApdexMetricData ApdexMetricData { get; }

        IComponentStore ComponentStore { get; }

        IExceptionStore ExceptionStore { get; }

        IPerformanceMetricStore PerformanceStore { get; }

        IResponseMetricStore ResponseStore { get; }

      
        void UpdateMetricData(ICompositeMetricData compositeMetricData);

        void UpdateMetricData(IApdexMetricData apdexMetricData, Hashtable componentMetricDataList);

        void RecordCompMetricData(long value, IComponentInfo componentInfo, IConnectionInfo connectionInfo, IHttpConnectionInfo httpConnectionInfo, IErrorCountInfo errCountInfo);

        void RecordErrorMetricData(IErrorInfo errorInfo);
        
        void RecordPerformanceData(PerformanceTypeEnum performanceType, long value);
        void RecordHttpResponseData(int statusCode);
        
        void RecordAppParameter(IAppParamData appParamData);
    }
}
