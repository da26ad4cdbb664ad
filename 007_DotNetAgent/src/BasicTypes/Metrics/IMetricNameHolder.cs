/*
 * A metric's namespace and name, both settable, readable from JSON and writable to it.
 */
using DotNetAgent.BasicTypes.JSON;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IMetricNameHolder : IJSONWriter,IJSONReader
    {
        string NameSpace
        {
            get;set;
        }

        string Name
        {
            get;set;
        }
    }
}
