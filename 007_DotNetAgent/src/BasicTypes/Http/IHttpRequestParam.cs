namespace DotNetAgent.BasicTypes.Http
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;

    public interface IHttpRequestParam
    {
        void AddParam(string key, string value);

        /// <summary>
        /// Returns IList&lt;object&gt;, so one key can carry several values.
        /// </summary>
        IList<object> GetParamValue(string key);

        void SetParam(ConcurrentDictionary<string, string> httpParams);

        void SetIgnoreKeys(string ignoreKeys);

        string GetObfuscatedQueryString(string actualQueryString);

        /// <summary>
        /// removeIfIgnored tells the method what to do with keys on the ignore list, so the same
        /// data can be written with or without them.
        /// </summary>
        void AddParamData(IDictionary<string, object> paramMap, bool removeIfIgnored);

        void AddParamDataForAllTrace(IDictionary<string, object> paramMap, bool removeIfIgnored);
    }
}
