/*
 * Exposes a RUM app key and trace id, gathers data from an untyped context object, and writes as
 * JSON or protocol output.
 */
namespace DotNetAgent.BasicTypes.RealUserMonitoring
{
    using System;
    using DotNetAgent.BasicTypes.JSON;
    using DotNetAgent.BasicTypes.Protocol;
    public interface IRUMMetaData : IJSONWriter, IProtocolWriter
    {
        string RUMAppKey { get; }
        string RUMTraceId { get; }
        void CollectRUMData(Object context);
    }
}
