/*
 * Tracks one configuration file: its path, a modified flag and time, a RefreshConfiguration call
 * that returns a bool, and StopListening.
 */
namespace DotNetAgent.BasicTypes.Config
{
    public interface IConfigurationListener
    {
        bool IsConfigurationModified { get; }

        string ConfigurationFile { get; }

        long LastModifiedTime { get; }

        bool RefreshConfiguration();

        void StopListening();
    }
}
