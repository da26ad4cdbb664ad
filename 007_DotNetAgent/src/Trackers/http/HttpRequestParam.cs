using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Collections.Concurrent;
using System.Xml.Serialization;

using DotNetAgent.BasicTypes.Http;

using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Trackers.http
{
    /// <summary>
    /// Represents parameters in http request object. Identifies the text to be ignored. 
    /// Provides methods to read and write param.
    /// </summary>
    public class HttpRequestParam : IHttpRequestParam
    {
        /// <summary>
        /// Null until SetParam or AddParam runs; while null, every read and copy method returns
        /// early with null or no effect. SetParam stores the caller's dictionary reference itself,
        /// so changes made through either side are seen by both.
        /// </summary>
        ConcurrentDictionary<string, string> requestParams = null;
        /// <summary>
        /// Separators used by GetParamValue to split a packed value into its parts.
        /// </summary>
        char[] SEPERATORS = new char[] { ',' };

        /// <summary>
        /// Raw ignore setting; IsIgnoreKey hides nothing while this is null or empty, whatever the
        /// list holds.
        /// </summary>
        private string ignoreKeys = null;
        /// <summary>
        /// Trimmed, lowercased ignore keys built by SetIgnoreKeys.
        /// </summary>
        List<string> ignoreKeyList = null;

        // Dummy constructor to support StyleCop rules. SA 1200
        public HttpRequestParam()
        {
        }

        public void SetParam(ConcurrentDictionary<string, string> httpParams)
        {
            requestParams = httpParams;
        }

        public void AddParam(string key, string value)
        {
            // Created lazily so AddParam works without a prior SetParam; this happens even when
            // the key is then rejected as empty.
            if (requestParams == null) requestParams = new ConcurrentDictionary<string, string>();

            if (string.IsNullOrEmpty(key)) return;

            // GetOrAdd keeps the first value for a key: AddParam("id","1") followed by
            // AddParam("id","2") leaves "1".
            requestParams.GetOrAdd(key, value);
        }

        /// <summary>
        /// Copies each parameter as a list of its split values. An ignored key is skipped when
        /// removeIfIgnored is true; otherwise its values become a single "****". Keys already
        /// present in paramMap are not overwritten, and an exception stops the copy with earlier
        /// entries kept.
        /// </summary>
        public void AddParamData(IDictionary<string, object> paramMap, bool removeIfIgnored)
        {
            if (requestParams == null) return;

            try
            {
                foreach (string key in requestParams.Keys)
                {
                    IList<object> ptemp = GetParamValue(key);
                    bool keyFound = IsIgnoreKey(key);

                    if (keyFound && removeIfIgnored)
                    {
                        // skip
                    }
                    else
                    {
                        if (keyFound)
                        {
                            ptemp = new List<object>() { "****" };
                        }

                        if (!paramMap.ContainsKey(key)) paramMap.Add(key, ptemp);
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("ex : {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Same flow as AddParamData, but it copies the raw, unsplit string, so "a,b" stays one
        /// value and a masked key maps to the plain string "****".
        /// </summary>
        public void AddParamDataForAllTrace(IDictionary<string, object> paramMap, bool removeIfIgnored)
        {
            if (requestParams == null) return;

            try
            {
                foreach (string key in requestParams.Keys)
                {
                    string ptemp = GetParamValueForAllTrace(key);
                    bool keyFound = IsIgnoreKey(key);

                    if (keyFound && removeIfIgnored)
                    {
                        // skip
                    }
                    else
                    {
                        if (keyFound)
                        {
                            ptemp = "****";
                        }

                        if (!paramMap.ContainsKey(key)) paramMap.Add(key, ptemp);
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("ex : {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Returns null without parameters and an empty list for a missing key or a null value.
        /// Otherwise it returns the comma-split pieces with empty ones dropped: "a,,b" gives
        /// ["a","b"].
        /// </summary>
        public IList<object> GetParamValue(string key)
        {
            if (requestParams == null) return null;

            List<object> values = new List<object>();

            string paramValue;
            if (requestParams.TryGetValue(key, out paramValue))
            {
                if (paramValue != null)
                {
                    values.AddRange(paramValue.Split(SEPERATORS,StringSplitOptions.RemoveEmptyEntries));
                }
            }

            return values;
        }
        /// <summary>
        /// Raw value for the key, or null when the key is missing or no parameters exist.
        /// </summary>
        public string GetParamValueForAllTrace(string key)
        {
            if (requestParams == null) return null;

            string paramValue;
            requestParams.TryGetValue(key, out paramValue);            

            return paramValue;
        }

        /// <summary>
        /// Rebuilds the list only for a non-empty setting. Entries are split on commas, trimmed and
        /// lowercased, so " Password , Token" gives ["password","token"].
        /// </summary>
        public void SetIgnoreKeys(string ignoreKeys)
        {
            try
            {
                this.ignoreKeys = ignoreKeys;

                if (!string.IsNullOrEmpty(ignoreKeys))
                {
                    if (ignoreKeyList == null) ignoreKeyList = new List<string>();

                    ignoreKeyList.Clear();

                    string[] keys = ignoreKeys.Split(new char[] { ',' });
                    foreach (string key in keys)
                    {
                        ignoreKeyList.Add(key.Trim().ToLower());
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("ex : {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Matches after trimming and lowercasing the key, using an ordinal compare against the
        /// lowercased list, so "  PassWord" matches a configured "Password".
        /// </summary>
        private bool IsIgnoreKey(string key)
        {
            if (!string.IsNullOrEmpty(ignoreKeys))
            {
                string _key = key.Trim().ToLower();
                if (ignoreKeyList != null && ignoreKeyList.Count > 0)
                {
                    return ignoreKeyList.Exists(p => string.CompareOrdinal(p, _key) == 0);
                }
            }

            return false;
        }

        /// <summary>
        /// Masks the value of each ignored key in a raw query string while keeping the other pairs
        /// and their order. Example with ignore key "password": "user=bob&amp;password=x" becomes
        /// "user=bob&amp;password=**". Null or empty input, no match, or an exception returns the
        /// input unchanged.
        /// </summary>
        public string GetObfuscatedQueryString(string actualQueryString)
        {
            if (string.IsNullOrEmpty(actualQueryString)) return actualQueryString;

            StringBuilder obfuscatedQueryString = new StringBuilder(actualQueryString.Length);
            string compareQueryString = actualQueryString.ToLower();

            // Cheap prefilter: the lowercased string only needs to contain some ignore key as a
            // substring. A key "pass" therefore lets "passport=1" into the rebuild, where the
            // exact key compare leaves the value as it is.
            if (ignoreKeyList != null && ignoreKeyList.Count > 0 && ignoreKeyList.Exists(p => compareQueryString.Contains(p)))
            {
                try
                {
                    string[] paramInfos = actualQueryString.Split(new char[] { '&' });
                    string separator = "";

                    for (int i = 0; i < paramInfos.Length; i++)
                    {
                        string paramInfo = paramInfos[i];

                        if (string.IsNullOrEmpty(paramInfo)) continue;

                        string[] paramKeyValue = paramInfo.Trim().Split(new char[] { '=' }, 2);
                        if (paramKeyValue.Length < 1) continue;

                        string key = paramKeyValue[0];
                        // A segment without '=' is written back as "key="; any text after the first
                        // '=' is kept whole as the value.
                        string value = paramKeyValue.Length < 2 ? string.Empty : paramKeyValue[1];

                        // Exact key compare, ignoring case, so a key that merely contains an
                        // ignore key is not masked.
                        if (ignoreKeyList.Exists(p => string.Compare(p, paramKeyValue[0], true) == 0))
                        {
                            value = "**";
                        }

                        obfuscatedQueryString.AppendFormat("{2}{0}={1}", key, value, separator);

                        if (i == 0) separator = "&";
                    }

                    return obfuscatedQueryString.ToString();
                }
                catch (Exception ex)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exception occured while obfuscating : {0}", ex.Message);
                }
            }

            return actualQueryString;
        }                
    }
}
