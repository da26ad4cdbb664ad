using System;
using System.Collections;
using System.Collections.Generic;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Helpers of the exporter mode (the default): the per-transaction registration with the local
    /// exporter and the application block of what is sent to it.
    /// </summary>
    public static class ExporterUtility
    {
        /// <summary>
        /// Registers the transaction's name with the exporter over the agent's cached connect
        /// payload. When the exporter answers with a normalised name ("normalised.txn.name") the
        /// transaction takes it. The transaction counts as connected afterwards either way, so it
        /// is registered once.
        /// </summary>
        public static void SendConnectInfoToExporter(IAgent agent, ITransaction transaction)
        {
            if (agent == null || transaction == null)
                return;
            try
            {
                ITransactionName name = transaction.TransactionMetaData.TransactionName;
                if (agent.TraceProcessorService != null)
                {
                    Hashtable response = agent.TraceProcessorService.ConnectToExporter(name == null ? string.Empty : name.RawTransactionName) as Hashtable;
                    string normalised = response == null ? null : response[BasicTypesConstants.NORMALISED_TXN_NAME] as string;
                    if (name != null && !string.IsNullOrEmpty(normalised))
                        name.SetNormalizedTransactionName(normalised);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exporter connect for transaction failed. {0}", e.ToString());
            }
            transaction.IsConnectedToExporter = true;
        }

        /// <summary>
        /// Fills the "application_info" block: application type and name, and the instance id once
        /// the agent has one.
        /// </summary>
        public static void FillApplicationInfoMap(Dictionary<string, object> applicationInfoMap)
        {
            IAgent agent = Agent.Instance;
            applicationInfoMap[BasicTypesConstants.ALLTRACE_APPLICATION_TYPE] = agent.ApplicationType.ToString();
            applicationInfoMap[BasicTypesConstants.ALLTRACE_APPLICATION_NAME] = agent.ApplicationName;
            if (!string.IsNullOrEmpty(agent.InstanceId))
                applicationInfoMap[Metrics.MetricConstants.INSTANCE_ID] = agent.InstanceId;
        }
    }
}
