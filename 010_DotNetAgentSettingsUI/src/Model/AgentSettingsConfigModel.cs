/*
 * Copies the agent-level settings from a DotNetAgentConfig into settable properties for the
 * settings UI. The constructor passes the config to the base class and then calls Initialize,
 * which reads from configModel. A null configModel leaves every property at its default.
 */
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Config;
using DotNetAgent.Util;

namespace DotNetAgent.SettingsUI.Model
{
    public class AgentSettingsConfigModel : SubConfigModel, IAgentSettingsConfig
    {
        public AgentSettingsConfigModel(DotNetAgentConfig config) : base(config)
        {
            Initialize();
        }

        protected override void Initialize()
        {
            if (configModel != null)
            {
                // ApdexT is divided by 1000, so a config value of 500 shows here as 0.5.
                this.ApdexT = configModel.ApdexT / 1000F;
                this.ApplicationName = configModel.ApplicationName;
                this.HttpsProtocol = configModel.HttpsProtocol;
                this.TransactionSkipListening = configModel.TransactionSkipListening;
                this.MaxMonitors = configModel.MaxMonitors;
            }
        }

        public bool HttpsProtocol { get; set; }
        public string ApplicationName { get; set; }
        public float ApdexT { get; set; }
        public int MaxMonitors { get; set; }
        public string TransactionSkipListening { get; set; }
    }
}
