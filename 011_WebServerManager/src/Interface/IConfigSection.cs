/*
 * A named configuration section that tracks changes and can be cleared.
 */
using WebServerManager.Enumerations;

namespace WebServerManager.Interface
{
    interface IConfigSection : IChange
    {
        string Name { get; }
        void Clear();
    }
}
