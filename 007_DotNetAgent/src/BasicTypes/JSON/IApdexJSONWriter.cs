/*
 * Writes apdex data as JSON and through a protocol writer. GetJSONData takes the list by ref, so
 * it can add to it or replace it.
 */
namespace DotNetAgent.BasicTypes.JSON
{
    using DotNetAgent.BasicTypes.Protocol;
    using System.Collections.Generic;

    public interface IApdexJSONWriter : IJSONWriter, IProtocolWriter
    {
        void GetJSONData(ref IList<object> list);
    }
}
