/*
 * Exposes the URL rewrite list as a read-only string dictionary.
 */
namespace DotNetAgent.BasicTypes.Config
{
    public interface ITransactionRewriterConfig : IConfig
    {
        IReadOnlyStringDictionary UrlRewriteList { get; }
    }
}
