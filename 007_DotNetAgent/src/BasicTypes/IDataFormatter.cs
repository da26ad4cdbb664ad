/*
 * Two-way conversion on untyped objects: Serialize and Deserialize both take and return object.
 */
namespace DotNetAgent.BasicTypes
{
    public interface IDataFormatter
    {
        object Serialize(object data);

        object Deserialize(object data);
    }
}
