/*
 * Contract for writing an item's fields into a caller-owned map, either in JSON form or in export
 * form.
 */
namespace DotNetAgent.BasicTypes.AdditionalData
{
    using System.Collections.Generic;

    public interface IAdditionalData
    {
        void AddJSONObject(IDictionary<string, object> map);

        void AddJSONExportObject(IDictionary<string, object> map);
    }
}
