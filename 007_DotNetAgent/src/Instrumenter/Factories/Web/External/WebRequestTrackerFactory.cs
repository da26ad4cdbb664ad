/*
 * Tracks calls identified by method name through one WebRequestTracker type. These include
 * WebRequest.Create, OWIN and OAuth authentication requests, Redis command sends and WebClient
 * uploads. InvokeTracker checks the agent and the current transaction, then builds a signature
 * with no instance and an empty class name. StartSequence attaches the connection builder that the
 * nested ConnectionInfoBuilderFactory selects from the lowercased method name. FinishTracker later
 * passes the returned object to FinishTrackerFactory.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.Components;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Trackers.http.External;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System;
using DotNetAgent.Transactions;
using System.Security;

namespace DotNetAgent.Instrumenter.Factories.Web.External
{
    [SecuritySafeCritical]
    public class WebRequestTrackerFactory
    {

        /// <summary>
        /// Only param1 is recorded, as paraObjects[0]. The instance is null and the class name
        /// empty, so everything else in the signature comes from methodName and context.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object param1, object param2, object methodName, object context)
        {
            object tracker = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled)
                    return null;

                ITransaction transaction = TransactionService.GetCurrentTransaction();
                if (transaction == null)
                {
                    return null;
                }
                if (transaction.TransactionMetaData.IsDropped)
                {
                    return null;
                }

                IJointPointSignature jointPointSignature = new JointPointSignature(
                    thisObj: null, methodName: methodName.ToString(), className: string.Empty, context: context.ToString(), paraObjects: new[] { param1 });

                tracker = StartSequence(transaction, jointPointSignature);
            }
            catch (Exception e)
            {
                // Logged with stack trace and swallowed; the caller then receives null.
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{1}", e.Message, e.StackTrace.ToString());
            }
            return tracker;
        }

        /// <summary>
        /// Finish errors are logged by message only and not rethrown.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker(object tracker, object methodName)
        {
            try
            {
                FinishTrackerFactory.FinishTracker(tracker, methodName);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.Error("EX : " + ex.Message);
            }
        }

        [SecuritySafeCritical]
        private class ConnectionInfoBuilderFactory
        {
            /// <summary>
            /// Matching is on the full lowercased method name, so "System.Net.WebRequest.Create"
            /// selects WebRequestConnBuilder. A name not listed yields null, which StartSequence
            /// then sets on the tracker as its builder.
            /// </summary>
            public static IConnectionInfoBuilder GetConnectionInfoBuilder(IJointPointSignature jointPointSignature)
            {
                IConnectionInfoBuilder connectionInfoBuilder = null;
                switch (jointPointSignature.MethodName.ToLower())
                {
                    case "system.net.webrequest.create":
                        connectionInfoBuilder = new WebRequestConnBuilder(jointPointSignature);
                        break;
                    case "microsoft.owin.security.authenticationmanager.challenge":
                    case "microsoft.web.webpages.oauth.oauthwebsecurity.requestauthentication":
                        connectionInfoBuilder = new AuthenticateConnBuilder(jointPointSignature);
                        break;

                    // Both Redis client entry points share RedisConnBuilder, the same builder that
                    // RedisTrackerFactory uses.
                    case "servicestack.redis.redisnativeclient.sendcommand":
                    case "stackexchange.redis.connectionmultiplexer.executesyncimpl":
                        connectionInfoBuilder = new RedisConnBuilder(jointPointSignature);
                        break;
                    case "system.net.webclient.uploadfile":
                    case "system.net.webclient.uploaddata":
                        connectionInfoBuilder = new WebClientConnBuilder(jointPointSignature);
                        break;

                }
                return connectionInfoBuilder;
            }
        }

        /// <summary>
        /// Builds the tracker for the transaction and attaches the builder chosen by method name,
        /// returning the tracker as an object to InvokeTracker.
        /// </summary>
        [SecuritySafeCritical]
        private static object StartSequence(ITransaction transaction, IJointPointSignature jointPointSignature)
        {
            WebRequestTracker tracker = new WebRequestTracker(transaction as ITransactionTrackerState, jointPointSignature, null);
            tracker.SetConnectionInfoBuilder(ConnectionInfoBuilderFactory.GetConnectionInfoBuilder(jointPointSignature));

            if (tracker == null)
            {
                AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
                return null;
            }

            return tracker;
        }
    }
}
