/*
 * Names an MVC or Web API action invocation as controller and action, reading both from the
 * invoker's arguments through reflection by public property name. GetFormattedMethodName relies on
 * GetMethodName and falls back to the raw signature name when that yields nothing, then adds the
 * recorded exception type. CreateHttpRequest is overridden to build no request.
 */
using System;
using System.Runtime.Remoting.Messaging;

using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using System.Text;
using System.Reflection;
using System.Web.Routing;
using System.Web;
using System.Collections.Generic;

using DotNetAgent.BasicTypes.Sequences;
namespace DotNetAgent.Trackers.http
{
    public class MvcRequestTracker : HttpRequestTracker
    {
        public MvcRequestTracker(ITransactionTrackerState transactionTrackerState, IJointPointSignature signature, IMetricManager metricManager)
            : base(transactionTrackerState, signature, metricManager)
        {
        }

        /// <summary>
        /// Empty, like the base version, so this tracker creates no request adaptor of its own.
        /// </summary>
        public override void CreateHttpRequest()
        {
        }

        /// <summary>
        /// Example: "Shop.Controllers.HomeController.Index()" normally, or the same text followed
        /// by " Error: System.InvalidOperationException" once an exception is recorded. An empty
        /// lookup falls back to Signature.MethodName.
        /// </summary>
        public override string GetFormattedMethodName()
        {
            StringBuilder b = new StringBuilder();
            string name = GetMethodName();
            if(string.IsNullOrEmpty(name))
                name = Signature.MethodName;
            b.Append(name);
            b.Append("()");
            if (Exception != null)
            {
                string error = Exception.ExceptionType;
                b.Append(" Error").Append(": ").Append(error);
            }            

            return b.ToString();
        }

        /// <summary>
        /// Returns "Controller.Action" or an empty string. With two arguments, the first is read as
        /// a controller context and the second as an action descriptor. With one argument, and only
        /// for the Web API action invoker method, both are read from that argument's
        /// ControllerContext and ActionDescriptor properties. Any missing piece or exception gives
        /// the empty string.
        /// </summary>
        protected virtual string GetMethodName() 
        {
            try
            {
                object controllerBase = null, actionDescriptorBase = null, controller = null, action = null;
               if (Signature.MethodArgs.Count == 2)
               {
                   if(Signature.MethodArgs[0].IsAlive)
                    controllerBase = Signature.MethodArgs[0].Target;
                   if(Signature.MethodArgs[1].IsAlive)
                    actionDescriptorBase = Signature.MethodArgs[1].Target;
               }
               else if (Signature.MethodName.ToLower().Equals("system.web.http.controllers.apicontrolleractioninvoker.invokeactionasync") && Signature.MethodArgs.Count == 1)
               {
                   object apiController = null;
                   if (Signature.MethodArgs[0].IsAlive)
                       apiController = Signature.MethodArgs[0].Target;
                   if (apiController != null)
                   {
                        // Each property is checked before it is read, so a type without it leaves
                        // the value null rather than throwing; only public instance properties are
                        // considered.
                        if (apiController.GetType().GetProperty("ControllerContext",BindingFlags.Instance|BindingFlags.Public) != null) 
                            controllerBase = apiController.GetType().GetProperty("ControllerContext", BindingFlags.Instance | BindingFlags.Public).GetValue(apiController, null);
                       if (apiController.GetType().GetProperty("ActionDescriptor", BindingFlags.Instance | BindingFlags.Public) != null) 
                           actionDescriptorBase = apiController.GetType().GetProperty("ActionDescriptor", BindingFlags.Instance | BindingFlags.Public).GetValue(apiController, null);
                   }
               }
                if (controllerBase != null && actionDescriptorBase != null)
                {
                    if (controllerBase.GetType().GetProperty("Controller", BindingFlags.Instance | BindingFlags.Public) != null) 
                        controller = controllerBase.GetType().GetProperty("Controller", BindingFlags.Instance | BindingFlags.Public).GetValue(controllerBase, null);
                    
                    if (actionDescriptorBase.GetType().GetProperty("ActionName", BindingFlags.Instance | BindingFlags.Public) != null) 
                        action = actionDescriptorBase.GetType().GetProperty("ActionName", BindingFlags.Instance | BindingFlags.Public).GetValue(actionDescriptorBase, null);

                    // The controller is appended as an object, so its ToString text is used. For a
                    // controller type without a ToString override that is the full type name,
                    // giving for example "Shop.Controllers.HomeController.Index".
                    if (controller != null && action != null)
                    {
                        StringBuilder builder = new StringBuilder();
                        builder.Append(controller).Append(".").Append(action);
                        return builder.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception occured while create Url for MVC. {0}", ex.Message);
            }

            return string.Empty;
        }

        private string GetRequestUrl()
        {
            string controller = string.Empty;
            string action = string.Empty;

            try
            {
                // From application context, we have to fetch controller and action name.
                object requestContextObject = null, routeDataObject = null;

                // Hack to solve object reference exception from Methodinvocationdata.
                if (System.Web.HttpContext.Current.CurrentHandler.GetType().GetProperty("RequestContext",BindingFlags.Instance|BindingFlags.Public) != null) 
                    requestContextObject = System.Web.HttpContext.Current.CurrentHandler.GetType().GetProperty("RequestContext", BindingFlags.Instance | BindingFlags.Public).GetValue(System.Web.HttpContext.Current.CurrentHandler, null);
                if (requestContextObject != null)
                {
                    if (requestContextObject.GetType().GetProperty("RouteData", BindingFlags.Instance | BindingFlags.Public) != null) 
                        routeDataObject = requestContextObject.GetType().GetProperty("RouteData", BindingFlags.Instance | BindingFlags.Public).GetValue(requestContextObject, null);
                }
                if (routeDataObject != null)
                {
                    if (routeDataObject.GetType().GetProperty("Values",BindingFlags.Instance|BindingFlags.Public) != null) 
                    {
                        IDictionary<string, object> valuesObject = routeDataObject.GetType().GetProperty("Values", BindingFlags.Instance | BindingFlags.Public).GetValue(routeDataObject, null) as IDictionary<string, object>;
                        if (valuesObject != null)
                        {
                            controller = valuesObject["controller"].ToString();
                            action = valuesObject["action"].ToString();
                        }
                    }
                }
               // Hack ends here

                string requestUrl = string.Empty ;
                if (!string.IsNullOrEmpty(controller) && !string.IsNullOrEmpty(action))
                {
                    requestUrl = string.Format("{0}/{1}", controller, action);
                }

                return requestUrl;
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception occured while create Url for MVC. {0}", ex.Message);
            }

            return string.Empty;
        }
    }
}
