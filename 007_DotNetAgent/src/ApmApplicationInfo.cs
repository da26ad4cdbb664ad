/*
 * Resolves the application's identity once, at construction, and exposes its fields as read-only
 * properties. ResolveIdentity asks an ApplicationNameResolver, built from the given config manager
 * and a new XmlConfigurationService, for the identity. A null or invalid result is replaced by one
 * named after the AppDomain, and any exception yields a default named UnknownApp. The resolved or
 * replacement identity is logged before it is returned. The properties read straight from the
 * stored identity, so their values do not change after construction.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;

namespace DotNetAgent
{
    using DotNetAgent.BasicTypes.Config;
    using DotNetAgent.Config;
    using DotNetAgent.BasicTypes.Communication;
    using System.Web;
    using WelreRel.DotNetAgent.Logging;
    using DotNetAgent.Util;
    public class ApmApplicationInfo
    {
        /// <summary>
        /// Never null after construction, because every path through ResolveIdentity returns either
        /// a resolved object or a new one.
        /// </summary>
        private readonly ApplicationIdentity _identity;

        public ApmApplicationInfo(IConfigurationManager configManager)
        {
            _identity = ResolveIdentity(configManager);
        }

        private ApplicationIdentity ResolveIdentity(IConfigurationManager configManager)
        {
            try
            {
                var configService = new XmlConfigurationService();
                var resolver = new ApplicationNameResolver(configManager, configService);
                var identity = resolver.ResolveApplicationIdentity();

                // The fallback takes its name from GetAppDomainName, or UnknownApp when that
                // returns null, and forces the type to DOTNET; the IIS and process fields stay
                // unset.
                if (identity == null || !identity.IsValid)
                {
                    AgentLogger.Instance.Log.Warn("Could not resolve application identity, using defaults");
                    identity = new ApplicationIdentity
                    {
                        ApplicationName = GeneralUtility.GetAppDomainName() ?? "UnknownApp",
                        ApplicationPath = AgentUtility.GetApplicationPath(),
                        ApplicationType = ApplicationType.DOTNET
                    };
                }

                LogResolvedIdentity(identity);
                return identity;
            }
            catch (Exception exception)
            {
                // This also catches failures in building the resolver or the fallback; the default
                // is returned without being logged as a resolved identity.
                AgentLogger.Instance.Log.ErrorFormat("Error resolving application identity: {0}", exception);
                return CreateDefaultIdentity();
            }
        }

        /// <summary>
        /// Differs from the fallback above only in that the name is always UnknownApp, never the
        /// AppDomain name.
        /// </summary>
        private ApplicationIdentity CreateDefaultIdentity()
        {
            return new ApplicationIdentity
            {
                ApplicationName = "UnknownApp",
                ApplicationPath = AgentUtility.GetApplicationPath(),
                ApplicationType = ApplicationType.DOTNET
            };
        }

        private void LogResolvedIdentity(ApplicationIdentity identity)
        {
            AgentLogger.Instance.Log.InfoFormat("Resolved Application Name: {0}", identity.ApplicationName);
            AgentLogger.Instance.Log.InfoFormat("Application Type: {0}", identity.ApplicationType);
            AgentLogger.Instance.Log.DebugFormat("Application Path: {0}", identity.ApplicationPath);

            // The IIS path and process-rule lines are written only when set, and only at Debug
            // level.
            if (!string.IsNullOrEmpty(identity.IISApplicationPath))
                AgentLogger.Instance.Log.DebugFormat("IIS Application Path: {0}", identity.IISApplicationPath);

            if (!string.IsNullOrEmpty(identity.ProcessRuleName))
                AgentLogger.Instance.Log.DebugFormat("Process Rule: {0}", identity.ProcessRuleName);
        }

        /// <summary>
        /// Each property reads through to the identity fixed at construction.
        /// </summary>
        public string ApplicationName => _identity.ApplicationName;
        public string ApplicationPath => _identity.ApplicationPath;
        public ApplicationType ApplicationType => _identity.ApplicationType;
        public string IISApplicationPath => _identity.IISApplicationPath;
        public string IISApplicationPool => _identity.IISApplicationPool;
        public string ProcessRuleName => _identity.ProcessRuleName;
        public string ProcessUID => _identity.ProcessUID;
    }
}
