/*
 * Hooks the agent into AppDomain lifecycle events and records ASP.NET HttpRuntime state that can
 * only be reached through reflection. Init stores the agent service and agent and logs the hosting
 * init exception and runtime fields. It then subscribes FirstChanceException when the agent config
 * enables it, and always subscribes UnhandledException, DomainUnload and ProcessExit. An unhandled
 * exception is wrapped in an ExceptionModel and sent through the stored service. The unload and
 * exit handlers only log the shutdown reason, plus the runtime fields when an init exception
 * exists. Every handler catches its own errors, so none of them throws back into the runtime's
 * event dispatch.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;
using System.ServiceModel.Discovery;
using System.ServiceModel.Diagnostics;
using System.ServiceModel.Configuration;
using System.Web;
using System.Web.Hosting;
using System.Net.NetworkInformation;
using System.Windows;
using DotNetAgent.Util;
using DotNetAgent.Util.Exceptions;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Instrumenter;
using Instrumenter;
using WelreRel.DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Services;
using System.Runtime.CompilerServices;
using System.ServiceModel.Security;
using DotNetAgent.Config;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Web.SessionState;

namespace DotNetAgent
{
	/// <summary>
    /// This module handles the AppDomainUnLoad, ProcessExit and UnhandledException events
    /// and send the appropriate datas to the server
    /// </summary>
    public class CalteRioAppDomainModule
    {
		/// <summary>
		/// Per-thread reentry flag: an exception thrown inside the first-chance handler raises
		/// FirstChanceException again on the same thread, and this flag makes that nested call
		/// return at once instead of recursing without end.
		/// </summary>
		[ThreadStatic]
		private static bool _inFirstChanceHandler;

		/// <summary>
		/// Both are set by Init before any handler is subscribed; CurrentDomain_UnhandledException
		/// sends through this service with this agent.
		/// </summary>
		IAgentService agentService = null;
        IAgent agent = null;
        
        /// <summary>
        /// Does no setup; nothing is subscribed until Init is called.
        /// </summary>
        public CalteRioAppDomainModule()
        {

        }

        /// <summary>
        /// Stores the Agent Service object
        /// </summary>
        /// <param name="agentService">IAgentService</param>
        /// <param name="agent">IAgent</param>
        [SecuritySafeCritical]
        public void Init(IAgentService agentService, IAgent agent)
        {
            this.agentService = agentService;
            this.agent = agent;

			// Log the hidden HttpRuntime init/shutdown state as early as possible.
			try
			{
				// Read before any subscription; a reflection failure here is caught and logged, so
				// the event hooks below are still attached.
				Exception hostingInitException = GetHostingInitException();
				if (hostingInitException != null)
				{
					AgentLogger.Instance.Log.ErrorFormat("[HostingInitFailure] {0}", hostingInitException.ToString());
				}
				else
				{
					AgentLogger.Instance.Log.Warn("The HostingInitFailure exception is null");
				}
			}
			catch (Exception ex)
			{
				AgentLogger.Instance.Log.CriticalErrorFormat("Error fetching the Hosting-Init failure exception: {0}", ex.ToString());
			}

			try
			{
				// Each dump method catches its own reflection errors, so a failure in the first
				// still lets the second run.
				LogHttpRuntimeInternals();
				LogHttpRuntimeSecondaryFields();
			}
			catch (Exception reflEx)
			{
				AgentLogger.Instance.Log.CriticalErrorFormat("Error Logging properties of appdomain: {0}", reflEx.ToString());
			}

			// FirstChanceException fires for every thrown exception, handled or not, so it is
			// attached only when the config flag is true.
			bool firstChanceExceptionEnabled = Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().FirstChanceExceptionEnabled;

			if (firstChanceExceptionEnabled)
			{
				AppDomain.CurrentDomain.FirstChanceException += new EventHandler<FirstChanceExceptionEventArgs>(CurrentDomain_FirstChanceException);
				AgentLogger.Instance.Log.Info("[AppDomain] Subscribed to FirstChanceException for instrumentation failure detection.");
			}
			else
			{
				AgentLogger.Instance.Log.Info("[AppDomain] FirstChanceException subscription is disabled via config.");
			}

			// Attached whatever the flag says, so unhandled exceptions, unload and exit are always
			// observed after Init.
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
			AppDomain.CurrentDomain.DomainUnload += new EventHandler(CurrentDomain_DomainUnload);
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
			AgentLogger.Instance.Log.Info("[AppDomain] Subscribed to the AppDomain CallBack events :UnhandledException, DomainUnload and ProcessExit ");
		}

        /// <summary>
        /// Logs the shutdown reason whenever the DomainUnload event fires
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [SecuritySafeCritical]
        private void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            try
            {
                // Nothing is logged when the agent is disabled or has no AgentManager yet.
                if (false == Agent.Instance.IsAgentEnabled || Agent.Instance.AgentManager == null)
                {
                    return;
                }

                // Builds one warning line; for a hosted domain named Site1 it reads [DomainUnload]
                // AppDomain 'Site1' is unloading. ShutdownReason: followed by the reason and a
                // period.
                string processName = "[DomainUnload] AppDomain '" + AppDomain.CurrentDomain.FriendlyName + "' is unloading. ";

                // ShutdownReason is appended only when ASP.NET hosts this domain.
                if (HostingEnvironment.IsHosted)
                {
                    string reasonText = HostingEnvironment.ShutdownReason.ToString();
                    processName += string.Format("ShutdownReason: {0}.", reasonText);
                }

                // Log safe hosting-runtime info
                if (HostingEnvironment.IsHosted)
                {
                    var shutdownReason = HostingEnvironment.ShutdownReason;
                    // The null-conditional read yields a null message when the field lookup
                    // returns nothing, so the warning still prints the reason on its own.
                    var shutDownMessage = typeof(HttpRuntime).GetField("_shutDownMessage",System.Reflection.BindingFlags.NonPublic)?.GetValue(null) as string;

                    AgentLogger.Instance.Log.WarnFormat("ShutdownReasoning: {0}, Message: {1}",shutdownReason.ToString(),shutDownMessage);
                }

                // The combined line is written only when the logger reports logging enabled.
                if (AgentLogger.Instance.IsLogEnabled)
                    (AgentLogger.Instance.Log).Warn(processName);

                // Log the hidden HttpRuntime init/shutdown/exception state.
                try
                {
                    // The runtime field dumps run only when an init exception is found; otherwise
                    // a single warning records that it is absent.
                    Exception hostingInitException = GetHostingInitException();
                    if (hostingInitException != null)
                    {
						AgentLogger.Instance.Log.ErrorFormat("[HostingInitFailure] in AppDomainUnLoad {0}", hostingInitException.ToString());
						LogHttpRuntimeInternals();
						LogHttpRuntimeSecondaryFields();
                    }
                    else
                    {
						AgentLogger.Instance.Log.Warn("The HostingInitFailure exception is null in AppDomainUnLoad");
                    }
                }
                catch (Exception ex)
                {
					AgentLogger.Instance.Log.CriticalErrorFormat("Error fetching the Hosting-Init failure exception in AppDomainUnLoad: {0}", ex.ToString());
                }
            }
            catch (Exception exception)
            {
                // Errors anywhere in the handler end here and are not rethrown into the unload;
                // they are written only when the logger reports IsFatalEnabled.
                if (AgentLogger.Instance.Log.IsFatalEnabled)
                {
                    AgentLogger.Instance.Log.ErrorFormat("DomainUnload handler exception: {0}", exception.Message);
                    AgentLogger.Instance.Log.ErrorFormat("StackTrace: {0}", exception.StackTrace);
                }
            }
        }

        /// <summary>
        /// Logs the shutdown reason whenever the ProcessExit event fires
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [SecuritySafeCritical]
        private void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            try
            {
                if (false == Agent.Instance.IsAgentEnabled || Agent.Instance.AgentManager == null)
                {
                    return;
                }

                // Follows the same sequence as the unload handler, but without the separate
                // _shutDownMessage read.
                string processName = "[ProcessExit] Process is exiting. AppDomain: '" + AppDomain.CurrentDomain.FriendlyName + "'. ";

                if (HostingEnvironment.IsHosted)
                {
                    string reasonText = HostingEnvironment.ShutdownReason.ToString();
                    processName += string.Format("ShutdownReason: {0}.", reasonText);
                }

                if (AgentLogger.Instance.IsLogEnabled)
                    (AgentLogger.Instance.Log).Warn(processName);

                // Log the hidden HttpRuntime init failure so we can see exactly
                // why the runtime is in a failed state at ProcessExit.
                try
                {
                    Exception hostingInitException = GetHostingInitException();
                    if (hostingInitException != null)
                    {
                        AgentLogger.Instance.Log.ErrorFormat("[HostingInitFailure] in ProcessExit {0}", hostingInitException.ToString());
                        LogHttpRuntimeInternals();
						LogHttpRuntimeSecondaryFields();
                    }
                    else
                    {
                        AgentLogger.Instance.Log.Warn("The HostingInitFailure exception is null in ProcessExit");
                    }
                }
                catch (Exception ex)
                {
                    AgentLogger.Instance.Log.CriticalErrorFormat("Error fetching the Hosting-Init failure exception in ProcessExit: {0}", ex.ToString());
                }
            }
            catch (Exception exception)
            {
                if (AgentLogger.Instance.Log.IsFatalEnabled)
                {
                    AgentLogger.Instance.Log.ErrorFormat("ProcessExit handler exception: {0}", exception.Message);
                    AgentLogger.Instance.Log.ErrorFormat("StackTrace: {0}", exception.StackTrace);
                }
            }
        }

		/// <summary>
		/// Runs for every first-chance exception while subscribed, with no agent-enabled check;
		/// each exception is passed to InstrumentationFailureDetector.Observe before an
		/// ExceptionModel is built from it.
		/// </summary>
		private void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
		{
			if (_inFirstChanceHandler)
			{
				return;
			}

			// Set before any work and cleared in the finally block, so the flag is reset even when
			// the inner catch itself throws.
			_inFirstChanceHandler = true;

			try
			{
				try
				{
					Exception innerException = e.Exception;

					if (innerException != null)
					{
						InstrumentationFailureDetector.Observe(innerException);

						ExceptionModel agentException = new ExceptionModel(innerException, true);
					}
				}
				catch (Exception ae)
				{
					// Handler errors are swallowed here, so the exception being thrown continues
					// on its normal path.
					if (AgentLogger.Instance.Log.IsFatalEnabled)
					{
						AgentLogger.Instance.Log.ErrorFormat("Error event exception: {0}", ae.Message);
						AgentLogger.Instance.Log.ErrorFormat("st: {0}", ae.StackTrace.ToString());
					}
				}
			}
			finally
			{
				// Cleared so that the next exception on this thread is observed again.
				_inFirstChanceHandler = false;
			}
		}

		/// <summary>
        /// sends Exception to the server whenever the UnhandledExceptions event fires
        /// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">Exception Event.</param>
		[SecuritySafeCritical]
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // The same two guards as the unload handler, checked separately.
                if (!Agent.Instance.IsAgentEnabled)
                {
                    return;
                }

                if (Agent.Instance.AgentManager == null)
                {
                    return;
                }

                // ExceptionObject can hold an object that is not an Exception; the cast then gives
                // null, and nothing is logged or sent.
                Exception exception = e.ExceptionObject as Exception;

                if (exception != null)
                {
                    if (AgentLogger.Instance.IsLogEnabled)
                        AgentLogger.Instance.Log.CriticalErrorFormat("Exception captured.An Error occured in CurrentDomain {0}", exception.Message);
                    ExceptionModel exceptionModel = new ExceptionModel(exception, true);
                    // Sends with the service and agent stored by Init.
                    agentService.SendException(exceptionModel, agent);
                }
            }
            catch (Exception exception)
            {
                if (AgentLogger.Instance.Log.IsFatalEnabled)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Error event exception: {0}", exception.Message);
                    AgentLogger.Instance.Log.ErrorFormat("st: {0}", exception.StackTrace.ToString());
                }
            }
        }

        /// <summary>
        /// Reads the HttpRuntime initialization exception, via the InitializationException
        /// property or, when that is missing, the _initializationError field.
        /// </summary>
        private Exception GetHostingInitException()
        {
            // Returns null when neither member is found or its value is not an Exception; every
            // caller treats null as no recorded failure.
            Exception exception = null;

            var type = typeof(HttpRuntime);
            // This is a static property, so GetValue takes null as its target.
            var initializationException = type.GetProperty("InitializationException", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

            if (initializationException != null)
            {
                exception = initializationException.GetValue(null) as Exception;
            }
            else
            {
                // Used only when the property is absent; a missing field gives a null result
                // rather than an error.
                var initErrorField = type.GetField("_initializationError", System.Reflection.BindingFlags.NonPublic);
                exception = (initErrorField != null) ? initErrorField.GetValue(null) as Exception : null;
            }

            return exception;
        }

		/// <summary>
		/// Reads the HttpRuntime instance fields that encode the internal startup/shutdown state.
		/// </summary>
		private void LogHttpRuntimeInternals()
		{
			try
			{
				Type httpRuntimeType = typeof(HttpRuntime);
				// The static _theRuntime field holds the HttpRuntime object whose instance fields
				// are read below; a missing field or a null value ends the dump with one warning.
				System.Reflection.FieldInfo theRuntimeField = httpRuntimeType.GetField("_theRuntime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
				object theRuntime = theRuntimeField != null ? theRuntimeField.GetValue(null) : null;

				if (theRuntime == null)
				{
					AgentLogger.Instance.Log.Warn("HttpRuntime instance (_theRuntime) is null");
					return;
				}

				// Looks up one non-public instance field on that object; a missing field gives
				// null, so one absent field does not stop the others from being read.
				object GetRtField(string name)
				{
					System.Reflection.FieldInfo field = httpRuntimeType.GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
					return field != null ? field.GetValue(theRuntime) : null;
				}

				var initializationError = GetRtField("_initializationError") as Exception;
				// The as bool? cast unboxes a stored bool; a missing field or a value of another
				// type gives null.
				var hostingInitFailed = GetRtField("_hostingInitFailed") as bool?;
				var shutdownReason = GetRtField("_shutdownReason");
				var shutDownMessage = GetRtField("_shutDownMessage") as string;
				var shutDownStack = GetRtField("_shutDownStack") as string;
				var firstRequestCompleted = GetRtField("_firstRequestCompleted") as bool?;

				AgentLogger.Instance.Log.InfoFormat("[HttpRuntime Diagnostics]");

				// Only the init error is logged at Error level; the remaining fields go out at
				// Info.
				if (initializationError != null)
					AgentLogger.Instance.Log.ErrorFormat("_initializationError: {0}", initializationError.ToString());
				else
					AgentLogger.Instance.Log.Info("_initializationError: null");

				// Each line prints the literal null when a value is absent, so every field name
				// appears once per dump; for example, a failed hosting init would read
				// _hostingInitFailed: True.
				AgentLogger.Instance.Log.InfoFormat("_hostingInitFailed: {0}", hostingInitFailed?.ToString() ?? "null");
				AgentLogger.Instance.Log.InfoFormat("_shutdownReason: {0}", shutdownReason?.ToString() ?? "null");
				AgentLogger.Instance.Log.InfoFormat("_shutDownMessage: {0}", shutDownMessage ?? "null");
				AgentLogger.Instance.Log.InfoFormat("_shutDownStack: {0}", shutDownStack ?? "null");
				AgentLogger.Instance.Log.InfoFormat("_firstRequestCompleted: {0}", firstRequestCompleted?.ToString() ?? "null");
			}
			catch (Exception ex)
			{
				// Reflection errors are logged here instead of escaping to the event handler that
				// called this method.
				AgentLogger.Instance.Log.CriticalErrorFormat(
					"Error reading HttpRuntime internal fields via reflection: {0}", ex.ToString());
			}
		}

		/// <summary>
		/// Reads additional HttpRuntime instance fields (_isOnUNCShare, _appDomainAppPath,
		/// _appDomainAppId, _appDomainAppVPath, _appDomainId, _activeRequestCount,
		/// _trustLevel, _wpUserId).
		/// </summary>
		private void LogHttpRuntimeSecondaryFields()
		{
			try
			{
				Type httpRuntimeType = typeof(HttpRuntime);
				// Same instance lookup as in LogHttpRuntimeInternals, repeated so this method can
				// run on its own.
				System.Reflection.FieldInfo theRuntimeField = httpRuntimeType.GetField("_theRuntime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
				object theRuntime = theRuntimeField != null ? theRuntimeField.GetValue(null) : null;

				if (theRuntime == null)
				{
					AgentLogger.Instance.Log.Warn("HttpRuntime instance (_theRuntime) is null (secondary fields)");
					return;
				}

				object GetRt(string name)
				{
					System.Reflection.FieldInfo field = httpRuntimeType.GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
					return field != null ? field.GetValue(theRuntime) : null;
				}

				var isOnUNCShare = GetRt("_isOnUNCShare") as bool?;
				var appDomainAppPath = GetRt("_appDomainAppPath") as string;
				var appDomainAppId = GetRt("_appDomainAppId") as string;
				// Kept as object and printed through ToString, since it is not cast to string.
				var appDomainAppVPath = GetRt("_appDomainAppVPath");
				var appDomainId = GetRt("_appDomainId") as string;
				// Also kept as object, so whatever type the field holds is printed through
				// ToString.
				var activeRequestCount = GetRt("_activeRequestCount");
				var trustLevel = GetRt("_trustLevel") as string;
				var wpUserId = GetRt("_wpUserId") as string;

				AgentLogger.Instance.Log.InfoFormat("[HttpRuntime Secondary Fields]");
				AgentLogger.Instance.Log.InfoFormat("_isOnUNCShare: {0}", isOnUNCShare?.ToString() ?? "null");
				AgentLogger.Instance.Log.InfoFormat("_appDomainAppPath: {0}", appDomainAppPath ?? "null");
				AgentLogger.Instance.Log.InfoFormat("_appDomainAppId: {0}", appDomainAppId ?? "null");
				AgentLogger.Instance.Log.InfoFormat("_appDomainAppVPath: {0}", appDomainAppVPath?.ToString() ?? "null");
				AgentLogger.Instance.Log.InfoFormat("_appDomainId: {0}", appDomainId ?? "null");
				AgentLogger.Instance.Log.InfoFormat("_activeRequestCount: {0}", activeRequestCount?.ToString() ?? "null");
				AgentLogger.Instance.Log.InfoFormat("_trustLevel: {0}", trustLevel?.ToString() ?? "null");
				AgentLogger.Instance.Log.InfoFormat("_wpUserId: {0}", wpUserId?.ToString() ?? "null");
			}
			catch (Exception ex)
			{
				// A caught error stops only this dump, not the caller.
				AgentLogger.Instance.Log.CriticalErrorFormat(
					"Error reading HttpRuntime secondary fields via reflection: {0}", ex.ToString());
			}
		}
    }
}
