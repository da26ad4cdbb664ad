/*
 * HTTP request tracker for Azure Functions that names the request after the function being run.
 * CreateHttpRequest uses reflection to read ExecutionContext.FunctionName from the context object
 * in the signature's first method argument. It falls back to the signature's method name when any
 * step yields null or throws.
 */
using System;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.Logging;
using System.Reflection;

namespace DotNetAgent.Trackers.http.Cloud
{
    public class AzureFunctionTracker : HttpRequestTracker
    {
        public AzureFunctionTracker(ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager)
            : base(transaction, signature, metricManager)
        {
        }

        public override void CreateHttpRequest()
        {
            try
            {
                object webJobsContext = null;
                // Target is read only while IsAlive reports the argument is still available;
                // otherwise the fallback name is used.
                if (Signature.MethodArgs[0].IsAlive) webJobsContext = Signature.MethodArgs[0].Target;

                if (webJobsContext != null)
                {

                    var executionContent = GetPropertyValue(webJobsContext, "ExecutionContext");
                    if (executionContent != null)
                    {
                        var functionName = GetPropertyValue(executionContent, "FunctionName");
                        if (functionName != null)
                        {
                            // The adaptor's other two arguments are left empty.
                            HttpRequest = new HttpRequestAdaptor(functionName.ToString(),string.Empty,string.Empty);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);
            }
            finally
            {
                // Runs after success, a missing property or an exception, so the method leaves an
                // adaptor in place unless constructing one throws.
                if (HttpRequest == null)
                {
                    HttpRequest = new HttpRequestAdaptor(Signature.MethodName,string.Empty, string.Empty);
                }
            }
        }

        protected object GetPropertyValue(object obj, string propertyName)
        {
            object propertyValue = null;

            // Only public instance properties are found; a missing one gives null, and a null obj
            // throws.
            if (obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance) != null)
            {
                propertyValue = obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance).GetValue(obj, null);
            } 
            return propertyValue;
        }

    }

}
