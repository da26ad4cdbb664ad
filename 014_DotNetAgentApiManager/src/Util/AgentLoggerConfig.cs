/*
 * Supplies logger settings for the API manager: a log folder named ApiLogs under the application
 * path, and the app domain's name as the application name. Both values are fixed when the object
 * is built.
 */
using WelreRel.DotNetAgent.BasicTypes.Logging;
using System.IO;
using DotNetAgent.Util;
using DotNetAgent.Api.Manager;
using DotNetAgent.Api.Manager.Util;

namespace DotNetAgent.Api.Manager.Util
{
    public class AgentLoggerConfig : ILoggerConfig
    {
        private static AgentLoggerConfig instance;

        public static AgentLoggerConfig Instance
        {
            get
            {
                // Creates the shared instance on first read; later reads return that same object.
                if (instance == null)
                {
                    instance = new AgentLoggerConfig();
                }
                return instance;
            }
        }

        public AgentLoggerConfig()
        {
			LogDefaultPath = GeneralUtility.AppPath + Path.DirectorySeparatorChar + "ApiLogs";
            ApplicationName = DotNetAgent.Util.GeneralUtility.GetAppDomainName();
        }

        public string LogDefaultPath
        {
            get;
            private set;
        }

        public string ApplicationName
        {
            get;
            private set;
        }
    }
}
