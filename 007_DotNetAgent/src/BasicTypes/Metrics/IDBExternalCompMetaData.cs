/// <summary>
/// Metric meta data class to record details about db service
/// </summary>
namespace DotNetAgent.BasicTypes.Metrics
{
    using DotNetAgent.BasicTypes.JSON;
    using DotNetAgent.BasicTypes.Protocol;

    /// <summary>
    /// Database user and name attached to database call metrics. It is written both as JSON and in
    /// protocol form.
    /// </summary>
    public interface IDbExternalCompMetaData : IJSONWriter, IProtocolWriter
    {
        string DbUser
        {
            get;
        }

        string DbName
        {
            get;
        }
    }
}
