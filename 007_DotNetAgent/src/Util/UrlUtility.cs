using DotNetAgent.BasicTypes;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Class for extending functions of Url
    /// </summary>
    public class UrlUtility
    {
        private static string PATTERN_A = @"\A";
        private static string PATTERN_Z = @"\z";

        private static Regex regexSpecialChars = new Regex(@"\.|\$|\^|\{|\[|\(|\||\)|\*|\+|\?|\\");
        private static RegexOptions options = RegexOptions.IgnoreCase;

        /// <summary>
        /// To rewrite the URL transaction to expected formatted URL
        /// </summary>
        /// <param name="url"></param>
        /// <param name="urlRewriteList"></param>
        /// <returns></returns>
        public static String UrlRewrite(String url, IReadOnlyStringDictionary urlRewriteList)
        {
            // Leading slashes are removed so "/a/b" and "a/b" match the same rules.
            url = url.TrimStart('/');
            foreach (string s in urlRewriteList.Keys)
            {
                // First matching rule wins, in the dictionary's key order; unmatched URLs are
                // returned trimmed.
                if (IsUrlMatch(url, s))
                {
                    url = urlRewriteList[s];
                    break;
                }
            }
            return url;
        }
        /// <summary>
        /// To drop the sequential URL's
        /// </summary>
        /// <param name="url"></param>
        /// <param name="sequenceDropList"></param>
        /// <returns></returns>
        public static bool IsSequenceDrop(string url, IEnumerable<string> sequenceDropList)
        {
            // Null or empty URLs are never dropped.
            if (string.IsNullOrEmpty(url))
                return false;

            url = url.TrimStart('/');
            bool ret = false;
            try
            {
                foreach (string keyword in sequenceDropList)
                {
                    if (IsUrlMatch(url, keyword))
                    {
                        ret = true;
                    }
                }
            }
            catch  //On Exception return default false
            {
            }
            return ret;
        }

        /// <summary>
        /// Check if url belongs to key given
        /// </summary>
        /// <param name="url"></param>
        /// <param name="urlkey"></param>
        /// <returns></returns>
        private static bool IsUrlMatch(string url, string urlkey)
        {
            urlkey = urlkey.Trim();
            // '*' is swapped to '~' first so escaping does not turn it into a literal star. A
            // literal '~' in a rule also becomes a wildcard.
            urlkey = urlkey.Replace("*", "~");

            string regexPattern = PATTERN_A + regexSpecialChars.Replace(urlkey, ch => @"\" + ch).Replace("~", ".*") + PATTERN_Z;

            return Regex.IsMatch(url, regexPattern, options);
        }
    }
}
