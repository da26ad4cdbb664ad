/*
 * Probes a URL and, on an HTTP 200 answer, keeps the response body as a token that later fetches
 * send in the X-aws-ec2-metadata-token header. The token field links the two methods, so IsValid
 * must succeed before GetHttpResponse for the header to be added. Both methods swallow failures
 * and return false or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace DotNetAgent.HealthMonitor.Util.Cloud
{
    internal class AWSUrlDetectionStrategy : UrlDetectionStrategy
    {
        public string MethodType { get; set; }
        public Dictionary<string, string> Headers { get; private set; }
        /// <summary>
        /// Stays empty until IsValid gets a 200; while empty, GetHttpResponse sends no token
        /// header.
        /// </summary>
        private string apiToken = string.Empty;

        public AWSUrlDetectionStrategy(string url) : base(url)
        {
            Headers = new Dictionary<string, string>();
        }

        internal override bool IsValid()
        {
            // With no URL, the base class decides and no request is made.
            if (string.IsNullOrEmpty (Url))
                return base.IsValid();

            bool isValidResponse = false;
            try
            {
                WebRequest request = WebRequest.Create(Url);
                if (!string.IsNullOrEmpty(MethodType))
                    request.Method = MethodType;

                foreach(var header in Headers)
                      request.Headers.Add (header.Key, header.Value);
                                 
                // A 500 ms limit keeps the probe short; a timeout throws, is caught, and yields
                // false.
                request.Timeout = 500;

                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {

                    // if it arrives here, the status is OK.
                    if (response != null && response.StatusCode == HttpStatusCode.OK)
                    {
                        Stream dataStream = response.GetResponseStream();
                        StreamReader reader = new StreamReader(dataStream);

                        // The whole body becomes the token.
                        apiToken = reader.ReadToEnd();
                        isValidResponse = true;
                    }
                }
            }
            catch { }

            return isValidResponse;
        }

        internal override string GetHttpResponse(string instanceIdUrl)
        {
            try
            {
                if (string.IsNullOrEmpty(instanceIdUrl))
                    return null;

                WebClient request = new WebClient();

                if(!string.IsNullOrEmpty(apiToken))
                    request.Headers.Add("X-aws-ec2-metadata-token", apiToken);

                string instance_ID = request.DownloadString(instanceIdUrl);
                return instance_ID;  
              
            }
            catch (Exception)
            {
                // Network or HTTP errors give null, the same result as an empty URL.
                return null;
            }
        }
    }
}
