/*
 * Contract for assembling a tracker's connection and component description in steps. The
 * BuildServer, BuildComponent and BuildUri calls fill the description, and the setters supply
 * external-call instance id, response code and header maps. Results are read back through
 * ConnectionInfo, HttpConnectionInfo, ComponentName and IsExternal.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using DotNetAgent.BasicTypes.Http;

namespace DotNetAgent.BasicTypes.Trackers.Components
{
    public interface IConnectionInfoBuilder
    {
        String ComponentName{ get;}

        IConnectionInfo ConnectionInfo{get;}

        IHttpConnectionInfo HttpConnectionInfo{get;}

        Boolean IsExternal { get;}

        void BuildServer();

        void BuildComponent();

        void BuildUri();

        void SetExternalAppInstanceId(String apmInstanceId);

        void SetExternalCallResponseCode(int responseCode);

        /// <summary>
        /// Headers arrive as a string-to-string dictionary, so each header name can appear only
        /// once as a key.
        /// </summary>
        void SetExternalCallRequestHeaders(IDictionary<String, String> headers);

        void SetExternalCallResponseHeaders(IDictionary<String, String> headers);
	} 
}
