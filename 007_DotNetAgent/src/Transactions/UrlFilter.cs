using WelreRel.DotNetAgent.Logging;
using Wintellect.PowerCollections;
using System;

namespace DotNetAgent.Transactions
{
    //We will aleways add/check the URL's with lower case
    //So make sure incomming strings is converted to lower case
    public sealed class UrlFilter
    {
        /// <summary>
        /// Shared, process-wide set of skipped extensions. Initialize replaces its contents, so
        /// ReInitialize drops extensions that are no longer listed.
        /// </summary>
        static readonly Set<string> extns = new Set<string>();

        //incomming string format is  
        //"*.js", ".css", ".gif"
        public static bool Initialize(string filters)
        {
            if (string.IsNullOrEmpty(filters))
            {
                return false;
            }
            filters = filters.ToLower();
            // "*.js, .css" yields "js" and "css": each entry loses its leading dot so that it
            // matches in SkipUrl.
            string[] all = filters.Replace("*.", "").Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < all.Length; i++)
            {
                all[i] = all[i].TrimStart('.');
            }
            if (all.Length != 0)
            {
                extns.Clear();
                extns.AddMany(all);
                AgentLogger.Instance.Log.InfoFormat("UrlFilter initilized with values: {0}", extns.ToString());
            }
            return true;
        }
        //incomming string format is  
        //"*.js", ".css", ".gif"
        public static bool ReInitialize(string filters)
        {
            return Initialize(filters);
        }

        /// <summary>
        /// Compares the text after the last dot. A query string or a dot in a path segment changes
        /// the result, e.g. "a.js?v=1" yields "js?v=1" and is not skipped.
        /// </summary>
        public static bool SkipUrl(string url)
        {
            url = url.ToLower();
            int lastDotIndex = url.LastIndexOf('.');
            if (lastDotIndex == -1)
            {
                return false;
            }
            try
            {
                return extns.Contains(url.Substring(lastDotIndex + 1));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
