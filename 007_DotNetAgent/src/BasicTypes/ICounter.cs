/*
 * A single settable int count.
 */
namespace DotNetAgent.BasicTypes
{
    public interface ICounter
    {
        int Count { get; set; }
    }
}
