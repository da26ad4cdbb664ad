/*
 * Builds and holds a transaction's name. The constructor picks a prefix from the transaction type
 * and config, then SetSequenceName optionally normalizes the name, prepends host and port, trims
 * leading slashes, lowercases it and may prepend the HTTP method. TrySet replaces the name only
 * when the new priority allows it, and PrefixedTransactionName joins namespace, prefix and name
 * into one path.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Http;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Trackers;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Web;

namespace DotNetAgent.Transactions
{
    public class TransactionName : ITransactionName
    {
        private string _transactionName;
        private TransactionNamePriority _highestPriority;
        /// <summary>
        /// Stays "http" for any transaction type other than Web and BackGround, since the switch
        /// has no default case.
        /// </summary>
        private string transactionPrefix = "http";
        private IAgentConfig agentConfig = null;
        private IHttpRequest _httpRequest = null;

        const string transactionNameSpace = "transaction";

        private string originalName;

        public string PrefixedTransactionName
        {
            get
            {
                // Lowercased again because SetNormalizedTransactionName stores names unaltered.
                // For example, prefix "http" and name "GET - home/index" give
                // "transaction/http/get - home/index".
                return string.Format("{0}/{1}/{2}",transactionNameSpace, transactionPrefix, _transactionName.ToLower());
            }
        }

        public string OriginalTransactionName
        {
            get
            {
                // The name exactly as last passed to SetSequenceName, before normalization, host
                // prefix, lowercasing or method prefix.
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

        public TransactionName(IHttpRequest httpRequest, TransactionType transactionType, string transactionName)
        {
        	_httpRequest = httpRequest;
            agentConfig = Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>();
            switch (transactionType)
            {
                case TransactionType.Web:
                    transactionPrefix = "http";
                    break;
                case TransactionType.BackGround:
                    IConfigurationManager configManager = Agent.Instance.ConfigManager;
                    // With background transactions disabled, the prefix is "non-http" rather than
                    // "bckgrnd".
                    bool isBackGroundTransactionEnabled = configManager.GetCurrentConfig<IBackgroundTransactionConfig>().BackgroundTransaction;
                    if (!isBackGroundTransactionEnabled)
                        transactionPrefix = "non-http";
                    else
                        transactionPrefix = "bckgrnd";
                    break;
            }
            SetSequenceName(transactionName);
            // Set after the initial name, so a later TrySet with Framework priority does not
            // replace it unless the name is empty.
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
        /// Stores the name as given: no lowercasing, host or method prefix, and originalName and
        /// the priority stay unchanged.
        /// </summary>
        public void SetNormalizedTransactionName(string transactionName)
        {
            _transactionName = transactionName;
        }
        
        private bool ChangeName(TransactionNamePriority newPriority)
        {
            // A custom name always wins, even over an earlier custom name. Other names need a
            // strictly higher priority, so an equal priority keeps the current name, unless the
            // current name is null or empty.
            return (newPriority == TransactionNamePriority.CustomTransactionName || newPriority > _highestPriority || string.IsNullOrEmpty(_transactionName));
        }

        /// <summary>
        /// Normalization runs on the bare name before the host is added, so the host and port never
        /// pass through the normalizer. For example, "/Home/Index" on a GET request whose request
        /// allows the method prefix becomes "GET - home/index".
        /// </summary>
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
            // Only leading slashes are removed; the lowercasing here runs before the method
            // prefix, which is why the method stays uppercase.
            _transactionName = _transactionName.TrimStart('/').ToLower();
            if (_httpRequest != null)
            {
                if (_httpRequest.CanPrependMethodType)
                    _transactionName = string.Format("{0} - {1}", _httpRequest.MethodType.ToUpper(), _transactionName);
            }
            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("The uri is {0}", _transactionName);
        }

        public void NormalizeTransactionName()
        {
            _transactionName = SequenceNameNormalizer.Normalize(_transactionName, Agent.Instance.ConfigManager);
        }

        /// <summary>
        /// Returns "host:port/" from the request URL, or an empty string when there is no request
        /// or URL, or when reading them throws.
        /// </summary>
        private string GetHostInfo()
        {
            string hostInfo = string.Empty;
            try
            {
                if (_httpRequest != null && _httpRequest.Url != null)
                {
                    Uri uri = _httpRequest.Url;
                    hostInfo = string.Format("{0}:{1}/", uri.Host, uri.Port);
                    return hostInfo;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
            return hostInfo;
        }
    }
}
