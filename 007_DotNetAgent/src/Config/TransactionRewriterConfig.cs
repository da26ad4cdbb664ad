/*
 * Holds the transaction merge patterns as a string map read from a property file. Initialize
 * rebuilds the whole map from the file each time it runs. The Hashtable and IConfig updates copy
 * entries into the existing map instead. AgentConfigMap reports the map under "urlrewrite.list",
 * the same key that the server Hashtable update reads.
 */
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace DotNetAgent.Config
{
    public class TransactionRewriterConfig : ITransactionRewriterConfig, IConfig
    {
        public IReadOnlyStringDictionary UrlRewriteList { get; private set; }

        #region Implementation of IJSONConfig

        public Dictionary<string, object> ServerConfigMap => null;

        public Dictionary<string, object> AgentConfigMap
        {
            get
            {
                Dictionary<string, object> map = new Dictionary<string, object>();
                // Every constructor sets UrlRewriteList, so this read always finds a map.
                map["urlrewrite.list"] = UrlRewriteList.ToDictionary();
                return map;
            }
        }

        public Dictionary<string, object> HiddenConfigMap => null;

        #endregion

        public TransactionRewriterConfig()
        {
            // The default file is transaction_merge_patterns.conf in the directory of the main
            // agent config file.
            string rewriteConfPath = Path.GetDirectoryName(AgentUtility.GetConfigPath()) + Path.DirectorySeparatorChar +
                                     "transaction_merge_patterns.conf";
            Initialize(rewriteConfPath);
        }

        public TransactionRewriterConfig(string rewriteConfigFile)
        {
            Initialize(rewriteConfigFile);
        }

        public TransactionRewriterConfig(ITransactionRewriterConfig transactionRewriterConfig)
        {
            // The map must exist before UpdateConfiguration(IConfig) copies into it, because this
            // constructor does not run Initialize.
            UrlRewriteList = new ReadOnlyStringDictionary();
            UpdateConfiguration((IConfig)transactionRewriterConfig);
        }

        public void UpdateConfiguration(string rewriteConfigFile)
        {
            // A re-read file replaces the whole map, so the count logged afterwards reflects only
            // the new file.
            Initialize(rewriteConfigFile);

            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.Debug("UrlRewriteList file modified..!" + UrlRewriteList.Count.ToString());
        }

        public void UpdateConfiguration(Hashtable configMap)
        {
            if (configMap == null)
                return;

            try
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("Updating Configuration for rewriter config...!");

                if (configMap.ContainsKey("urlrewrite.list"))
                    UrlRewriteList.CopyFrom(configMap["urlrewrite.list"] as Hashtable, true);
            }
            catch (Exception ex)
            {
                // Failures are rethrown wrapped in a new Exception, with the original exception as
                // its inner exception.
                throw new Exception("Exception at TransactionRewriterConfig.UpdateConfiguration(Hashtable) : {0} ",
                    ex);
            }
        }

        public void UpdateConfiguration(IConfig config)
        {
            ITransactionRewriterConfig transactionRewriteConfig = config as ITransactionRewriterConfig;
            // Config objects of any other type leave the map unchanged.
            if (transactionRewriteConfig != null)
            {
                UrlRewriteList.CopyFrom(transactionRewriteConfig.UrlRewriteList, true);
            }
        }

        private void Initialize(string rewriteConfigFile)
        {
            PropertyFileReader propReader = null;
            // When the path is empty or the file is missing, the map is rebuilt from an empty
            // dictionary, so earlier patterns are dropped and IsInitialized keeps its previous
            // value.
            if (!string.IsNullOrEmpty(rewriteConfigFile) && File.Exists(rewriteConfigFile))
            {
                propReader = PropertyFileReader.ReadFromFile(rewriteConfigFile);
            }

            System.Collections.Specialized.StringDictionary urlRewriteProps = new System.Collections.Specialized.StringDictionary();
            if (propReader != null)
            {
                urlRewriteProps = propReader.Properties;
                IsInitialized = true;
            }

            UrlRewriteList = new ReadOnlyStringDictionary(urlRewriteProps, 200);


        }

        public static string GetConfigFile()
        {
            // Returns only a separator and the file name, to be appended to a directory path.
            return Path.DirectorySeparatorChar + "transaction_merge_patterns.conf";
        }
        #region IConfig Members

        public bool IsInitialized { get; private set; }

        #endregion

        public string PrintConfig()
        {
            return string.Format("Transaction merge patterns count : {0}",
                UrlRewriteList.Count);
        }

        public void UpdateMultiplier(Hashtable multiplierMap)
        {
        }

        public void UpdateConfigFile(Hashtable configMap)
        {
        }
    }
}
