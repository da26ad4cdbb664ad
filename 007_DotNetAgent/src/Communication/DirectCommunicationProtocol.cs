/*
 * Same HTTP protocol, but Initialize ignores the given instance name and sets a fresh instance
 * cache built from string.Empty.
 */
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.Config;
namespace DotNetAgent.Communication
{
	public class DirectCommunicationProtocol : HttpCommunicationProtocol
	{
		public DirectCommunicationProtocol(IConfigurationManager configManager) : base(configManager) { }
		public override void Initialize(string instanceName)
		{
			this.AgentInstanceInfo = new AgentInstanceCache(string.Empty);
		}
	}
}
