/*
 * Groups the agent, AD-credential and proxy settings in one object. Each part is created once with
 * the model and exposed through a get-only property, so callers change the parts in place instead
 * of replacing them; building the agent part also checks the file system for existing config
 * files.
 */
namespace DotNetAgent.BulkInstall.Models
{
    public class InstallConfigModel
    {
        AgentConfigModel agentConfigModel = new AgentConfigModel();
        ADCredentialConfigModel adCredentialConfigModel = new ADCredentialConfigModel();
        ProxyModel proxyModel = new ProxyModel();

        public InstallConfigModel()
        {
            //Nothing to do
        }

        public AgentConfigModel AgentConfigModel
        {
            get { return agentConfigModel; }
        }

        public ADCredentialConfigModel ADCredentialConfigModel
        {
            get { return adCredentialConfigModel; }
        }

        public ProxyModel ProxyModel
        {
            get { return proxyModel; }
        }
    }
}
