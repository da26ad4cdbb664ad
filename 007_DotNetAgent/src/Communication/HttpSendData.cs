/*
 * Sends agent data to a collector server by HTTP POST and turns the JSON reply into an object.
 * GetAgentBuilder and GetWebProxy prepare the inputs that Send needs. Send walks the candidate
 * URLs from an AgentUrlBuilder, masks the license key for logging and calls SendData for each URL
 * until one succeeds. The three agent exception types that SendData throws are caught so the next
 * URL is tried, and the final outcome is packed into an HttpSendResult. SendData builds the
 * HttpWebRequest, optionally gzips the body and maps failures onto AgentWebException,
 * StatusCodeException or NoConnectionException.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Runtime.Serialization.Json;
using WelreRel.DotNetAgent.Logging;
using System.Web;
using DotNetAgent.Util;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Exceptions;
using System.Net.Http;
using System.Net.Http.Headers;
using DotNetAgent.Communication;
using System.IO.Compression;

namespace DotNetAgent.Communication
{
    /// <summary>
    /// Class to handle to data to be sent to the server. This class takes data to be sent and creates a HTTP Post request to server and waits for response.
    /// It converts the response into a data object to be used by agent.(ex: configuration object).
    /// </summary>
    public class HttpSendData
    {

        #region Private Members

        private const string METHOD = "POST";
        private const string HOST = "insight.example";
        private const int TIMEOUT_IN_MILLISECONDS = 30000;
        private const string LICENSE_KEY_FOR_PRINT = "license.key=";

        #endregion

        #region Public Methods
        /// <summary>
        /// Returns IsSuccess false with a null response and exception when the builder is null.
        /// When every URL fails it also returns false, carrying the exception from the last URL
        /// tried. Exception types other than the three caught below propagate to the caller.
        /// </summary>
        public static HttpSendResult Send(AgentUrlBuilder agentUrlBuilder,
            object data, bool isHttps, IWebProxy wp, bool canCompress = false)
        {
            object response = null;
            Exception httpSendException = null;
            bool isSuccess = false;
            if (agentUrlBuilder == null) return new HttpSendResult(isSuccess, response, httpSendException);
            foreach (string url in agentUrlBuilder.Urls)
            {
                try
                {
                    // Reset for each attempt so the result reflects only the latest URL, not a
                    // leftover from an earlier failure.
                    response = null;
                    httpSendException = null;
                    string maskedUrl = MaskLicenseKey(url);
                    #region Prepare

                    AgentLogger.Instance.Log.Debug(maskedUrl);

                    if (url.ToLower().StartsWith("https"))
                        isHttps = true;

                    #endregion
                    response = SendData(url, data, isHttps, wp, canCompress);
                    isSuccess = true;
                    // Leaving the loop on the first success means later URLs are never contacted.
                    break;
                }
                catch (AgentWebException exception)
                {
                    httpSendException = exception;
                }
                catch (StatusCodeException exception)
                {
                    httpSendException = exception;
                }
                catch (NoConnectionException exception)
                {
                    httpSendException = exception;
                }

                // Reached only when the current URL failed, because a success breaks out before
                // this point.
                if (AgentLogger.Instance.Log.IsInfoEnabled)
                    AgentLogger.Instance.Log.Warn("Failing to connect. Reconnectin with next endpoint.");
            }

            return new HttpSendResult(isSuccess, response, httpSendException);

        }
        /// <summary>
        /// This method send the data to the server. It creates a web request to url and does a http post. It waits until the server sends a response and 
        /// convert the response into specified data object.
        /// </summary>
        /// <param name="url">The url to be connected.</param>
        /// <param name="data">The data that needs to be sent to the server.(Ex: Data object).This need not be serializable(Ex:data object)</param>
        /// <param name="isHttps">Send data to a HTTPS end point or a normal http endpoint.</param>
        /// <param name="wp">The web proxy to use, if any.</param>
        /// <param name="canCompress">Whether the request body is gzip compressed.</param>
        /// <returns>The object converted from the server's response.</returns>
       public static object SendData(string url, object data, bool isHttps, IWebProxy wp, bool canCompress = false)
        {
            // These are declared outside the try so the finally block can close whatever was
            // opened, on success or failure.
            object response = null;
            WebResponse httpResponse = null;
            Stream requestStream = null;

            try
            {
                if (isHttps)
                {
                    // These ServicePointManager settings are process-wide and affect every later
                    // request in the process, not just this one.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    // Removing and then adding the handler keeps exactly one registration, even
                    // though SendData runs once per URL and per send; removing a delegate that is
                    // absent does nothing.
                    ServicePointManager.ServerCertificateValidationCallback -= new System.Net.Security.RemoteCertificateValidationCallback(ValidateCertificate);
                    ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(ValidateCertificate);
                }
                // Failures while creating the request, such as an unsupported scheme, land in the
                // general catch below and surface as NoConnectionException, because no response
                // exists yet.
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                // Timeout bounds GetRequestStream and GetResponse, while ReadWriteTimeout bounds
                // the stream reads and writes; both are 30 seconds.
                request.Timeout = TIMEOUT_IN_MILLISECONDS;
                request.ReadWriteTimeout = TIMEOUT_IN_MILLISECONDS;
                if (wp != null)
                { request.Proxy = wp; }
                request.Method = METHOD;

                // The body is data.ToString() encoded as UTF-8, so data must already render itself
                // as the JSON text to send.
                byte[] postbytes = Encoding.UTF8.GetBytes(data.ToString());

                if (canCompress)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // leaveOpen is true so that disposing the gzip stream writes the gzip
                        // trailer without closing ms. ToArray is called only afterwards, so it
                        // returns the complete compressed bytes.
                        using (GZipStream gzip = new GZipStream(ms, CompressionMode.Compress, true))
                        {
                            gzip.Write(postbytes, 0, postbytes.Length);
                        }

                        postbytes = ms.ToArray();
                    }
                    request.Headers["Content-Encoding"] = "gzip";

                    AgentLogger.Instance.Log.Debug("Compression: GZip");
                }
                else
                    AgentLogger.Instance.Log.Debug("Compression: None");
                request.ContentType = "application/json";
                // Set after any compression, so the length is that of the bytes actually written.
                // It must be set before GetRequestStream is called.
                request.ContentLength = (long)postbytes.Length;

                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("Content Length: {0} bytes", request.ContentLength);

                requestStream = request.GetRequestStream();

                requestStream.Write(postbytes, 0, postbytes.Length);
                // Closing the request stream completes the upload before GetResponse waits for the
                // reply.
                requestStream.Close();

                // The measured time covers only GetResponse, not the upload above.
                DateTime reqSendTime = DateTime.Now;
                // HttpWebRequest reports status codes of 400 and above as a WebException, which
                // the first catch handles. The non-200 branch below therefore sees other codes,
                // such as 204.
                httpResponse = request.GetResponse();
                DateTime resReceivedTime = DateTime.Now;

                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("Time taken to get response is {0}",
                        (resReceivedTime - reqSendTime).TotalMilliseconds.ToString());


                if ((httpResponse as HttpWebResponse).StatusCode == HttpStatusCode.OK)
                {
                    // Reuses requestStream to hold the response stream so the finally block closes
                    // it.
                    requestStream = httpResponse.GetResponseStream();

                    StreamReader responseStreamReader = new StreamReader(requestStream);
                    string responsedata = responseStreamReader.ReadToEnd();

                    if (AgentLogger.Instance.Log.IsDebugEnabled)
                        AgentLogger.Instance.Log.DebugFormat("Agent received response from server {0}", responsedata);

                    response = JSONAdaptor.JSONFormatter.Instance.ToObject(responsedata);

                    responseStreamReader.Close();
                }
                else
                {
                    // This exception is not a WebException, so it falls into the general catch.
                    // There httpResponse is set, and a new StatusCodeException with the same code
                    // is thrown.
                    throw new StatusCodeException((httpResponse as HttpWebResponse).StatusCode, "StatusCode is not 200 ");
                }
            }
            catch (WebException ex)
            {
                if (AgentLogger.Instance.Log.IsFatalEnabled)
                    AgentLogger.Instance.Log.CriticalErrorFormat("WebException while sending data to server. {0}", ex.Message);
                if (AgentLogger.Instance.Log.IsFatalEnabled)
                    AgentLogger.Instance.Log.CriticalErrorFormat("WebException status: {0}", ex.Status.ToString());

                // ex.Response is non-null when the server did answer, for example with a 500 and
                // an error body.
                httpResponse = ex.Response;
                if (httpResponse != null)
                {
                    using (Stream str = httpResponse.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(str))
                        {
                            // Storing the body in response has no visible effect, because the
                            // method throws right after; the body travels instead as the message
                            // of AgentWebException.
                            string webEx = sr.ReadToEnd();
                            response = webEx;
                            if (AgentLogger.Instance.Log.IsFatalEnabled && requestStream.CanSeek)
                                AgentLogger.Instance.Log.
                                    CriticalErrorFormat("WebException response (length {0})", requestStream.Length);
                            if (AgentLogger.Instance.Log.IsFatalEnabled)
                                AgentLogger.Instance.Log.CriticalErrorFormat("WebException response: {0}", webEx);
                            // An exception thrown inside a catch block is not caught by the
                            // sibling catch (Exception) below, so this reaches Send directly.
                            throw new AgentWebException(webEx);
                        }
                    }
                }
                else
                {
                    if (ex.InnerException != null)
                    {
                        if (AgentLogger.Instance.Log.IsFatalEnabled)
                            AgentLogger.Instance.Log.CriticalErrorFormat("WebInnerException: {0}", ex.InnerException.Message);
                    }
                    // No response means the failure happened before any HTTP reply, such as a
                    // refused connection or a timeout. The flag is false here, while at the other
                    // throw site it is true exactly when a proxy was given.
                    throw new NoConnectionException(false,
                        "WebException thrown, but response in webexception is null. Message: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                if (AgentLogger.Instance.Log.IsErrorEnabled)
                    AgentLogger.Instance.Log.ErrorFormat("Exception in Response {0}",
                        ex.GetType().ToString());

                // A non-null httpResponse means the server answered but something later failed.
                // Examples are a non-200 status or an error while reading or parsing the body;
                // such a failure is reported as StatusCodeException with the received status.
                if (httpResponse != null)
                {
                    if (httpResponse is HttpWebResponse)
                    {
                        if (AgentLogger.Instance.Log.IsErrorEnabled)
                            AgentLogger.Instance.Log.ErrorFormat("Response is HttpWebResponse. {0}-{1}", ex.Message, (httpResponse as HttpWebResponse).StatusCode.ToString());

                        throw new StatusCodeException((httpResponse as HttpWebResponse).StatusCode, ex.Message);
                    }
                }
                else
                {
                    if (wp != null)
                    {
                        if (AgentLogger.Instance.Log.IsErrorEnabled)
                            AgentLogger.Instance.Log.ErrorFormat("Response is null. Proxy may not be reachable, please check proxy connectivity.. {0}", ex.Message);
                    }
                    else
                    {
                        if (AgentLogger.Instance.Log.IsErrorEnabled)
                            AgentLogger.Instance.Log.ErrorFormat("Response is null. {0}", ex.Message);
                    }
                    throw new NoConnectionException(wp == null ? false : true, ex.Message);
                }
            }
            finally
            {
                // The finally block runs on every path, including after the rethrows above, so the
                // streams and the response are closed before the exception leaves.
                if (requestStream != null)
                    requestStream.Close();
                if (httpResponse != null)
                    httpResponse.Close();
            }

            return response;
        }

        /// <summary>
        /// For example, "...?license.key=ABCDEFGHIJKLMNOP&amp;x=1" holds a 16-character key and
        /// becomes "...?license.key=ABCDEFGHIJKL****&amp;x=1". Keys of 12 characters or fewer are
        /// returned unchanged. Only the first, case-sensitive match is masked, and any exception
        /// leaves the URL unmasked.
        /// </summary>
        public static string MaskLicenseKey(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url)) return url;
                int pos = url.IndexOf(LICENSE_KEY_FOR_PRINT);
                if (pos == -1)
                    return url;
                pos += LICENSE_KEY_FOR_PRINT.Length;
                // The key value runs up to the next '&' or, without one, to the end of the string.
                int end = url.IndexOf('&', pos);
                if (end == -1)
                    end = url.Length;
                string key = url.Substring(pos, end - pos);
                if (key.Length > 12)
                {
                    string repl = key.Substring(0, 12) +
                        new string('*', key.Length - 12);
                    url = url.Substring(0, pos) + repl + url.Substring(end);
                }
            }
            catch { }
            return url;
        }

        /// <summary>
        /// Validates the Certificate. If the license key is for debugging remote certficate validation is disabled.
        /// </summary>
        private static bool ValidateCertificate(object sender, 
            System.Security.Cryptography.X509Certificates.X509Certificate certificate, 
            System.Security.Cryptography.X509Certificates.X509Chain chain, 
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // The current config is read on each certificate validation callback, so a changed
            // license key takes effect on the next handshake.
            string licenseKey =   Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CollectorInfo.LicenseKey;
            // When IsDebugEnvironment is true for the license key, any certificate is accepted.
            // Otherwise the certificate is accepted only when there are no SslPolicyErrors.
            return AgentUtility.IsDebugEnvironment(licenseKey) ||  sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        /// <summary>
        /// Returns null if the WebProxy constructor throws, for example for an invalid host; the
        /// error is logged. Credentials are attached only when both user and password are
        /// non-empty.
        /// </summary>
        public static IWebProxy GetWebProxy(string host, int port, string user, string password, string licenseKey)
        {
            IWebProxy wp = null;
            try
            {
                wp = new WebProxy(host, port);
                if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
                {
                    string decPw;
                    try
                    {
                        // The stored password is first treated as AES-encrypted with the license
                        // key. If decryption throws, it is used as given, so plain-text passwords
                        // also work.
                        decPw = PasswordConverter.DecryptPasswordAES(password, licenseKey, "");
                    }
                    catch (Exception)
                    {
                        decPw = password;
                    }
                    wp.Credentials = new NetworkCredential(user, decPw);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while creating WebProxy. {0}", ex.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("st: {0}", ex.StackTrace.ToString());
            }
            return wp;
        }
        public static AgentUrlBuilder GetAgentBuilder(StringBuilder uri, IConfigurationManager configManager)
        {
            AgentUrlBuilder agentUrlBuilder = null;
            IAgentConfig agentConfig = configManager.GetCurrentConfig<IAgentConfig>();
            ICollectorInfo info = agentConfig.CollectorInfo;
            // The protocol is "https" unless IsProtocolAvailable is true, in which case
            // HttpsProtocol picks between "https" and "http". For example, IsProtocolAvailable
            // false with HttpsProtocol false still yields "https".
            string protocol = configManager.GetCurrentConfig<IAgentConfig>().IsProtocolAvailable ? (configManager.GetCurrentConfig<IAgentConfig>().HttpsProtocol ? "https" : "http") : "https";

            if (!info.ApmHost.StartsWith("http://") && !info.ApmHost.StartsWith("https://"))
            {
                if (configManager.GetCurrentConfig<IAgentConfig>().IsApmHostAvailable && configManager.GetCurrentConfig<IAgentConfig>().IsApmPortAvailable)
                {
                    agentUrlBuilder = new AgentUrlBuilder
                        (protocol, info.ApmHost, info.ApmPort, uri.ToString());
                }
                else
                {
                    AgentLogger.Instance.Log.CriticalError("Apm host or port is not available.Please specify the Apm host and port for agent to connect.");
                }
            }
            else
            {
                if (configManager.GetCurrentConfig<IAgentConfig>().IsApmHostAvailable)
                {
                    agentUrlBuilder = new AgentUrlBuilder
                        (protocol, info.ApmHost, info.ApmPort, uri.ToString());
                }
                else
                {
                    AgentLogger.Instance.Log.CriticalError("Apm host is not available.Please specify the Apm host for agent to connect.");
                }
            }
            return agentUrlBuilder;

        }
        #endregion Public Methods
    }

    /// <summary>
    /// Holds the immutable outcome of Send. The private setters are assigned only by the
    /// constructor, so a result never changes after creation.
    /// </summary>
    public class HttpSendResult
    {
        public HttpSendResult(bool isSuccess, object responseObject, Exception httpSendException)
        {
            IsSuccess = isSuccess;
            ResponseObject = responseObject;
            HttpSendException = httpSendException;
        }
        public bool IsSuccess
        {
            get;
            private set;
        }
        public Object ResponseObject
        {
            get;
            private set;
        }
        public Exception HttpSendException
        {
            get;
            private set;
        }
    }
}
