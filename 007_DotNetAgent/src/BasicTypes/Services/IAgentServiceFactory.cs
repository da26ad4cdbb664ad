/*
 * Creates an IDotNetAgentService instance.
 */
using System.Runtime.Remoting.Contexts;

namespace DotNetAgent.BasicTypes.Services
{
    public interface IAgentServiceFactory
    {
        IDotNetAgentService CreateAgentService();
    }
}
