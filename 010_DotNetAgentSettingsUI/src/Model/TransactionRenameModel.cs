/*
 * Holds a URL pattern and a URL name as a plain settable pair.
 */
namespace DotNetAgent.SettingsUI.Model
{
    public class TransactionRenameModel
    {
        public string UrlPattern { get; set; }
        public string UrlName { get; set; }
    }
}
