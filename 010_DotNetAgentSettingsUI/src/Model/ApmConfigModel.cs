/*
 * Fills the collector connection settings for the settings UI from a DotNetAgentConfig: the APM
 * host and port, the collection interval, the exporter endpoints and the proxy details. The
 * constructor hands the config to the base class and then calls Initialize, which copies the
 * values from configModel.CollectorInfo. When configModel is null, nothing is set. Proxy fields
 * are read only when the proxy flag is on. Multi-domain support comes from the registry rather
 * than from the config.
 */
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Config;
using DotNetAgent.SettingsUI.Utilities;
using DotNetAgent.Util;
using System;

namespace DotNetAgent.SettingsUI.Model
{
    public class ApmConfigModel : SubConfigModel, IApmConfig
    {
        #region Constructors

        public ApmConfigModel(DotNetAgentConfig configModel) : base(configModel)
        {
            Initialize();
        }
        #endregion

        #region Methods
        protected override void Initialize()
        {
            if (configModel != null)
            {
                LicenseKey = configModel.CollectorInfo.LicenseKey;
                EncryptedLicenseKey = configModel.CollectorInfo.EncryptedLicenseKey;
                ApmHost = configModel.CollectorInfo.ApmHost;
                ApmPort = configModel.CollectorInfo.ApmPort;
                DataCollectionInterval = configModel.CollectorInfo.DataCollectionInterval;
                // The exporter counts as enabled only in ExporterService communication mode. Any other mode
                // leaves it false.
                EnableExporter = configModel.AgentCommunicationMode == CommunicationMode.ExporterService;
                ExporterHost = configModel.CollectorInfo.ExporterHost;
                ExporterDataPort = configModel.CollectorInfo.ExporterDataPort;
                ExporterStatusPort = configModel.CollectorInfo.ExporterStatusPort;
                IsBehindProxy = configModel.CollectorInfo.IsBehindProxy;
                // When IsBehindProxy is false, the four proxy properties keep their defaults: null
                // for the strings and 0 for the port.
                if (IsBehindProxy)
                {
                    try
                    {
                        // The stored proxy password is decrypted with AES, keyed on the license
                        // key. If decryption throws any exception, the stored value is kept as it
                        // is.
                        ProxyAuthPassword = PasswordConverter.DecryptPasswordAES(configModel.CollectorInfo.ProxyAuthPassword, configModel.CollectorInfo.LicenseKey, "");
                    }
                    catch (Exception)
                    {
                        ProxyAuthPassword = configModel.CollectorInfo.ProxyAuthPassword;
                    }
                    ProxyAuthUser = configModel.CollectorInfo.ProxyAuthUser;
                    ProxyServerHost = configModel.CollectorInfo.ProxyServerHost;
                    ProxyServerPort = configModel.CollectorInfo.ProxyServerPort;
                }
                // MultiDomainSupport reflects the loader optimization state that RegistryUIUtility
                // reports, not a field of the config.
                MultiDomainSupport = RegistryUIUtility.IsLoaderOptimizationEnabled();
            }
        }
        #endregion
        #region Properties
        public string ApmHost { get; set; }
        public int ApmPort { get; set; }
        public float DataCollectionInterval { get; set; }
        public bool IsBehindProxy { get; set; }
        public string ProxyServerHost { get; set; }
        public int ProxyServerPort { get; set; }
        public string ProxyAuthUser { get; set; }
        public string ProxyAuthPassword { get; set; }
        public string LicenseKey { get; set; }
        public string EncryptedLicenseKey { get; set; }
        public string CroppedLicenseKey { get; set; }
        public bool MultiDomainSupport { get; set; }
        public bool EnableExporter { get; set; }
        public string ExporterHost { get; set; }
        public int ExporterDataPort { get; set; }
        public int ExporterStatusPort { get; set; }
        #endregion
    }
}
