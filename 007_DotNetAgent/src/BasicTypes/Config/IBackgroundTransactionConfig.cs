/*
 * Background transaction settings: feature and trace switches, a float trace threshold, an int
 * tracking interval and a web services switch.
 */
namespace DotNetAgent.BasicTypes.Config
{
    public interface IBackgroundTransactionConfig : IConfig
    {
        bool BackgroundTransaction { get; }

        bool IsTraceEnabled { get; }

        float TraceThreshold { get; }

        int TrackingRequestInterval { get; }

        bool EnableWebServices { get; }
    }
}
