/*
 * Adds list-based JSON output alongside the TextWriter output inherited from IProtocolWriter.
 */
using System.Collections.Generic;
using DotNetAgent.BasicTypes.Protocol;

namespace DotNetAgent.BasicTypes.JSON {
    public interface IJSONWriter : IProtocolWriter {
        void AddJSONObject(IList<object> jsonList);
    }
}
