namespace DotNetAgent.BasicTypes.Protocol
{
    /// <summary>
    /// HTTP protocol of one agent instance, with its instance info and collector settings.
    /// </summary>
    public interface IAgentInstanceCommunicationProtocol : IHttpCommunicationProtocol
    {
    }
}
