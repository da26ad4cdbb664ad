/*
 * Read-only view of an application pool's settings and state, implemented by ApplicationPoolModel.
 */
namespace WebServerManager.Interface
{
    public interface IApplicationPool
    {

        bool Is32Bit { get; }

        bool AutoStart { get; }

        string ManagedRuntimeVersion { get; }

        string Name { get; }

        long IdleTimeout { get; }

        bool LoadUserProfile { get; }

        long MaxProcesses { get; }

        bool PingingEnabled { get; }

        int State { get; }
    }
}
