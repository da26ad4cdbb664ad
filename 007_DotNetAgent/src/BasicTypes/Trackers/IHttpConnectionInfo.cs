/*
 * Describes an outgoing HTTP call: its external URL, response code, instance id, and request and
 * response header parameters. Each value is read through a getter-only property and written only
 * through its matching Set method, so the interface offers no property setters.
 */
using System;

using DotNetAgent.BasicTypes.Http;
using DotNetAgent.BasicTypes.Util;

namespace DotNetAgent.BasicTypes.Trackers
{
    public interface IHttpConnectionInfo
    {
        String  ExternalUrl{ get; }

        int ResponseCode{ get;}

        void SetResponseCode(int responseCode);

        String APMInstanceId{get;}
        
        void SetApmInstanceId(string Id);

        void SetExternalUrl(string Url);

        IHttpRequestParam RequestHeaderParam { get;}

        void SetRequestHeaderParam(IHttpRequestParam param);

        IHttpRequestParam ResponseHeaderParam { get;}

        void SetResponseHeaderParam(IHttpRequestParam param);
    } 
}
