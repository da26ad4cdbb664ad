/*
 * Turns a request URI into a grouping name. Normalize cuts off the query and fragment through
 * GetURIPath and folds a path ending in a listed static-file extension into one wildcard name per
 * directory and extension. It then applies the configured URL rewrite list when that list has
 * entries. Null, empty and "/" inputs come back unchanged.
 */
using DotNetAgent.BasicTypes.Config;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DotNetAgent.Trackers
{
    class SequenceNameNormalizer {
        static RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Compiled;
        /// <summary>
        /// Group 1 is the path before the first '#', '?' or whitespace, so "/orders/42?x=1#top"
        /// gives "/orders/42"; the pattern needs at least two characters, so GetURIPath returns a
        /// one-character input as is.
        /// </summary>
        static Regex uriPattern = new Regex(@"([\/\w\-\.]+[^#?\s]+)(\?([^#]*))?(#(.*))?", options);

        static Regex staticResourcePattern = new Regex(@"(.*/)?(.*).(css|js|tiff|gif|png|ico|bmp|jpg|jpeg|webp|svg|svgz)$",options);
        static string[] staticExtensions = new string[] { ".css", ".js", ".tiff", ".gif", ".png", ".ico", ".bmp", ".jpg", ".jpeg", ".webp", ".svg", ".svgz" };

        static Regex endResourcePattern = new Regex(@"(\/)[^\/]*$",options);
        static Regex tidyUriMatcherPattern = new Regex(@"\d+",options);

        public static string Normalize(string uri, IConfigurationManager configManager)
        {

            if (string.IsNullOrEmpty(uri))
                return uri;

            if ("/".Equals(uri))
            {
                return uri;
            }

            uri = GetURIPath(uri);

            if (Path.HasExtension(uri))
            {
                foreach (var extension in staticExtensions)
                {

                    // The comparison is ordinal and case-sensitive, so ".CSS" is not folded; on
                    // Windows "/content/site.css" becomes "\content\*.css", and each extension
                    // appears once, so at most one replacement happens.
                    if (Path.GetExtension(uri).Equals(extension))
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append(Path.GetDirectoryName(uri)).Append("\\*").Append(extension);
                        uri = sb.ToString();
                    }

                }

            }

            //apply force,ignore or blacklist keyword to uri here, if any
            if (configManager.GetCurrentConfig<ITransactionRewriterConfig>().UrlRewriteList.Count > 0)
            {
                uri= DotNetAgent.Util.UrlUtility.UrlRewrite(uri,configManager.GetCurrentConfig<ITransactionRewriterConfig>().UrlRewriteList);
            }

            return uri;
        }


        public static string GetURIPath(string uri)
        {
            var match = uriPattern.Match(uri);

            return match.Success ? match.Groups[1].Value : uri;
        }
    }
}
