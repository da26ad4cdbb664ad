namespace DotNetAgent.Sequences
{
    using System;
    using WelreRel.DotNetAgent.Logging;

    /// <summary>
    /// Url filters that are being used to filter the trace with the specific extensions
    /// </summary>
    public sealed class UrlFilter
    {
        private static readonly Wintellect.PowerCollections.Set<string> extns = new Wintellect.PowerCollections.Set<string>();


        public static bool Initialize(string filters)
        {
            if (string.IsNullOrEmpty(filters))
            {
                return false;
            }
            // Filters are lower-cased here and URLs in SkipUrl, so matching ignores case.
            filters = filters.ToLower();

            // Removes "*." and splits on commas and spaces, and each entry loses its leading dot.
            // For example, "*.JS, .css" becomes {"js","css"}.
            string[] filtersArr = filters.Replace("*.", "").Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < filtersArr.Length; i++)
            {
                filtersArr[i] = filtersArr[i].TrimStart('.');
            }

            if (filtersArr.Length > 0)
            {
                // Replaces the contents of the static set, so ReInitialize drops extensions that are
                // no longer listed.
                extns.Clear();
                extns.AddMany(filtersArr);
                AgentLogger.Instance.Log.InfoFormat("UrlFilter initilized with values: {0}", extns.ToString());
            }

            // Returns true even when no extension was parsed, and false only for null or empty
            // input.
            return true;
        }

        public static bool ReInitialize(string filters)
        {
            return Initialize(filters);
        }

        /// <summary>
        ///  Returns true if the extention is highlighted to be filtered out / ignored
        /// </summary>
        public static bool SkipUrl(string url)
        {
            // The text after the last dot counts as the extension, including any query string. For
            // example, "/a.js?v=1" gives "js?v=1", which does not match "js".
            url = url.ToLower();
            int idx = url.LastIndexOf('.');
            // A URL with no dot is never skipped.
            if (idx == -1) return false;

            string extn;
            try
            {
                extn = url.Substring(idx + 1);
                return extns.Contains(extn);
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
