/*
 * Holds the URL, response code, instance identifier and request and response header parameters of
 * one HTTP exchange; every property is read-only from outside and changes only through its Set
 * method, which overwrites the previous value.
 */
using DotNetAgent.BasicTypes.Http;
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.Trackers
{
    public class HttpConnectionInfo : IHttpConnectionInfo
    {
        public HttpConnectionInfo()
        {
            this.ExternalUrl = string.Empty;
            // -1 means no response code has been set yet; the instance identifier and both header
            // parameter holders stay null until their Set methods run.
            this.ResponseCode = -1;
        }
        public string ExternalUrl { get; private set;}
        public int ResponseCode { get; private set;}
        public string APMInstanceId { get; private set; }
        public void SetResponseCode(int responseCode)
        {
            this.ResponseCode = responseCode;
        }
        public void SetApmInstanceId(string Id)
        {
            this.APMInstanceId = Id;
        }
        public void SetExternalUrl(string Url)
        {
            this.ExternalUrl = Url;
        }

        public IHttpRequestParam RequestHeaderParam { get; private set; }

        public IHttpRequestParam ResponseHeaderParam { get; private set; }

        public void SetRequestHeaderParam(IHttpRequestParam param)
        {
            this.RequestHeaderParam = param;
        }

        public void SetResponseHeaderParam(IHttpRequestParam param)
        {
            this.ResponseHeaderParam = param;
        }
    }
}
