/*
 * Contract for a connection-info builder that assembles HTTP server, component and URI details and
 * records an external application instance id.
 */
namespace DotNetAgent.BasicTypes.Trackers.Components
{
    public interface IHttpConnectionInfoBuilder : IConnectionInfoBuilder
    {
        string ComponentName { get; }
        IHttpConnectionInfo HttpConnectionInfo { get; }
        void BuildServer();
        void BuildComponent();
        void BuildUri();
        void SetExternalAppInstanceId(string apmInstanceId);
    }
}
