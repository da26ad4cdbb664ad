/*
 * Root serialization contract: the object writes itself to a TextWriter.
 */
using System.IO;

namespace DotNetAgent.BasicTypes.Protocol
{
    public interface  IProtocolWriter
    {
        void Write(TextWriter writer);
    }
}
