/*
 * Names the server-side component of an ASP.NET request from the type of the current handler.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using System.Web;

namespace DotNetAgent.Trackers.ConnectionBuilders
{    
    public class HttpRequestConnBuilder : ConnectionInfoBuilder
    {
        public HttpRequestConnBuilder(BasicTypes.IJointPointSignature signature)
            : base(signature)
        {
        }

        public override void BuildComponent()
        {
            try
            {
                string componentName = "HANDLE_REQUEST";  // No I18N
                // Handler type names are lower-cased and matched as substrings for pages and asp.
                // types, while the script handler wrapper must match exactly. With no context or
                // no handler, the name is HANDLE_REQUEST.
                if (HttpContext.Current != null && HttpContext.Current.CurrentHandler != null)
                {
                    string handlerName = HttpContext.Current.CurrentHandler.GetType().FullName.ToLower();

                    if (handlerName.Contains("system.web.ui.page") ||       // No I18N
                        handlerName.Contains("asp.") ||                      // No I18N
                        handlerName.Contains("system.web.handlers.transferrequesthandler")) // No I18N
                        componentName = "ASPX";  // No I18N
                    else if (handlerName == "system.web.script.services.scripthandlerfactory+handlerwrapper") // No I18N
                    {
                        componentName = "ASMX";  // No I18N
                    }
                }
                ComponentName = componentName;
            }
            catch (Exception ex)
            {
                // On an exception, ComponentName keeps the value the constructor took from the
                // signature.
                AgentLogger.Instance.Log.ErrorFormat("Exception occured while creating web component {0} ", ex.Message);
            }
        }
    }
}
