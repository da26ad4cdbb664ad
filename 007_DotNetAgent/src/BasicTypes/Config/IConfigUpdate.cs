/*
 * Update side of a configuration: apply a Hashtable, apply multipliers, write values to the config
 * file or change its path. The path is read back through ConfigFilePath.
 */
namespace DotNetAgent.BasicTypes.Config
{
    using System.Collections;

    public interface IConfigUpdate
    {
        string ConfigFilePath { get; }

        void UpdateConfiguration(Hashtable configMap);

        void UpdateMultiplier(Hashtable multiplierMap);

        void UpdateConfigFile(Hashtable configMap);

        void UpdateConfigFilePath(string configFile);
    }
}
