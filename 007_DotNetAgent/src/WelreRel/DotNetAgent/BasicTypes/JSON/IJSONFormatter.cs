/*
 * Converts between objects and JSON strings, and writes or reads either form to files by path.
 * Both write methods report their outcome as a bool.
 */
namespace WelreRel.DotNetAgent.BasicTypes.JSON
{
    public interface IJSONFormatter
    {
        string ToJSON(object obj);

        object ToObject(string jsonString);

        bool WriteToFile(string filePath, string jsonString);

        bool WriteToFile(string filePath, object obj);

        string ReadStringFromFile(string filePath);

        object ReadObjectFromFile(string filePath);
    }
}
