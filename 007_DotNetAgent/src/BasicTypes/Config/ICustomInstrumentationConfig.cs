/*
 * Exposes custom instrumentation settings as one untyped Hashtable, so readers cast its keys and
 * values.
 */
namespace DotNetAgent.BasicTypes.Config
{
    using System.Collections;

    public interface ICustomInstrumentationConfig : IConfig
    {
        Hashtable CustomInstMap { get; }
    }
}
