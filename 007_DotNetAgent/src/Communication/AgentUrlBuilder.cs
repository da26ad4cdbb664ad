/*
 * Turns one host or a comma-separated host list into distinct absolute http or https URLs, which
 * ToString joins with semicolons. A host without a scheme gets the given protocol and, when one is
 * set, the port. A host that already has a scheme keeps it, ignores the protocol and port, and
 * only gets the query string.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Generic;

namespace DotNetAgent.Communication
{
    public class AgentUrlBuilder
    {        
        public AgentUrlBuilder(string protocol, string host, int port, string queryString)
        {                        
            Urls = GetValidUrls(host, protocol, port, queryString);
        }     

        public static List<string> GetValidUrls(string hosts, string protocol, int port, string queryString)
        {
            List<string> validUrls = new List<string>();

            try
            {
                // Support comma-separated list of hosts
                string[] hostList = hosts.Split(',');

                foreach (string hostEntry in hostList)
                {
                    // Spaces around list entries are removed, so "a, b" yields the host "b".
                    string host = hostEntry.Trim();
                    string url;

                    // Check if host already has protocol
                    if (!host.StartsWith("http://") && !host.StartsWith("https://"))
                    {
                        // Build URL with protocol
                        if (port == -1 || port == 0)
                            url = protocol + "://" + host + queryString;
                        else
                            url = string.Format("{0}://{1}:{2}{3}", protocol, host, port, queryString);
                    }
                    else
                    {
                        // Host already has protocol, just append query string
                        host = host.TrimEnd('/');
                        // The trailing slash is dropped so that a query string starting with "/"
                        // does not produce "//".
                        url = host + queryString;
                    }

                    // Validate the URL
                    if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) &&
                        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        // Entries that build the same URL are added once. Entries that fail to
                        // parse, or whose scheme is not http or https, never reach this point.
                        if (!validUrls.Contains(url))
                            validUrls.Add(url);
                    }
                }
            }
            catch (Exception ex)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
            return validUrls;
        }

        /// <summary>
        /// Passes -1 so that no port is added.
        /// </summary>
        public AgentUrlBuilder(string protocol, string domain, string queryString)
        {
            Urls = GetValidUrls(domain, protocol, -1, queryString);
        }

        public List<string> Urls { get; private set; }

        public override string ToString()
        {
            try
            {
                return string.Join(";", Urls);
            }
            catch (Exception ex)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.CriticalErrorFormat("Exception at AentUrlBuilder.ToString() : ", ex.ToString());
                // Falls back to the object's type name.
                return base.ToString();
            }
        }       
    }
}
