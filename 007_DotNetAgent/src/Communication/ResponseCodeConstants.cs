/*
 * Integer codes carried in response maps and response objects: 1, 0 and 4 are basic states, the
 * 600s exporter outcomes, the 700s license states and the 900s agent-management codes, and the
 * CustomResponseCode region holds the negative values and 999999.
 */
namespace DotNetAgent.Communication
{
    public class ResponseCodeConstants
    {
        /// <summary>
        /// NORMAL is the value the monitoring protocol writes into its synthetic reply under
        /// response-code.
        /// </summary>
        public const int NORMAL = 1;

        public const int EMPTY = 0;

        public const int EXCEPTION = 4;

#region Exporter
        public const int INVALID_REQUEST_EXPORTER                   = 600;

        public const int CONFIG_UNAVAILABLE_EXPORTER                = 601;

        public const int TRANSACTION_DROPPED_EXPORTER               = 602;

        public const int TRANSACTION_SAMPLED_EXPORTER               = 603;
        #endregion        
        public const int LICENSE_OK = 700;

        public const int LICENSE_EXPIRED = 701;

        public const int LICENSE_INSTANCES_EXCEEDED = 702;

        public const int INSTANCE_ADD_FAILED = 703;

        public const int INSUFFICIENT_CREDITS = 704;

        public const int DELETE_AGENT = 900;

        public const int INVALID_AGENT = 901;

        public const int UNMANAGE_AGENT = 910;

        public const int MANAGE_AGENT = 911;

        public const int AGENT_CONFIG_UPDATED = 920;

        public const int LICENSE_KEY_CHANGED = 921;

        #region CustomResponseCode
        public const int NOT_CONNECTED = -1;

        public const int RESPONSE_OBJ_NULL = -2;

        public const int CONNECT_TO_SERVICE_NOT_TO_COLLECTOR = -3;

        public const int UNINSTALL_AGENT = -4;

        public const int AGENT_SHUTDOWN = 999999;
        #endregion
    }
}
