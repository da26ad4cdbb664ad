/*
 * Key strings for the maps the agent reads from and builds as collector replies; the monitoring
 * protocol, for one, stores its synthetic status under ResponseCode.
 */
namespace DotNetAgent.Communication
{
    public class HttpResponseConstants
    {
        public const string Result = "result";

        public const string Data = "data";

        public const string CollectorInfo = "collector-info";

        public const string Host = "host";

        public const string Port = "port";

        public const string InstanceInfo = "instance-info";

        /// <summary>
        /// ConfigInfo uses an underscore and Error a capital letter, unlike the other hyphenated
        /// lower-case keys, so lookups must use these exact spellings.
        /// </summary>
        public const string ConfigInfo = "config_info";

        public const string InstanceId = "instanceid";

        public const string ResponseCode = "response-code";

        public const string NoConnection = "no-connection";

        public const string Exception = "exception";

        public const string SkipAgent = "skip-agent";

        public const string Message = "message";

        public const string Error = "Error";

        public const string Action = "action";

        public const string AgentShutdown = "agent-shutdown";
    }
}
