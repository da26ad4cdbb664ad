/*
 * Shared base for configuration types such as IAgentConfig. Three UpdateConfiguration overloads
 * take a Hashtable, another IConfig or a file path. UpdateConfigFile and UpdateMultiplier take
 * Hashtables, and three Dictionary properties expose server, hidden and agent maps.
 */
namespace DotNetAgent.BasicTypes.Config
{
    using System.Collections;
    using System.Collections.Generic;

    public interface IConfig
    {
        void UpdateConfiguration(Hashtable configMap);

        void UpdateConfiguration(IConfig agentConfig);

        void UpdateConfiguration(string configFile);

        void UpdateMultiplier(Hashtable multiplierMap);

        /// <summary>
        /// Read-only, so callers can test it but only the implementation sets it.
        /// </summary>
        bool IsInitialized { get; }

        string PrintConfig();

        Dictionary<string, object> ServerConfigMap { get; }

        Dictionary<string, object> HiddenConfigMap { get; }

        Dictionary<string, object> AgentConfigMap { get; }

        void UpdateConfigFile(Hashtable configMap);
    }
}
