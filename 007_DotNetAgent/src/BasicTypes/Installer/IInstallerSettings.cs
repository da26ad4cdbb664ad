/*
 * Installer settings built on IServiceConfig: an edit-config switch, a StringDictionary of
 * settings, paths for the main, rewrite, sequence drop and background transaction config files,
 * and a flag to persist APM keys.
 */
namespace DotNetAgent.BasicTypes.Installer
{
    using DotNetAgent.BasicTypes.Config;
    using System.Collections.Specialized;

    public interface IInstallerSettings : IServiceConfig
    {
        bool CanShowEditConfig { get; }

        /// <summary>
        /// StringDictionary stores keys in lower case, so lookups ignore case and enumerated keys
        /// come back lowercased.
        /// </summary>
        StringDictionary Settings { get; }

        string ConfigFile { get; }

        bool PersistApmKeys { get; }

        string RewriteConfigFile { get; }

        string SequenceDropConfigFile { get; }

        string BgTransactionConfigFile { get; }
    }
}
