/*
 * MVC request tracker variant that names the tracked method from a page model held in the
 * invoker's private _pageModel field.
 */
using System;
using System.Reflection;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Trackers.http
{
    public class PageRequestTracker : MvcRequestTracker
    {
        public PageRequestTracker(ITransactionTrackerState transactionTrackerState,
            IJointPointSignature signature, IMetricManager metricManager) : base(transactionTrackerState, signature, metricManager)
        {
        }

        /// <summary>
        /// Appends "On" plus the request's method type to the page model's string form: a model
        /// that prints as "App.IndexModel" with method type "POST" gives "App.IndexModel.OnPOST",
        /// and a null method type gives "OnGet". Without a transaction or HttpRequest, only the
        /// model's string form is returned. A missing field, a null model or an exception gives an
        /// empty string.
        /// </summary>
        protected override string GetMethodName()
        {
            try
            {
                if (Signature.ThisObject == null) return string.Empty;
                var thisObject = Signature.ThisObject;
                if (thisObject.GetType().GetField("_pageModel", BindingFlags.Instance | BindingFlags.NonPublic) != null)
                {
                    var methodValue = thisObject.GetType()
                        .GetField("_pageModel", BindingFlags.Instance | BindingFlags.NonPublic)
                        .GetValue(thisObject);
                    if (methodValue != null)
                    {
                        String onMethodName = string.Empty;
                        var transaction = this._transactionTrackerState as ITransaction;
                        if (transaction != null && transaction.TransactionMetaData.HttpRequest != null)
                        {
                            onMethodName = "On" + (transaction.TransactionMetaData.HttpRequest.MethodType ?? "Get");
                        }
                        return !string.IsNullOrEmpty(onMethodName) ? methodValue + "." + onMethodName : methodValue.ToString();
                    }
                }
            }
            catch (Exception pageLevelEx)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in GetMethodName: {0}", pageLevelEx);
            }
            return string.Empty;
        }
    }
}
