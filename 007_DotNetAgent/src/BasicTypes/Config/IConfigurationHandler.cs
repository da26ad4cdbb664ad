/*
 * Holds the current and previous config of one type T, which must be a class implementing IConfig.
 * It adds a settable send flag and a call to stamp the modified time, and inherits the file
 * refresh and stop members.
 */
namespace DotNetAgent.BasicTypes.Config
{
    public interface IConfigurationHandler<T> : IConfigurationListener where T : class, IConfig
    {
        T CurrentConfig { get; }

        T PrevConfig { get; }

        bool CanSendConfig { get; set; }

        void SetLastModifiedTime();
    }
}
