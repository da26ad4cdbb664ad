/*
 * Sets up agent-level managers and request filters from the current agent configuration, and
 * attaches an HTTP module when an intercepted HttpApplication.InitModulesCommon call comes in. The
 * constructor reads IAgentConfig through the agent's ConfigManager, so that manager must be ready
 * before construction. UrlFilter and ExceptionFilter are static, so the ReInitialize methods
 * affect every caller of those filters. CreateModule wraps the raw join-point payload in a
 * JointPointSignature and passes it to the single factory instance, but only when the method name
 * matches.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.Instrumenter;
using DotNetAgent.ThreadProfiling;
using DotNetAgent.Trackers.Exceptions;
using DotNetAgent.Transactions;
using DotNetAgent.Util;
using DotNetAgent.Util.Exceptions;
using WelreRel.DotNetAgent.Logging;
using System.Collections.Concurrent;
using System.Reflection;
using DotNetAgent.BasicTypes.Sequences;

namespace DotNetAgent
{
    public class DotNetAgentManager : IAgentManager
    {
        Agent dotNetAgent;

        public DotNetAgentManager(Agent dotNetAgent)
        {
            this.dotNetAgent = dotNetAgent;
            this.SeqeunceTrackManager = new SequenceTrackManager(dotNetAgent.ConfigManager.GetCurrentConfig<IAgentConfig>());
            this.ApplicationDataManager = new ApplicationDataManager(dotNetAgent.ConfigManager);
            UrlFilter.Initialize(dotNetAgent.ConfigManager.GetCurrentConfig<IAgentConfig>().TransactionSkipListening);
            ExceptionFilter.Initialize(dotNetAgent.ConfigManager.GetCurrentConfig<IAgentConfig>().ExceptionsIgnoreList);
        }

        public ISequenceTrackManager SeqeunceTrackManager { get; private set; }

        public IApplicationDataManager ApplicationDataManager { get; private set; }

        public void ReInitializeFilters(string filters)
        {
            UrlFilter.ReInitialize(filters);
        }

        public void ReInitializeExceptionFilters(string filters)
        {
            ExceptionFilter.ReInitialize(filters);
        }

        readonly CalteRioHttpModuleFactory factory = new CalteRioHttpModuleFactory();
        /// <summary>
        /// The match is exact and case-sensitive on the full name, so for any other method name
        /// CreateModule does nothing.
        /// </summary>
        bool CanCreateModule(IJointPointSignature jps)
        {
            if (jps.MethodName == "System.Web.HttpApplication.InitModulesCommon")
            {
                return true;
            }
            return false;
        }

        public void CreateModule(object data)
        {
            IJointPointSignature jointPointSignature = new JointPointSignature(data);
            if (CanCreateModule(jointPointSignature))
            {
                factory.CreateModule(jointPointSignature);
                AgentLogger.Instance.Log.InfoFormat("Module created.");
            }
        }
    }
}
