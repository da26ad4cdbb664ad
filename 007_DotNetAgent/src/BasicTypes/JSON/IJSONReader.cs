/*
 * Single method that takes a JSON string to read.
 */
namespace DotNetAgent.BasicTypes.JSON
{
    public interface IJSONReader
    {
        void ReadJSON(string json);
    }
}
