/*
 * HTTP capture settings: switches for parameters, headers, request wait time and skipping by
 * extension. Ignore lists for keys, header keys and status codes are each held as a single string.
 */
namespace DotNetAgent.BasicTypes.Config
{
    public interface IHttpConfig
    {
        bool RecordHttpParams { get; }

        string IgnoreKeys { get; }

        bool RecordHttpHeaders { get; }

        string IgnoreHttpHeaderKeys { get; }

        bool RecordRequestWaitTime { get; }

        string IgnoreHttpStatusCodes { get; }
        bool SkipTransactionWithExtensionEnabled { get; }
    }
}
