/*
 * Keeps the list of transaction patterns that the agent drops. The list is loaded from a file
 * through ListFileReader, and is replaced later by server settings or by copying another config.
 * The Hashtable update accepts the patterns either as an ArrayList or as one comma-separated
 * string. ServerConfigMap reports them back as a comma-separated string, so the server can send
 * them again in the same form.
 */
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DotNetAgent.Config
{
    public class SequenceDropperConfig : ISequenceDropperConfig, IConfig
    {
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// Created at declaration so every constructor, including the copying one, starts with a
        /// usable, empty list.
        /// </summary>
        private List<string> sequenceDropList = new List<string>(200);

        public SequenceDropperConfig()
        {
            // The file sits in the same directory as the main agent config file.
            string seqDropConfPath = Path.GetDirectoryName(AgentUtility.GetConfigPath()) + Path.DirectorySeparatorChar +
                                     "transaction_drop_patterns.conf";
            Initialize(seqDropConfPath);
        }

        public SequenceDropperConfig(string seqDropConfFile)
        {
            Initialize(seqDropConfFile);
        }

        public SequenceDropperConfig(ISequenceDropperConfig sequenceDropperConfig)
        {
            UpdateConfiguration((IConfig)sequenceDropperConfig);
        }

        #region Implementation of ISequenceDropperConfig

        public void UpdateConfiguration(string seqDropConfigFile)
        {
            Initialize(seqDropConfigFile);
        }

        private void Initialize(string seqDropConfigFile)
        {
            try
            {
                // The path is recorded even when the file does not exist, so
                // SequenceDropConfigFile reports the path that was asked for.
                SequenceDropConfigFile = seqDropConfigFile;

                // When the file is missing, the current list is kept, so re-initializing from an
                // absent file does not clear the patterns; IsInitialized is still set to true.
                if (!string.IsNullOrEmpty(seqDropConfigFile) && File.Exists(seqDropConfigFile))
                {
                    ListFileReader selr = ListFileReader.ReadFromFile(seqDropConfigFile);
                    if (selr != null)
                    {
                        // The list is replaced by the reader's collection rather than merged with
                        // it.
                        sequenceDropList = selr.ValueCollection;
                    }
                }
                IsInitialized = true;
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception : {0} ", e.Message);
            }
        }

        #endregion

        #region Implementation of IConfig

        public void UpdateConfiguration(Hashtable configMap)
        {
            if (configMap == null)
                return;

            try
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("Updating Configuration for sequence dropper config...!");

                if (configMap.ContainsKey("transaction.skip.patterns"))
                {
                    // The list is cleared as soon as the key is present, so a failure below leaves
                    // it without the old patterns.
                    sequenceDropList.Clear();

                    if (configMap["transaction.skip.patterns"] is ArrayList)
                    {
                        var urlRewriteKeysList = configMap["transaction.skip.patterns"] as ArrayList;
                        // Cast<string> throws on any element that is not a string; the catch below
                        // logs that error.
                        sequenceDropList.AddRange(urlRewriteKeysList.Cast<string>());
                    }
                    else
                    {
                        var urlRewriteKeys = configMap["transaction.skip.patterns"].ToString();
                        // An empty string yields no patterns, where Split would give one empty
                        // entry; "a,b" becomes "a" and "b", and spaces around the commas are kept.
                        List<string> patterns = urlRewriteKeys.Length == 0 ? new List<string>() : urlRewriteKeys.Split(',').ToList();
                        sequenceDropList.AddRange(patterns);
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0} ", e.ToString());
            }
        }

        public void UpdateConfiguration(IConfig config)
        {
            if (config is ISequenceDropperConfig appConfig)
            {
                // The other config's patterns are copied into this instance's own list rather than
                // taking over that list.
                SequenceDropConfigFile = appConfig.SequenceDropConfigFile;
                sequenceDropList.Clear();
                sequenceDropList.AddRange(appConfig.SequenceDropList);
            }
        }

        public string PrintConfig()
        {
            return string.Format("Sequence dropper patterns count : {0}", sequenceDropList.Count);
        }

        #endregion

        #region Implementation of IJSONConfig

        public string SequenceDropConfigFile { get; private set; }

        public IEnumerable<string> SequenceDropList
        {
            get { return sequenceDropList; }
        }

        private string SequenceDropListString
        {
            get
            {
                string seqPatternsString = string.Empty;
                if (sequenceDropList.Count > 0)
                {
                    // Joins with commas to match the form that UpdateConfiguration(Hashtable)
                    // splits, so "a" and "b" become "a,b", and an empty list gives an empty
                    // string.
                    seqPatternsString = string.Join(",", sequenceDropList);
                }

                return seqPatternsString;
            }
        }

        public Dictionary<string, object> AgentConfigMap => null;

        public Dictionary<string, object> ServerConfigMap => new Dictionary<string, object>
        {
            {"transaction.skip.patterns", SequenceDropListString}
        };

        public Dictionary<string, object> HiddenConfigMap => null;

        public static string GetConfigFile()
        {
            // Returns only a separator and the file name, for example
            // "\transaction_drop_patterns.conf" on Windows, to be appended to a directory path.
            return Path.DirectorySeparatorChar + "transaction_drop_patterns.conf";
        }

        public void UpdateMultiplier(Hashtable multiplierMap)
        {
        }

        public void UpdateConfigFile(Hashtable configMap)
        {
        }

        #endregion
    }
}
