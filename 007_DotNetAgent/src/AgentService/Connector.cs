/*
 * Holds an agent communication service and, when executed, asks it to connect with a null
 * parameter. DataContext is a settable property that Execute does not read.
 */
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.AgentService;
using DotNetAgent.BasicTypes.Config;

using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.AgentService
{
	public class Connector
	{

		IAgentCommunicationService agentCommService;
		public Connector(IAgentCommunicationService agentCommService)
		{
			this.agentCommService = agentCommService;
		}

		public object DataContext
		{
			get;
			set;
		}

		public void Execute()
		{
			agentCommService.Connect(null);
		}

	}


}
