/*
 * Wraps one HTTP request for tracing: URL parts and method, parameter and header capture with a
 * separate ignore list per kind, and the response code. Set methods load ignore keys and raw
 * dictionaries, and the Add methods write into a caller's map, with separate ForAllTrace variants.
 * Response details come from either a System.Web HttpContext or an ASP.NET Core HttpResponse, so
 * both assemblies must be referenced.
 */
namespace DotNetAgent.BasicTypes.Http
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Web;

    public interface IHttpRequest
    {
        Uri Url { get; }

        string RequestUrl { get; }

        string Host { get; }

        string VirtualPath { get; }

        string QueryString { get; }

        string MethodType { get; }

        /// <summary>
        /// Ignore keys arrive as one string; four setters cover GET and POST parameters and request
        /// and response headers, each kept apart.
        /// </summary>
        void SetGETParamIgnoreKeys(string ignoreKeys);

        void SetPOSTParamIgnoreKeys(string ignoreKeys);

        void SetRequestHeaderIgnoreKeys(string ignoreKeys);

        void SetResponseHeaderIgnoreKeys(string ignoreKeys);

        /// <summary>
        /// Takes a ConcurrentDictionary of string pairs, the same type that SetRequestHeader and
        /// IHttpRequestParam.SetParam use.
        /// </summary>
        void SetPostParam(ConcurrentDictionary<string, string> postParams);

        void SetRequestHeader(ConcurrentDictionary<string, string> requestHeaders);

        /// <summary>
        /// Each Add method fills a caller-owned IDictionary of string to object, so one map can
        /// gather parameters and headers from several calls.
        /// </summary>
        void AddGetParamData(IDictionary<string, object> paramMap);

        void AddGetParamDataForAllTrace(IDictionary<string, object> paramMap);

        void AddPostParamData(IDictionary<string, object> paramMap);

        void AddPostParamDataForAllTrace(IDictionary<string, object> paramMap);

        /// <summary>
        /// Adds one POST key and value directly, beside the bulk load done by SetPostParam.
        /// </summary>
        void InsertPostParamData(string key, string value);

        void AddRequestHeaderData(IDictionary<string, object> paramMap);

        void AddResponseHeaderData(IDictionary<string, object> paramMap);

        void AddRequestHeaderForAllTrace(IDictionary<string, object> paramMap);

        void AddResponseHeaderDataForAllTrace(IDictionary<string, object> paramMap);

        void SetHttpResponseParams(HttpContext context);

        /// <summary>
        /// Reads response details from an ASP.NET Core response.
        /// </summary>
        void SetHttpResponseParams(Microsoft.AspNetCore.Http.HttpResponse response);

        /// <summary>
        /// Read back of the code stored by SetResponseCode or by either SetHttpResponseParams
        /// overload.
        /// </summary>
        int HttpResponseCode { get; }

        void SetResponseCode(int statusCode);

        bool CanPrependMethodType { get; }

        /// <summary>
        /// The only member that changes the URL after construction; Url, RequestUrl and the other
        /// URL parts are read-only.
        /// </summary>
        void UpdateUrl(string url);
    }
}
