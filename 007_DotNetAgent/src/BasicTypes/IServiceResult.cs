/*
 * Read-only result of a service call: a result data string and an instance id.
 */
namespace DotNetAgent.BasicTypes
{
    public interface IServiceResult
    {
        string ResultData { get; }

        string InstanceId { get; }
    }
}
