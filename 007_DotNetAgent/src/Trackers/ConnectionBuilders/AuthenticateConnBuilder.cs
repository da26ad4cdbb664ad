using System;
using System.Collections.Generic;
using DotNetAgent.BasicTypes;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System.Security;

namespace DotNetAgent.Trackers.ConnectionBuilders
{
    [SecuritySafeCritical]
    public class AuthenticateConnBuilder : ConnectionInfoBuilder
    {
        private Dictionary<string, string> dictComponents = new Dictionary<string, string>();
        private int DEFAULT_PORT = 80;

        public AuthenticateConnBuilder(IJointPointSignature signature) : base(signature)
        {
            InitializeComponents();
            IsExternal = true;
        }
        private void InitializeComponents()
        {
            dictComponents.Add("www.google.com", "GOOGLE_AUTHENTICATION");
            dictComponents.Add("www.facebook.com", "FACEBOOK_AUTHENTICATION");
            dictComponents.Add("www.twitter.com", "TWITTER_AUTHENTICATION");
            dictComponents.Add("www.microsoft.com", "LIVE_AUTHENTICATION");
            dictComponents.Add("www.live.com", "LIVE_AUTHENTICATION");
        }

        public override void BuildServer()
        {
            try
            {
                string host = GetHost();
                // The port is always DEFAULT_PORT, because GetHost returns only a name.
                SetConnectionInfo(host, DEFAULT_PORT);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at BuildServer in AuthenticateConnBuilder : {0}", e.Message);
            }
        }

        public override void BuildComponent()
        {
            string host = GetHost();
            string component;
            dictComponents.TryGetValue(host.ToLower(), out component);
            this.ComponentName = (!string.IsNullOrEmpty(component)) ? component : Signature.ComponentName;
        }

        [SecuritySafeCritical]
        private string GetHost()
        {
            string netHost = "UnknownHost";
            try
            {
                object methodArg0 = null;
                //fallback - first method arg
                if (Signature.MethodArgs.Count > 0)
                {
                    // MethodArgs holds references that may no longer be alive, so Target is read
                    // only while IsAlive is true.
                    if (Signature.MethodArgs[0].IsAlive)
                        methodArg0 = Signature.MethodArgs[0].Target;
                }
                if (methodArg0 != null)
                {
                    // Only a non-empty string array counts, and only its first element is used.
                    if (methodArg0 is string[])
                    {
                        string[] scopes = methodArg0 as string[];
                        if (scopes.Length > 0)
                            netHost = scopes[0];
                    }
                }
                // A string target overrides any host taken from the first argument.
                if (Signature.ThisObject is string)
                {
                    netHost = Signature.ThisObject.ToString();
                }
                netHost = (netHost.ToLower().StartsWith("www.")) ? netHost : "www." + netHost + ".com";
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at GetHost in AuthenticateConnBuilder : {0}", e.Message);
            }
            // If an exception is thrown, the value netHost held just before the failure is
            // returned.
            return netHost;
        }
    }
}
