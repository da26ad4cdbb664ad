/*
 * An HTTP protocol exposing a base URL and a string-to-string map that callers can read but not
 * modify through this interface.
 */
using System.Collections.Generic;

using DotNetAgent.BasicTypes.Config;

namespace DotNetAgent.BasicTypes.Protocol
{
    public interface IMonitoringServiceCommunicationProtocol : IHttpCommunicationProtocol
    {
        string BaseUrl { get; }

        IReadOnlyDictionary<string, string> OperationUrlMapper { get; }
    }
}
