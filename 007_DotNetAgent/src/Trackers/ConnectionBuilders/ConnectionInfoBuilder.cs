using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
#if !NET40
using DotNetAgent.Trackers.http;
#endif

namespace DotNetAgent.Trackers.ConnectionBuilders
{
    
    public class ConnectionInfoBuilder : BasicTypes.Trackers.Components.IConnectionInfoBuilder
    {
        public string ComponentName { get; protected set; }
        public BasicTypes.Trackers.IConnectionInfo ConnectionInfo { get; private set; }
        public BasicTypes.Trackers.IHttpConnectionInfo HttpConnectionInfo { get; private set; }
        protected BasicTypes.IJointPointSignature Signature { get; private set; }

        public ConnectionInfoBuilder(BasicTypes.IJointPointSignature signature)
        {
            Signature = signature;
            ComponentName = Signature.ComponentName;
            ConnectionInfo = new ConnectionInfo();
            HttpConnectionInfo = new HttpConnectionInfo();
        }

        public bool IsExternal { get; protected set; }

        public virtual void BuildServer()
        {
        }

        public virtual void BuildUri()
        {
        }

        public virtual void BuildComponent()
        {
            ComponentName = Signature.ComponentName;
        }

        protected void SetConnectionInfo(string hostNameOrIp, int port)
        {
            if (!string.IsNullOrEmpty(hostNameOrIp))
            {
                if (ConnectionInfo != null)
                {
                    ConnectionInfo.HostNameOrIP = hostNameOrIp;
                    ConnectionInfo.Port = port;
                }
            }
        }

        protected void SetExternalUrl(Uri uri)
        {
            try
            {
                if (ConnectionInfo != null && uri != null)
                {
                    string uriString = uri.IsAbsoluteUri
                        ? uri.GetLeftPart(UriPartial.Path)
                        : uri.ToString().Split('?')[0];
                    HttpConnectionInfo.SetExternalUrl(uriString);
                }
            }
            catch (Exception exception)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at SetExternalUrl in ConnectionInfoBuilder : {0}", exception.Message);
            }
        }

        public void SetExternalCallResponseCode(int responseCode)
        {
            if (responseCode > -1)
            {
                if (HttpConnectionInfo != null)
                {
                    HttpConnectionInfo.SetResponseCode(responseCode);
                }
            }
        }

        public void SetExternalAppInstanceId(string apmInstanceId)
        {
            if (!string.IsNullOrEmpty(apmInstanceId))
            {
                if (HttpConnectionInfo != null)
                {
                    HttpConnectionInfo.SetApmInstanceId(apmInstanceId);
                }
            }
        }

        public void SetExternalCallRequestHeaders(IDictionary<string, string> headers)
        {
            SetExternalCallHeaders(headers, true);
        }

        public void SetExternalCallResponseHeaders(IDictionary<string, string> headers)
        {
            SetExternalCallHeaders(headers, false);
        }

        private void SetExternalCallHeaders(IDictionary<string, string> headers, bool isRequestHeaders)
        {
#if !NET40
            try
            {
                if (headers == null || headers.Count == 0) return;

                if (HttpConnectionInfo != null)
                {
                    var agentConfig = Agent.Instance.ConfigManager.GetCurrentConfig<BasicTypes.Config.IAgentConfig>();
                    HttpRequestParam httpParam = new HttpRequestParam();
                    var mergedIgnoreKeys = $"{(((BasicTypes.Config.IHttpConfig)agentConfig).IgnoreHttpHeaderKeys ?? string.Empty).Trim().TrimEnd(',')}, Accept, Cookie, Cache-Control, Connection, Host, Accept-Encoding";
                    httpParam.SetIgnoreKeys(mergedIgnoreKeys);
                    foreach (var key in headers)
                    {
                        httpParam.AddParam(key.Key, key.Value);
                    }

                    if (isRequestHeaders) HttpConnectionInfo.SetRequestHeaderParam(httpParam);
                    else HttpConnectionInfo.SetResponseHeaderParam(httpParam);
                }
            }
            catch (Exception exception)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception capturing external call headers in ConnectionInfoBuilder : {0}", exception.Message); //No I18N
            }
#endif
        }


        protected string GetValue(object obj, string propertyName)
        {
            string value = string.Empty;
            try
            {
                if (obj != null)
                {
                    object tempObj = null;
                    if (obj.GetType().GetProperty(propertyName, BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public) != null)
                        tempObj = obj.GetType().GetProperty(propertyName, BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public).GetValue(obj,null);

                    if (tempObj != null)
                        value = tempObj.ToString();
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
            return value;
        }

        protected object GetPublicProperty(object obj, string propertyName)
        {
            object value = null;
            try
            {
                if (obj != null)
                {
                    PropertyInfo pi = obj.GetType().GetProperty(propertyName, BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public);
                    if (pi != null)
                        value = pi.GetValue(obj,null);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
            return value;
        }

        protected object GetNonPublicProperty(object obj, string propertyName)
        {
            object value = null;
            try
            {
                if (obj != null)
                {
                    PropertyInfo pi = obj.GetType().GetProperty(propertyName,BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty);
                    if (pi != null)
                        value = pi.GetValue(obj, null);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
            return value;
        }
       
        protected object GetDeclaredPropertyValue(object obj,string interfaceName, string propertyName)
        {
            
            object value  = null;
            try
            {
                var declaredProperty = obj.GetType().GetInterface(interfaceName).GetTypeInfo().GetDeclaredProperty(propertyName);
                if (declaredProperty != null) value = declaredProperty.GetValue(obj);
            }
            catch {
            }
            return value;
        }
    }
}
