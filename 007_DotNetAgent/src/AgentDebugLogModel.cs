/*
 * A log model fixed to the DEBUG level, with true passed to its base constructor.
 */
using DotNetAgent.Util;
using WelreRel.DotNetAgent.BasicTypes;
using System.Web.UI;
using System.Security.Permissions;


namespace DotNetAgent
{
	public class AgentDebugLogModel : AgentLogModel
	{
		public AgentDebugLogModel() : base("DEBUG", true)
		{
		}
	}   
}
