/*
 * Contract for any item that exposes a read-only name.
 */
namespace PerfMonitor
{
    public interface IAttribute
    {
        string Name { get; }
    }
}
