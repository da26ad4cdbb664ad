/*
 * Probes HTTP metadata endpoints to decide whether the host runs in a given cloud and to read
 * instance details. The base class reports no cloud and returns null, zero or empty.
 * UrlDetectionStrategy counts a cloud as valid when a request to its URL answers 200 OK within two
 * seconds. AWSUrlDetectionStrategy stores the body of that answer as a token and adds it as the
 * X-aws-ec2-metadata-token header on later calls, so its CheckValidCloud must run before them. The
 * request methods catch every exception and turn it into invalid, null, empty or zero.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace DotNetAgent.Util.Cloud
{
    internal class CloudDetectionStrategyBase
    {
        public bool IsValidCloud { get; set; }
        /// <summary>
        /// Subclasses call this when they have no URL, so a true result from an earlier check is
        /// cleared.
        /// </summary>
        internal virtual void CheckValidCloud()
        {
            IsValidCloud = false;
        }
        /// <summary>
        /// Returns the downloaded body as the instance id, or null when the URL is null or empty or
        /// the download throws.
        /// </summary>
        internal virtual string GetInstanceIdFromUrl(string instanceIdUrl)
        {
            try
            {
                if (string.IsNullOrEmpty(instanceIdUrl))
                    return null;
                AgentLogger.Instance.Log.DebugFormat("GetHttpResponse: {0}", instanceIdUrl);

                WebClient client = new WebClient();
                return client.DownloadString(instanceIdUrl);
            }
            catch(Exception) { return null; }
        }
        /// <summary>
        /// A result of 0 means no status was obtained; within these classes only the AWS subclass
        /// sends a request here.
        /// </summary>
        internal virtual int GetStatusCode(string metaDataUrl,String methodType, Hashtable headers)
        {
            return 0;
        }

        internal virtual string GetResponseString(string metaDataUrl, string methodType, Dictionary <string,string> headers)
        {
            return string.Empty;

        }
    }

    internal class UrlDetectionStrategy : CloudDetectionStrategyBase
    {
        public string Url { get; private set; }

        public UrlDetectionStrategy(string url)
        {
            Url = url;
        }

        internal override void CheckValidCloud()
        {
            if (string.IsNullOrEmpty(Url))
            {
                base.CheckValidCloud();
            }
            else
            {

                // Starts false, so a timeout, a connection error or a non-success status leaves
                // the cloud invalid, since GetResponse reports any of them by throwing.
                var isValid = false;

                try
                {
                    var request = WebRequest.Create(Url);
                    // The two-second limit stops detection from blocking for long when the
                    // endpoint never answers.
                    request.Timeout = 2000;
                    AgentLogger.Instance.Log.DebugFormat("IsValid: {0}", Url);
                    
                    using (var response = request.GetResponse() as HttpWebResponse)
                    {
                        if (response != null && response.StatusCode == HttpStatusCode.OK)
                            isValid = true;
                    }
                }
                catch (Exception) { }

                IsValidCloud = isValid;
            }
        }

        /// <summary>
        /// Returns the whole response body, or an empty string when the URL is empty, the request
        /// throws or there is no stream; methodType replaces the default method only when it is
        /// non-empty.
        /// </summary>
        internal override string GetResponseString(string metaDataUrl, string methodType, Dictionary<string, string> headers)
        {
            string responseString = string.Empty;
            if (string.IsNullOrEmpty(metaDataUrl))
            {
                return responseString;
            }
            try
            {
                var request = WebRequest.Create(metaDataUrl);
                if (!string.IsNullOrEmpty(methodType))
                    request.Method = methodType;
                if (headers != null)
                {
                    foreach (var key in headers.Keys)
                    {
                        // If the request rejects a header, the exception is caught below and the
                        // result is an empty string.
                        request.Headers.Add(key, headers[key]);
                    }
                }
                
                    request.Timeout = 2000;
                
               using (var response = request.GetResponse() as HttpWebResponse)
               {
                    if (response != null)
                    {
                        var responseStream = response.GetResponseStream();
                        if (responseStream != null)
                        {
                            StreamReader reader = new StreamReader(responseStream);
                            responseString = reader.ReadToEnd();

                        }
                    }

               }
            }
            catch 
            { }
            return responseString;
        }
    }

    internal class AWSUrlDetectionStrategy : UrlDetectionStrategy
    {
        /// <summary>
        /// Body of the last 200 answer to CheckValidCloud; it stays empty until then and is reused
        /// by every later metadata call on this instance.
        /// </summary>
        private string apiToken = string.Empty;

        /// <summary>
        /// MethodType and the Headers entries shape only the request sent by CheckValidCloud.
        /// </summary>
        public string MethodType { get; set; }

        public Dictionary<string, string> Headers { get; private set; }

        public AWSUrlDetectionStrategy(string url) : base(url) {
         Headers = new Dictionary<string, string>();
        }

        internal override void CheckValidCloud()
        {
            if (string.IsNullOrEmpty(Url))
            {
                base.CheckValidCloud();
            }
            else
            {
                var isValid = false;

                try
                {
                    var request = WebRequest.Create(Url);
                    if (!string.IsNullOrEmpty(MethodType))
                        request.Method = MethodType;
                    foreach (KeyValuePair<string, string> entry in Headers)
                    {
                        request.Headers.Add(entry.Key, entry.Value);
                    }

                    request.Timeout = 2000;
                    AgentLogger.Instance.Log.DebugFormat("IsValid AWS: {0}", Url);
                    using (var response = request.GetResponse() as HttpWebResponse)
                    {
                        if (response != null && response.StatusCode == HttpStatusCode.OK)
                        {
                            var stream = response.GetResponseStream();
                            var reader = new StreamReader(stream);
                            // The whole body of the 200 answer becomes the token used by
                            // GetInstanceIdFromUrl and GetStatusCode.
                            apiToken = reader.ReadToEnd();
                            isValid = true;
                        }
                    }
                }
                catch { }

                IsValidCloud = isValid;
            }
        }

        /// <summary>
        /// Unlike the base method, a failed download returns an empty string rather than null; only
        /// an empty URL returns null.
        /// </summary>
        internal override string GetInstanceIdFromUrl(string instanceIdUrl)
        {
            AgentLogger.Instance.Log.DebugFormat("GetHttpResponse AWS: {0}", instanceIdUrl);
            string response = string.Empty;
            try
            {
                if (string.IsNullOrEmpty(instanceIdUrl))
                    return null;

                WebClient client = new WebClient();
                // The token header is added only when validation stored a token; without one the
                // request goes out with no header.
                if (!string.IsNullOrEmpty(apiToken))
                    client.Headers.Add("X-aws-ec2-metadata-token", apiToken);
                response = client.DownloadString(instanceIdUrl);
            }
            catch { }
            return response;
        }

        /// <summary>
        /// Returns the numeric HTTP status, for example 200 for OK; an error status makes
        /// GetResponse throw, so the caller gets 0 rather than 401 or 404.
        /// </summary>
        internal override int GetStatusCode(string metaDataUrl, string methodType, Hashtable headers)
        {
            int responseCode = 0;
            if (string.IsNullOrEmpty(metaDataUrl))
            {
                return responseCode;
            }
            try
            {
                var request = WebRequest.Create(metaDataUrl);
                if (!string.IsNullOrEmpty(methodType))
                    request.Method = methodType;
                request.Headers.Add("X-aws-ec2-metadata-token", apiToken);
                
                request.Timeout = 2000;

                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    if (response != null)
                    {
                        responseCode = Convert.ToInt32(response.StatusCode);
                    }

                }
            }
            catch
            {}
            return responseCode;
        }

    }
}
