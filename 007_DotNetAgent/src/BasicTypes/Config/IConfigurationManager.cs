/*
 * Central access point for configuration objects looked up by type, where each T must be a class
 * implementing IConfig. It exposes the config directory, current and previous configs, a lookup by
 * sequence name, Hashtable views of the maps, and updates that come from the server or a service.
 * Modified and can-send flags have both getters and setters here, and ConfigRefreshed tells
 * subscribers that configs were reloaded.
 */
namespace DotNetAgent.BasicTypes.Config
{
    using System;
    using System.Collections;

    public interface IConfigurationManager
    {
        void UpdateConfigDirPath(string configDir);

        string ConfigDirPath { get; }

        bool IsAppSpecificConfigModified { get; }

        bool IsTransactionSpecificConfigModified { get; }

        void RefreshConfiguration();

        void StopListening();

        string GetConfigFile<T>() where T : class, IConfig;

        T GetCurrentConfig<T>() where T : class, IConfig;

        /// <summary>
        /// Overload that also takes a sequence name, so the result can differ per sequence from the
        /// type-only form above.
        /// </summary>
        T GetCurrentConfig<T>(string sequenceName) where T : class, IConfig;

        T GetPrevConfig<T>() where T : class, IConfig;

        /// <summary>
        /// Per-type form; the parameterless GetIsConfigModified below has no type argument.
        /// </summary>
        bool GetIsConfigModified<T>() where T : class, IConfig;

        /// <summary>
        /// Uses plain EventArgs, so handlers get no details and must read back the configs they
        /// need.
        /// </summary>
        event EventHandler<EventArgs> ConfigRefreshed;

        void UpdateConfiguration(Hashtable configMap);

        Hashtable GetConfigMap();

        Hashtable GetTransactionSpecificConfigMap();

        Hashtable GetHiddenConfigMap();

        /// <summary>
        /// Returns a Hashtable apart from GetConfigMap, meant for the map that is sent rather than
        /// the full one.
        /// </summary>
        Hashtable GetConfigMapToSend();

        bool GetIsConfigModified();

        void UpdateConfigFromServer(Hashtable configMap);

        void UpdateConfigFileFromServerConfig(Hashtable configMap);

        void UpdateTransactionSpecificConfigFromService(Hashtable configMap);

        void SetCanSendConfig(bool canSendConfig);

        void SetAppSpecificConfigModified(bool isModified);

        void SetTransactionSpecificConfigModified(bool isModified);

        bool GetCanSendConfig();

        long GetLastModifiedTime();

        void RemoveConfigFile<T>() where T : class, IConfig;

        void UpdateMultiplier(Hashtable multiplierMap);
    }
}
