/*
 * Base class for section models that read from one shared DotNetAgentConfig. Each derived
 * constructor must call Initialize itself.
 */
using DotNetAgent.Config;

namespace DotNetAgent.SettingsUI.Model
{
    public abstract class SubConfigModel
    {
        protected DotNetAgentConfig configModel;
        
        protected abstract void Initialize();
       public SubConfigModel(DotNetAgentConfig config)
        {
           this.configModel = config;
        }
    }
}
