/*
 * Change-tracking contract: a settable change kind plus the owning site and path.
 */
using WebServerManager.Enumerations;

namespace WebServerManager.Interface
{
    interface IChange
    {
        ChangeType Change { get; set; }
        string Path { get; }
        string Site { get; }
        void Reset();
    }
}
