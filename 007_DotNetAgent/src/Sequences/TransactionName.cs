/*
 * Builds and holds a transaction's display name and decides whether later renames are accepted.
 * The constructor picks a prefix from the transaction type and config, then processes the given
 * name. TrySet reprocesses a new name only when its priority allows. Processing may normalize the
 * name, trims leading slashes, lowercases it and may prepend the upper-case HTTP method, while the
 * unprocessed input is kept as the original name. PrefixedTransactionName joins the namespace, the
 * prefix and the lowercased name.
 */
using System;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Http;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Trackers;

namespace DotNetAgent.Sequences
{
    public class TransactionName : ITransactionName
    {
      
        /// <summary>
        /// Example with normalization off: "/Home/Index" on a GET request that allows method
        /// prepending becomes "GET - home/index", so this returns "transaction/http/get -
        /// home/index".
        /// </summary>
        public string PrefixedTransactionName
        {
            get 
            {
                return string.Format("{0}/{1}/{2}", transactionNameSpace, transactionPrefix, _transactionName.ToLower());
            }
        }

        public string OriginalTransactionName {
            get {
                return originalName;
            }
        }

        public string RawTransactionName 
        {
            get
            {
                return _transactionName;
            }
        }

        const string transactionNameSpace = "transaction";

        string originalName;

        private string transactionPrefix = "http";
        /// <summary>
        /// Fetched once in the constructor and reused by every later SetSequenceName call.
        /// </summary>
        private IAgentConfig agentConfig = null;
        private IHttpRequest _httpRequest = null;
        private string _transactionName;
        private TransactionNamePriority _highestPriority;

        public TransactionName(IHttpRequest httpRequest, TransactionType transactionType, string transactionName)
        {
            _httpRequest = httpRequest;
            agentConfig =
               DotNetAgent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>();

            // Based on the type of the event, specify the transaction prefix
            switch (transactionType)
            {
                case TransactionType.Web:
                    transactionPrefix = "http";
                    break;
                // Background work is labelled "bckgrnd" when the BackgroundTransaction setting is
                // on, else "non-http"; any other type keeps the "http" default.
                case TransactionType.BackGround:
                    var cfgMgr = DotNetAgent.Instance.ConfigManager;
                    bool backgroundTransaction = cfgMgr.GetCurrentConfig<IBackgroundTransactionConfig>().BackgroundTransaction;
                    if (!backgroundTransaction)
                        transactionPrefix = "non-http";
                    else
                        transactionPrefix = "bckgrnd";

                    break;
            }

            SetSequenceName(transactionName);
            // Set after SetSequenceName, so the name given to the constructor counts as Framework
            // priority.
            _highestPriority = TransactionNamePriority.Framework;
        }

        public void TrySet(string transactionName, TransactionNamePriority transactionPriority)
        {
            if (ChangeName(transactionPriority))
            {
                SetSequenceName(transactionName);
                _highestPriority = transactionPriority;
            }
        }

        /// <summary>
        /// Custom names always win, even over an earlier custom name. Other sources must rank
        /// strictly higher, so a second MVC name after an MVC one is ignored. An empty current name
        /// accepts any priority. The comparison relies on the enum's numeric order.
        /// </summary>
        private bool ChangeName(TransactionNamePriority newPriority)
        {
            if (newPriority == TransactionNamePriority.CustomTransactionName ||
                newPriority > _highestPriority || string.IsNullOrEmpty(_transactionName))
                return true;
            return false;
        }

        // The url of the sequence does not always get populated in this 
        // first run. Actually it is supposed to be populate in a second attempt
        private void SetSequenceName(string transactionName)
        {
            originalName = transactionName;
            _transactionName = transactionName;
            if (agentConfig.NormalizeSeqInAppThread)
            {
                NormalizeTransactionName();
            }
            if (agentConfig.UseRequestUrlEnabled)
            {
                string hostInfo = GetHostInfo();
                _transactionName = string.Format("{0}{1}", hostInfo, _transactionName);
            }

            // TrimStart removes every leading slash, so "//api/x" becomes "api/x". The name is
            // lowercased before the method is prepended, so only the method stays upper case.
            _transactionName = _transactionName.TrimStart(new char[] { '/' }).ToLower();

            if (_httpRequest != null)
            {
                if (_httpRequest.CanPrependMethodType)
                    _transactionName = string.Format("{0} - {1}", _httpRequest.MethodType.ToUpper(), _transactionName);
            }

            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat("The uri is {0}", _transactionName);
        }

        public void NormalizeTransactionName()
        {
            _transactionName = SequenceNameNormalizer.Normalize(_transactionName, DotNetAgent.Instance.ConfigManager);
        }

        private string GetHostInfo()
        {
            string hostInfo = string.Empty;
            try
            {
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
            return hostInfo;
        }

    }
}
