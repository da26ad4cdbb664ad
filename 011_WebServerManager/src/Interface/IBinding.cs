using System.Linq;

namespace WebServerManager.Interface
{
    /// <summary>
    /// Read-only view of one site binding.
    /// </summary>
    public interface IBinding
    {
        string Protocol { get; }
        string HostName { get; }
        string IPAddress { get; }
        int Port { get; }
        /// <summary>
        /// Build the string from protocol
        /// </summary>
        string BindingInfo { get; }

    }
}
