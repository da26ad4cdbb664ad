/*
 * Browser monitoring identifiers collected from an untyped context object and written out as JSON.
 */
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Protocol;

namespace DotNetAgent.BasicTypes.RealUserMonitoring
{
    public interface IBrowserMetaData : IJSONWriter
    {
        string RUMAppKey { get; }
        string RUMTraceId { get; }
        string EvsavoSyntheticValue { get; }

        void CollectRUMData(object context);
        void CollectSyntheticKeyData(object context);
    }
}
