/*
 * Base implementation of IAdditionalData whose two JSON map hooks do nothing, so subclasses
 * override only the hooks they need.
 */
using DotNetAgent.BasicTypes.AdditionalData;
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.Trackers
{
    public class AdditionalData:IAdditionalData
    {
        public virtual void AddJSONExportObject(System.Collections.Generic.IDictionary<string, object> map)
        {
        }

        public virtual void AddJSONObject(System.Collections.Generic.IDictionary<string, object> map)
        {

        }
    }
}
