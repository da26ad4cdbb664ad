using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Config;

namespace DotNetAgent.SettingsUI.Model
{
    public class Site24x7ConfigModel : SubConfigModel, IEvsavoConfig
    {
        public Site24x7ConfigModel(DotNetAgentConfig config) : base(config)
        {
            Initialize();
        }

        /// <summary>
        /// Initialize the model from the collector information of the agent configuration.
        /// </summary>
        protected override void Initialize()
        {
            if (configModel != null)
            {
                // The explicit cast throws InvalidCastException if CollectorInfo does not
                // implement IEvsavoConfig. A null CollectorInfo makes the property access throw.
                LicenseKey = ((IEvsavoConfig)configModel.CollectorInfo).LicenseKey;
                EncryptedLicenseKey = ((IEvsavoConfig)configModel.CollectorInfo).EncryptedLicenseKey;
            }
        }

        /// <summary>
        /// CroppedLicenseKey is not filled by Initialize.
        /// </summary>
        public string LicenseKey { get; set; }

        public string EncryptedLicenseKey { get; set; }

        public string CroppedLicenseKey { get; set; }
    }
}
