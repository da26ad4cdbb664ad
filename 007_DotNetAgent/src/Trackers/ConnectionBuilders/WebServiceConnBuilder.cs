/*
 * Builds connection info, the external URL and a component name for a web service call from a URI
 * found on the intercepted object. ConstructUri resolves the URI and caches it in the uri field,
 * so BuildServer, BuildUri and BuildComponent share one result whatever order they run in. It
 * first reads the Via of the object's service channel. If that fails, it uses the Url of the
 * request behind an HttpApplication exposed as Application, and if both fail the call is marked
 * not external. The component name comes from the URI's extension, the current HTTP handler or the
 * signature's own component name.
 */
using System;
using System.Web;
using System.Reflection;
using System.Security;
using System.IO;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Trackers.ConnectionBuilders
{
    [SecuritySafeCritical]
    public class WebServiceConnBuilder : ConnectionInfoBuilder
    {
        /// <summary>
        /// Stays null until a lookup succeeds; once set, later ConstructUri calls reuse it.
        /// </summary>
        private Uri uri;
        private int DEFAULT_PORT = 80;
        public WebServiceConnBuilder(IJointPointSignature signature)
            : base(signature)
        {
            IsExternal = true;
        }

        public override void BuildServer()
        {
            try
            {
                string hostOrIP = string.Empty;
                string host = "UnknownHost";
                // With no URI the host stays "UnknownHost" and the port stays 80; otherwise both
                // come from the URI, whose Port gives the scheme default when the URI names no
                // port.
                int port = DEFAULT_PORT;
                ConstructUri();
                if (uri != null)
                {
                    host = uri.Host;
                    port = uri.Port;
                }
                SetConnectionInfo(host, port);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at BuildServer in WebServiceConnBuilder : {0}" , e.Message);
            }
        }

        /// <summary>
        /// Here ExternalURL is passed as script is taken from host header
        /// </summary>
        public override void BuildUri()
        {
            try
            {
                // SetExternalUrl receives null when no URI could be resolved.
                ConstructUri();
                SetExternalUrl(uri);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at BuildUri in WebClientConnBuilder : {0}" , e.Message);
            }
        }

        public override void BuildComponent()
        {
            // POCO is the fallback, and each later check runs only while the name is still POCO,
            // so the extension wins over the handler and the handler over the signature.
            string componentName = "POCO";
            try
            {
                ConstructUri();
                if (uri != null)
                {
                    string extension = Path.GetExtension(uri.AbsoluteUri).ToLower();
                    if (extension.StartsWith(".svc"))
                        componentName = "WCF";
                    else if (extension.StartsWith(".asmx"))
                        componentName = "ASMX";
                }

                if (componentName == "POCO" && HttpContext.Current != null)
                {
                    if (HttpContext.Current.CurrentHandler != null)
                    {
                        // ASP.NET script services wrap ASMX handlers in this type, matched by its
                        // lowercased full name.
                        if (HttpContext.Current.CurrentHandler.GetType().FullName.ToLower() == "system.web.script.services.scripthandlerfactory+handlerwrapper")
                            componentName = "ASMX";
                    }
                }
				//for DISC-931:  calling a servcice through callout created with cutom plugin
				if(componentName == "POCO" && ! string.IsNullOrEmpty(Signature.ComponentName))
					componentName = Signature.ComponentName;
                // Reached only without an exception; on failure ComponentName keeps whatever value
                // it had.
                ComponentName = componentName;
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("ex : {0}, st : {1}" , e.Message,e.StackTrace);
            }
        }

        /// <summary>
        /// This method is revamped to work in all circumstances. We are going to get the address of the external URL by
        /// 1) From the channel, by getting the value of its Via,.This works only in WCF
        /// 1) or from the Application (HTTPApplication) ' Request.
        /// </summary>
        [SecuritySafeCritical]
        private void ConstructUri()
        {
            // Only a resolved URI is cached; after a failed lookup each later call tries again.
            if (uri != null)
                return;

            try
            {
                object o = null;

                //around Aspire Release, DISC-428, we found that external URL was not getting constructed for the
                //target = System.ServiceModel.HttpChannelFactory, method name = OnCreateChannel.
                //Required to Create a channel if the destination URL is not found.
                //Shifted to av 4.3
                MethodInfo getServiceChannelMethod = Signature.ThisObject.GetType().GetMethod("GetServiceChannel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                // The method is looked up by name, public or not; objects without it go straight
                // to the request fallback.
                if (getServiceChannelMethod != null)
                {
                    object channel = null;
                    channel = getServiceChannelMethod.Invoke(Signature.ThisObject, null);

                    if (channel != null)
                    {
                        if (channel.GetType().GetProperty("Via", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                            != null)
                            o = channel.GetType().GetProperty("Via", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(channel, null);


                        // Via is used only when it is a Uri; any other value leaves uri null for
                        // the fallback below.
                        if (o != null)
                        {
                            if (o is Uri)
                            {
                                uri = o as Uri;
                            }
                        }
                    }
                }

                if (uri == null)
                {
                    object thisObj = Signature.ThisObject;

                    if (thisObj != null)
                    {
                        // Only a public Application property is found, and its value is used only
                        // if it is an HttpApplication.
                        PropertyInfo appProp = thisObj.GetType().GetProperty("Application");

                        if (appProp != null)
                        {
                            object val = appProp.GetGetMethod().Invoke(thisObj, null);

                            if (val != null)
                            {
                                HttpApplication app = val as HttpApplication;
                                if (app != null)
                                {
                                    if (app.Context != null)
                                    {
                                        HttpRequest req = app.Context.Request;
                                        if (req != null)
                                        {
                                            // Takes the URL of the request that this application
                                            // is serving.
                                            uri = req.Url;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Marks the call not external although the constructor set it external; an
                // exception before this point leaves it external.
                if (uri == null)
                    IsExternal = false;

            }
            catch (Exception e)
            {
                // Reflection or invocation failures are logged and leave uri unchanged, so callers
                // continue with their fallbacks.
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConstructUri in WebServiceConnBuilder : {0}" , e.Message);
            }
        }

    }
}
