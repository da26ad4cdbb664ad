/*
 * Routes for agent communication; Direct has value zero and is therefore the default.
 */
namespace DotNetAgent.BasicTypes.Communication
{
    public enum CommunicationMode
    {
        Direct = 0,

        AgentService = 1,

        ExporterService = 2
    }
}
