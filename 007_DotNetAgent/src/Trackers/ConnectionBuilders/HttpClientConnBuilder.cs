/*
 * Records the target of an outgoing HttpClient call. The request Uri is taken once, in the
 * constructor, from the HttpRequestMessage passed as the first method argument, and is resolved
 * against the client's BaseAddress when relative. BuildUri stores it as the external URL without
 * its query. BuildServer takes host and port from that stored URL when it parses, otherwise from
 * the cached Uri, and falls back to UnknownHost on port 80.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using System.Net.Http;

namespace DotNetAgent.Trackers.ConnectionBuilders
{  
    public class HttpClientConnBuilder : ConnectionInfoBuilder
    {
        private int DEFAULT_PORT = 80;
        /// <summary>
        /// Set once by the constructor; null when no request message or usable Uri was found.
        /// </summary>
        private Uri _cachedUri;
        public HttpClientConnBuilder(BasicTypes.IJointPointSignature signature)
            : base(signature)
        {
            IsExternal = true;
            _cachedUri = ExtractUri();
        }

        public override void BuildServer()
        {
            try
            {
                string hostname = "UnknownHost";           // No I18N
                int port = DEFAULT_PORT;

                Uri buildUri = null;
                if (!string.IsNullOrEmpty(HttpConnectionInfo.ExternalUrl))
                {
                    // TryCreate leaves buildUri null on failure, so the cached Uri is used
                    // instead.
                    Uri.TryCreate(HttpConnectionInfo.ExternalUrl, UriKind.Absolute, out buildUri);
                }

                if (buildUri == null)
                {
                    buildUri = _cachedUri;
                }
                
                if (buildUri != null && buildUri.IsAbsoluteUri)
                {
                    hostname = buildUri.Host;
                    // Uri.Port gives the scheme default when none is written, such as 443 for
                    // https.
                    port = buildUri.Port;
                }

                SetConnectionInfo(hostname, port);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at BuildServer in HttpClientConnBuilder : {0}", e.Message);
            }
        }

        public override void BuildUri()
        {
            try
            {
                SetExternalUrl(_cachedUri);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at BuildUri in HttpClientConnBuilder : {0}", e.Message);
            }
        }

        private Uri ExtractUri()
        {
            Uri uri = null;
            try
            {
                HttpRequestMessage requestMessage = null;
                if (Signature.MethodArgs != null && Signature.MethodArgs.Count > 0)
                {
                    // The argument is reached through IsAlive and Target. When it is no longer
                    // alive, the failure is logged and the Uri stays null.
                    if (Signature.MethodArgs[0].IsAlive)
                    {
                        requestMessage = Signature.MethodArgs[0].Target as HttpRequestMessage;
                        if (requestMessage != null)
                        {
                            uri = requestMessage.RequestUri;

                            if (uri != null && !uri.IsAbsoluteUri)
                            {
                                HttpClient client = Signature.ThisObject as HttpClient;
                                if(client != null && client.BaseAddress != null)
                                {
                                    // A base address with path /v1/ and a request Uri of items
                                    // gives /v1/items on the base host. If combining fails,
                                    // TryCreate sets uri to null.
                                    Uri.TryCreate(client.BaseAddress, uri, out uri);
                                }
                            }
                        }
                    }
                    else
                    {
                        AgentLogger.Instance.Log.CriticalErrorFormat("MethodArgs[0] is not alive in ExtractUri in HttpClientConnBuilder");
                    }
                }
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", e.ToString());
            }
            return uri;
        }
    }
}
