/*
 * Builds one IHttpRequest view of an incoming request from a System.Web or ASP.NET Core
 * HttpContext, a WCF OperationContext or RequestContext, or explicit URL parts. Constructors set
 * the URI or raw URL and call Initialize, which resets method, query string and status and creates
 * four holders: GET parameters, POST parameters, request headers and response headers. The
 * parameter, header and ignore-key methods write into those holders, so Initialize must run first.
 * Form fields, headers and queue time are captured only as the agent configuration for RequestUrl
 * allows. Response status and headers arrive later through SetHttpResponseParams.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Channels;
using DotNetAgent.BasicTypes.Http;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;
using System.IO;

namespace DotNetAgent.Trackers
{
    public class HttpRequestAdaptor : IHttpRequest
    {
        /// <summary>
        /// Case-insensitive substring test, so "Multipart/Form-Data; boundary=x" matches; null or
        /// empty gives false.
        /// </summary>
        private static bool IsMultipartContent(string contentType)
        {
            return !string.IsNullOrEmpty(contentType) &&
                   contentType.IndexOf("multipart/form-data", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Null for the string-path constructors and for unrecognised contexts; RequestUrl then
        /// uses rawUrl, and Host falls back to "localhost".
        /// </summary>
        private Uri uri;
        private char[] SEPERATORS = new char[] { ','};
        private string rawUrl = string.Empty;
        /// <summary>
        /// These four holders are created by Initialize and stay null until it runs, so the methods
        /// that use them need an initialised instance.
        /// </summary>
        private IHttpRequestParam httpGetParams = null, httpPostParams = null;
        private IHttpRequestParam requestHeaderParams = null, responseHeaderParams = null;
        /// <summary>
        /// Set once by UpdateUrl; from then on RequestUrl reads rawUrl instead of the URI path, and
        /// later UpdateUrl calls are ignored.
        /// </summary>
        private bool isMvcUrlSet = false;
        /// <summary>
        /// Value of a chosen query key that RequestUrl adds as an extra path segment; stays null
        /// unless ExtractQueryKeyValue finds the key.
        /// </summary>
        private string queryValueToAppendInURL=null;
        /// <summary>
        /// Start point for the queue-time calculation; it defaults to the construction moment, and
        /// the context constructor replaces it with its argument as its last step.
        /// </summary>
        private DateTime requestBeginTime = DateTime.UtcNow;
        

        /// <summary>
        /// 1 MiB (1,048,576 bytes); the body reader checks this against both the declared size and
        /// the bytes actually read, and form capture checks it against the declared length.
        /// </summary>
        private const int MaxPayloadBytes = 1024 * 1024;
        
        
        /// <summary>
        /// Only HttpContext (System.Web or ASP.NET Core), OperationContext and RequestContext are recognised; any other object
        /// leaves the URL empty, Initialize uncalled and the parameter holders null.
        /// </summary>
        public HttpRequestAdaptor(object context,DateTime requestBeginTime)
        {
            switch (context)
            {
                // System.Web path; when Request is null it does nothing, so the instance stays
                // uninitialised.
                case HttpContext httpContext:
                    if (httpContext.Request != null)
                        this.SetupFromHttpContext(httpContext);
                    break;

                case OperationContext operationContext:
                    // The WCF path needs the To header. Initialize runs only when an HTTP request
                    // property is present, and SetHttpRequestParams returns before touching the
                    // holders when that property is absent.
                    if (operationContext.IncomingMessageHeaders?.To != null)
                    {
                        uri = operationContext.IncomingMessageHeaders.To;
                        rawUrl = uri.AbsoluteUri;
                        VirtualPath = uri.AbsolutePath;

                        if (operationContext.IncomingMessageProperties[HttpRequestMessageProperty.Name] is HttpRequestMessageProperty prop)
                            this.Initialize(prop.Method, uri.Query);

                        SetHttpRequestParams(operationContext);
                    }
                    break;
                case RequestContext reqCtx:
                    if (reqCtx.RequestMessage?.Headers?.To != null)
                    {
                        this.uri = reqCtx.RequestMessage.Headers.To;
                        this.rawUrl = uri.AbsoluteUri;
                        this.VirtualPath = uri.AbsolutePath;

                        // Uses the HTTP method when the request property exists and otherwise the
                        // placeholder "Default-method"; unlike the OperationContext path,
                        // Initialize always runs here and no headers are captured.
                        var method =
                            reqCtx.RequestMessage.Properties.TryGetValue(HttpRequestMessageProperty.Name, out var obj)
                            && obj is HttpRequestMessageProperty reqProp
                                ? reqProp.Method
                                : "Default-method";

                        this.Initialize(method, uri.Query);
                    }
                    break;
                // ASP.NET Core path; the Request is passed on without a null check.
                case Microsoft.AspNetCore.Http.HttpContext coreContext:
                    SetupFromHttpContext(coreContext.Request);
                    break;
            }
            this.requestBeginTime = requestBeginTime;
        }
        private void SetupFromHttpContext(HttpContext httpContext)
        {
            // Request.Url can throw for some requests, so on failure the URI is rebuilt from
            // RawUrl and the host header.
            try
            {
                this.uri = httpContext.Request.Url;
            }
            catch
            {
                // Fallback for request methods that may not expose a valid Uri.
                try
                {
                    var rawUrl = httpContext.Request.RawUrl;
                    // Splits path and query on '?': "/cart/view?id=5" gives path "/cart/view" and
                    // query "id=5".
                    var urlSplit = rawUrl.Split('?');
                    var path = urlSplit[0];
                    var query = urlSplit.Length > 1 ? urlSplit[1] : string.Empty;

                    // The host comes from the Authority header, then from Host, then falls back to
                    // "localhost".
                    var host = httpContext.Request.Headers["Authority"] ??
                               httpContext.Request.Headers["Host"] ?? "localhost";
                    var scheme = httpContext.Request.IsSecureConnection ? "https" : "http";

                    this.uri = new UriBuilder(scheme, host.Split(':')[0]) { Path = path, Query = query }.Uri;
                }
                catch (Exception ex)
                {
                    // Last resort that keeps uri non-null, so the lines below can still read
                    // AbsoluteUri and AbsolutePath.
                    this.uri = new Uri("http://dummy/path");
                    AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);
                }
            }

            this.rawUrl = uri.AbsoluteUri;
            // Here VirtualPath is the full request path, whereas the ASP.NET Core setup stores
            // only the path base.
            this.VirtualPath = uri.AbsolutePath;

            // Initialize must come before SetHttpRequestParams, which writes into the holders
            // Initialize creates.
            Initialize(httpContext.Request.HttpMethod, uri.Query);
            SetHttpRequestParams(httpContext);
        }

        /// <summary>
        /// ASP.NET Core request: URL (path base and path), method and query; request headers when
        /// they are recorded, as for the System.Web request.
        /// </summary>
        private void SetupFromHttpContext(Microsoft.AspNetCore.Http.HttpRequest request)
        {
            // GetEncodedUrl combines scheme, host, path base, path and query into one absolute
            // URL.
            this.uri = new Uri(Microsoft.AspNetCore.Http.Extensions.UriHelper.GetEncodedUrl(request));
            this.rawUrl = uri.AbsoluteUri;
            this.VirtualPath = request.PathBase.HasValue ? request.PathBase.Value : "/";
            Initialize(request.Method, uri.Query);
            try
            {
                // RequestUrl is the URI path here, so "/Api/Orders" is looked up as "api/orders";
                // a header with several values becomes one comma-joined string through
                // StringValues.ToString.
                if (((IHttpConfig)Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>(RequestUrl.TrimStart('/').ToLower())).RecordHttpHeaders)
                    SetRequestHeader(new ConcurrentDictionary<string, string>(
                        request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase)));
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Explicit-URL constructor: uri is set, so RequestUrl uses its path, and VirtualPath stays
        /// null.
        /// </summary>
        public HttpRequestAdaptor(Uri url, string methodType)
        {
            this.rawUrl = url.AbsoluteUri;
            this.uri = url;
            this.Initialize(methodType, url.Query);
        }

        public HttpRequestAdaptor(Uri url, string methodType, string virtualPath)
        {
            this.rawUrl = url.AbsoluteUri;
            this.uri = url;
            this.VirtualPath = virtualPath;
            this.Initialize(methodType, url.Query);
        }

        public HttpRequestAdaptor(string urlPath, string methodType, string queryString, string virtualPath)
        {
            this.rawUrl = urlPath;
            // A slash is appended, so "/shop" becomes "/shop/"; uri stays null, so RequestUrl uses
            // urlPath and Host returns "localhost".
            this.VirtualPath = virtualPath + @"/";
            Initialize(methodType, queryString);
        }

        /// <summary>
        /// Also records the value of queryKeyToAppendInURL found in queryString, which RequestUrl
        /// then appends as an extra path segment.
        /// </summary>
        public HttpRequestAdaptor(Uri url, string methodType, string queryKeyToAppendInURL,NameValueCollection queryString)
        {
            this.rawUrl = url.AbsoluteUri;
            this.uri = url;
            this.Initialize(methodType, url.Query);
            ExtractQueryKeyValue(queryKeyToAppendInURL,queryString);
        }

        
        /// <summary>
        /// Request Payload with size limitation
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static string GetRequestPayload(HttpContext context)
        {
            if (context?.Request == null)
                return string.Empty;

            HttpRequest request = context.Request;

            // A ContentLength of zero or less means there is no known body, so nothing is read.
            if (!(request.ContentLength > 0)) return string.Empty;
            // Only bodies whose type is in CapturedContentTypes are read; binary and multipart
            // bodies are skipped.
            if (!ShouldCapturePayload(request.ContentType)) return string.Empty;

            // Rejects a body whose declared size is over the limit before anything is read.
            if (request.ContentLength > MaxPayloadBytes)
            {
                AgentLogger.Instance.Log.WarnFormat(
                    $"[Request Payload is too large - {request.ContentLength} bytes]");
                return string.Empty;
            }

            try
            {
                var stream = request.GetBufferedInputStream();
                // Falls back to UTF-8 when the request declares no encoding.
                var encoding = request.ContentEncoding ?? Encoding.UTF8;

                using (var ms = new MemoryStream())
                {
                    byte[] buffer = new byte[4096];
                    int bytesRead;
                    int total = 0;

                    // Reads in 4096-byte chunks and checks the running total before each write, so
                    // a body that declares 1,000 bytes but delivers 1,050,000 is abandoned once
                    // the total passes 1,048,576.
                    while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        total += bytesRead;

// if the actual body is larger than above limitation 
                        if (total > MaxPayloadBytes)
                        {
                            AgentLogger.Instance.Log.WarnFormat(
                                $"[Request Payload exceeded {MaxPayloadBytes} bytes]");
                            return string.Empty;
                        }

                        ms.Write(buffer, 0, bytesRead);
                    }

                    // Decodes only after all bytes are collected, so a multi-byte character split
                    // across two chunks still decodes correctly.
                    return encoding.GetString(ms.ToArray());
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat(
                    "Failed to fetch Request Payload : {0}", ex.ToString());
            }

            // Every failure and limit case returns an empty string, never null.
            return string.Empty;
        }

        /// <summary>
        /// Fills the POST and request-header holders from a System.Web request and then captures
        /// the body; an exception is logged and skips the remaining steps.
        /// </summary>
        protected void SetHttpRequestParams(HttpContext context)
        {
            try
            {
                if (context == null)
                    return;

                var request = context.Request;
                if (request == null)
                    return;

                // Configuration key: RequestUrl lowercased without its leading slash, so
                // "/Home/Index" becomes "home/index".
                var currentMVCAction = RequestUrl.TrimStart('/').ToLower();

                // FORM params
                if (((IHttpConfig)Agent.Instance.ConfigManager
                    .GetCurrentConfig<IAgentConfig>(currentMVCAction)).RecordHttpParams)
                {
                        bool isFormUrlEncoded =
                            !string.IsNullOrEmpty(request.ContentType) &&
                            request.ContentType.IndexOf("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) >= 0;

                        // Form fields are read only for URL-encoded bodies within the size limit;
                        // Unvalidated reads them without triggering ASP.NET request validation.
                        if (isFormUrlEncoded &&
                            request.ContentLength > 0 &&
                            request.ContentLength <= HttpRequestAdaptor.MaxPayloadBytes)
                        {
                            NameValueCollection unvalidatedForm = request.Unvalidated.Form;

                            // Fields without a name are dropped, and the copy uses
                            // case-insensitive keys.
                            var formAttributes = new ConcurrentDictionary<string, string>(
                                unvalidatedForm.AllKeys
                                    .Where(k => !string.IsNullOrEmpty(k))
                                    .ToDictionary(
                                        k => k,
                                        k => unvalidatedForm[k],
                                        StringComparer.OrdinalIgnoreCase));

                            SetPostParam(formAttributes);
                        }
                        else if (IsMultipartContent(request.ContentType))
                        {
                            AgentLogger.Instance.Log.Debug("Skipping multipart/form-data parameter capture (classic pipeline) to avoid double body parsing.");
                        }
                }

                // HEADER params
                var identifyUserExecutionFlow =
        ((IHttpConfig)Agent.Instance.ConfigManager
            .GetCurrentConfig<IAgentConfig>(currentMVCAction)).RecordHttpHeaders;

// Whether headers are recorded; queue time is added only inside this branch, so it also needs
// header recording to be on.
if (identifyUserExecutionFlow)
                {
                    NameValueCollection unvalidatedHeaders = request.Unvalidated.Headers;

                    var headerAttributes = new ConcurrentDictionary<string, string>(
                        unvalidatedHeaders.AllKeys
                            .Where(k => !string.IsNullOrEmpty(k))
                            .ToDictionary(
                                k => k,
                                k => unvalidatedHeaders[k],
                                StringComparer.OrdinalIgnoreCase));

                    bool recordRequestWaitTime =
                        ((IHttpConfig)Agent.Instance.ConfigManager
                            .GetCurrentConfig<IAgentConfig>(currentMVCAction)).RecordRequestWaitTime;

                    if (recordRequestWaitTime)
                    {
                        var httputil = new HttpContextUtility();
                       
                        var duration = httputil.GetQueueTime(context,requestBeginTime);

                        // A zero duration is left out; the key is the same text as
                        // TrackerConstants.REQUEST_QUEUE_TIME.
                        if (duration != 0)
                        {
                            headerAttributes["Request Queue Time (ms)"] = duration.ToString();
                        }
                    }

                    SetRequestHeader(headerAttributes);
                }
                // Body capture follows the global setting and does not depend on the per-URL flags
                // above.
                SetHttpRequestBody(context);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// WCF counterpart: it copies only request headers, taken from the HTTP request property,
        /// and records nothing when that property is missing.
        /// </summary>
        protected void SetHttpRequestParams(OperationContext operationContext)
        {
            try
            {
                if (operationContext == null)
                    return;

                var property =
                    operationContext.IncomingMessageProperties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;

                if (property == null)
                    return;

                var uri = operationContext.IncomingMessageHeaders.To;
                // Same key form as RequestUrl, which for this context also comes from the To URI
                // path.
                var currentMVCAction = uri.AbsolutePath.TrimStart('/').ToLower();

                // FORM params
                if (((IHttpConfig)Agent.Instance.ConfigManager
                    .GetCurrentConfig<IAgentConfig>(currentMVCAction))
                    .RecordHttpParams)
                {
                    var formParamAttributes = new ConcurrentDictionary<string, string>();
                }

                // HEADER params
                if (((IHttpConfig)Agent.Instance.ConfigManager
                    .GetCurrentConfig<IAgentConfig>(currentMVCAction))
                    .RecordHttpHeaders)
                {
                    var headerAttributes = new ConcurrentDictionary<string, string>();

                    // Plain copy that keeps the original key casing, unlike the case-insensitive
                    // System.Web copy.
                    foreach (string key in property.Headers.AllKeys)
                    {
                        headerAttributes[key] = property.Headers[key];
                    }

                    if (((IHttpConfig)Agent.Instance.ConfigManager
                        .GetCurrentConfig<IAgentConfig>(currentMVCAction))
                        .RecordRequestWaitTime)
                    {
                        var httpUtil = new HttpContextUtility();
                        var startTime = DateTime.UtcNow;
                    }

                    SetRequestHeader(headerAttributes);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Uses the global configuration with no URL; when capture is enabled, a "Request Body"
        /// entry is added even if the payload came back empty.
        /// </summary>
        protected void SetHttpRequestBody(HttpContext context)
        {
            bool capturePayload =
                Agent.Instance.ConfigManager
                    .GetCurrentConfig<IAgentConfig>()
                    .CaptureRequestBodyEnabled;

            if (capturePayload)
            {
                string request = HttpRequestAdaptor.GetRequestPayload(context);

                AgentLogger.Instance.Log.DebugFormat("Request Payload length: {0}", request.Length);

                this.InsertPostParamData("Request Body", request);
            }
        }

        /// <summary>
        /// The status code is stored even when header recording is off; response headers go into a
        /// dictionary with the default case-sensitive comparer.
        /// </summary>
        public void SetHttpResponseParams(HttpContext context)
        {
            try
            {
                if (context == null)
                    return;

                var response = context.Response;
                if (response == null)
                    return;
                HttpResponseCode = response.StatusCode;

                var currentMVCAction = RequestUrl.TrimStart('/').ToLower();

                if (((IHttpConfig)Agent.Instance.ConfigManager
                    .GetCurrentConfig<IAgentConfig>(currentMVCAction))
                    .RecordHttpHeaders)
                {
                    var headerAttributes =
                        new ConcurrentDictionary<string, string>(
                            response.Headers.AllKeys.ToDictionary(
                                t => t,
                                t => response.Headers[t]));

                    SetResponseHeader(headerAttributes);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Copies headers only; HttpResponseCode keeps its earlier value, which is 200 from
        /// Initialize unless SetResponseCode has run.
        /// </summary>
        public void SetHttpResponseParams(Microsoft.AspNetCore.Http.HttpResponse response)
        {
            try
            {
                if (response != null && ((IHttpConfig)Agent.Instance.ConfigManager
                    .GetCurrentConfig<IAgentConfig>(RequestUrl.TrimStart('/').ToLower())).RecordHttpHeaders)
                {
                    SetResponseHeader(new ConcurrentDictionary<string, string>(
                        response.Headers.ToDictionary(t => t.Key, t => t.Value.ToString())));
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// The key is trimmed before lookup, so key " tenant " with query tenant=acme stores
        /// "acme"; a null key throws inside the try and is only logged.
        /// </summary>
        private void ExtractQueryKeyValue(string queryKeyToAppendInURL, NameValueCollection queryString)
        {
            try
            {     
                if (queryString != null)
                {
                    if (queryString[queryKeyToAppendInURL.Trim()] != null)
                    {
                        queryValueToAppendInURL = queryString[queryKeyToAppendInURL.Trim()].ToString();
                    }

                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Sets no URI and no virtual path; RequestUrl uses urlPath as given.
        /// </summary>
        public HttpRequestAdaptor(string urlPath, string methodType, string queryString)
        {
            this.rawUrl = urlPath;
            Initialize(methodType, queryString);
        }

        public string RequestUrl
        {
            get
            {
                // When uri is set, its path takes precedence over rawUrl unless UpdateUrl has
                // set the URL.
                var url = this.rawUrl;
                
                if (this.uri != null && !isMvcUrlSet)
                    url = this.uri.AbsolutePath;

                try
                {
                    // For example, path "/api/orders" with appended value "acme" gives
                    // "/api/orders/acme".
                    if (!string.IsNullOrEmpty(queryValueToAppendInURL))
                    {
                        url = string.Format("{0}/{1}", url, queryValueToAppendInURL);
                    }

                    // An empty result or "/" becomes "ROOT"; any other value is returned as built.
                    url = (!string.IsNullOrEmpty(url) && !url.Equals("/")) ? url : "ROOT";
                }
                catch { }

                return url;
            }
        }
        public Uri Url
        {
            get { return uri; }
        }

        public string MethodType { get; private set; }

        public string QueryString { get; private set; }

        public int HttpResponseCode { get; private set; }

        public string VirtualPath { get; set; }

        public string Host
        {
            // Falls back to "localhost" when uri is null or relative, because reading Host then
            // throws.
            get
            {
                string hostName = "localhost";
                try
                {
                    hostName = uri.Host;
                }catch { }

                return hostName;
            }
        }

        public void SetPostParam(ConcurrentDictionary<string, string> postParams)
        {
            httpPostParams.SetParam(postParams);
        }

        public void InsertPostParamData(string key,string value)
        {
            httpPostParams.AddParam(key, value);
        }

        public void SetRequestHeader(ConcurrentDictionary<string, string> requestHeaders)
        {
            requestHeaderParams.SetParam(requestHeaders);
        }

        public void SetResponseHeader(ConcurrentDictionary<string, string> responseHeaders)
        {
            responseHeaderParams.SetParam(responseHeaders);
        }

        private void Initialize(string methodType, string queryString)
        {
            // A leading '?' is stripped and null becomes empty, so "?a=1&b=2" gives "a=1&b=2".
            QueryString = (queryString ?? string.Empty).TrimStart('?');
            MethodType = methodType;
            // The status defaults to 200 until SetResponseCode or the System.Web
            // SetHttpResponseParams changes it.
            HttpResponseCode = 200;
            // Fresh holders are created here, and each constructor calls Initialize at most once.
            httpGetParams = new DotNetAgent.Trackers.http.HttpRequestParam();
            httpPostParams = new DotNetAgent.Trackers.http.HttpRequestParam();
            requestHeaderParams = new DotNetAgent.Trackers.http.HttpRequestParam();
            responseHeaderParams = new DotNetAgent.Trackers.http.HttpRequestParam();
        }

        public bool CanPrependMethodType
        {
            get { return Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().EnablePrependMethodType; }
        }

        public void AddGetParamData(IDictionary<string, object> paramMap)
        {
            if (!string.IsNullOrEmpty(QueryString))
            {
                QueryString = httpGetParams.GetObfuscatedQueryString(QueryString);

                var keyVals = QueryString.Split('&');

                foreach (var kv in keyVals)
                {
                    try
                    {
                        var split = kv.Split('=');

                        // Only pairs with exactly one '=' are kept: from "a=1&flag&b=x=y" only a=1
                        // is added.
                        if (split.Length == 2)
                        {
                            httpGetParams.AddParam(split[0], split[1]);
                        }
                    }
                    catch { }
                }
            }

            // Passes false here, while the header methods pass true for the same flag.
            httpGetParams.AddParamData(paramMap, false);
        }

        /// <summary>
        /// Same query parsing as AddGetParamData, but the map goes to AddParamDataForAllTrace.
        /// </summary>
        public void AddGetParamDataForAllTrace(IDictionary<string, object> paramMap)
        {
            if (!string.IsNullOrEmpty(QueryString))
            {
                QueryString = httpGetParams.GetObfuscatedQueryString(QueryString);

                var keyVals = QueryString.Split('&');

                foreach (var kv in keyVals)
                {
                    try
                    {
                        var split = kv.Split('=');

                        if (split.Length == 2)
                        {
                            httpGetParams.AddParam(split[0], split[1]);
                        }
                    }
                    catch { }
                }
            }

            httpGetParams.AddParamDataForAllTrace(paramMap, false);
        }

        public void AddPostParamData(IDictionary<string, object> paramMap)
        {
            httpPostParams.AddParamData(paramMap, false);
        }

        public void AddPostParamDataForAllTrace(IDictionary<string, object> paramMap)
        {
            httpPostParams.AddParamDataForAllTrace(paramMap, false);
        }

        public void AddRequestHeaderData(IDictionary<string, object> paramMap)
        {
            requestHeaderParams.AddParamData(paramMap, true);
        }

        public void AddResponseHeaderData(IDictionary<string, object> paramMap)
        {
            responseHeaderParams.AddParamData(paramMap, true);
        }

        public void AddRequestHeaderForAllTrace(IDictionary<string, object> paramMap)
        {
            requestHeaderParams.AddParamDataForAllTrace(paramMap, true);
        }

        public void AddResponseHeaderDataForAllTrace(IDictionary<string, object> paramMap)
        {
            responseHeaderParams.AddParamDataForAllTrace(paramMap, true);
        }

        public void SetGETParamIgnoreKeys(string ignoreKeys)
        {
            httpGetParams.SetIgnoreKeys(ignoreKeys);
        }

        public void SetPOSTParamIgnoreKeys(string ignoreKeys)
        {
            httpPostParams.SetIgnoreKeys(ignoreKeys);
        }

        public void SetRequestHeaderIgnoreKeys(string ignoreKeys)
        {
            // The trailing comma is trimmed first so the fixed list joins cleanly: "X-Token, "
            // becomes "X-Token, Accept, Cookie, Cache-Control, Connection, Host, Accept-Encoding";
            // a null argument throws.
            ignoreKeys = ignoreKeys.Trim().TrimEnd(',') + ", Accept, Cookie, Cache-Control, Connection, Host, Accept-Encoding";

            requestHeaderParams.SetIgnoreKeys(ignoreKeys);
        }

        public void SetResponseHeaderIgnoreKeys(string ignoreKeys)
        {
            // Appends the same fixed list as SetRequestHeaderIgnoreKeys.
            ignoreKeys = ignoreKeys.Trim().TrimEnd(',') + ", Accept, Cookie, Cache-Control, Connection, Host, Accept-Encoding";

            responseHeaderParams.SetIgnoreKeys(ignoreKeys);
        }

        public void UpdateUrl(string url)
        {
            // The first call wins; later calls leave the URL unchanged.
            if (!isMvcUrlSet)
            {
                this.rawUrl = url;
                isMvcUrlSet = true;
            }
        }

        public void SetResponseCode(int statusCode)
        {
            this.HttpResponseCode = statusCode;
        }

        /// <summary>
        /// These are matched as prefixes of the normalised type, so "application/json-patch+json"
        /// is captured too, while "application/problem+json" is not.
        /// </summary>
        private static readonly string[] CapturedContentTypes =
{
    "application/json",
    "application/xml",
    "text/xml",
    "text/plain",
    "application/x-www-form-urlencoded"
};
        private static bool ShouldCapturePayload(string contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType))
                return false;

            // Normalize: remove charset & lowercase
            var normalized = contentType
                .Split(';')[0]
                .Trim()
                .ToLowerInvariant();

            return CapturedContentTypes.Any(capture =>
                normalized.StartsWith(capture, StringComparison.Ordinal));
        }
    }
}
