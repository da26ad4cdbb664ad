/*
 * Maps a requested configuration interface to the concrete class that implements it, building the
 * object either from a file path or from an existing config. Both overloads compare typeof(T) by
 * exact equality against a fixed chain of interfaces. A T not in the chain, including a
 * sub-interface of one of them, falls through every branch and gets null back.
 * ConfigurationHandler uses the path overload to load its current config and the object overload
 * to build PrevConfig from that config.
 */
namespace DotNetAgent.Config
{
    /// <summary>
    /// The class constraint on T is what permits the final `as T` conversions, and IConfig is the
    /// common base that every branch result is stored as before conversion.
    /// </summary>
    public class ConfigurationFactory<T> where T : class, DotNetAgent.BasicTypes.Config.IConfig
    {
        public static T GetConfigInstance(string configFile)
        {
            // Held as IConfig rather than T so that any of the concrete classes can be assigned
            // here before the single conversion at the end.
            BasicTypes.Config.IConfig retVal = null;
            if (typeof(T) == typeof (BasicTypes.Config.IAgentConfig))
            {
                retVal = new DotNetAgentConfig(configFile);
            }
            else if (typeof (T) == typeof (BasicTypes.Config.ITransactionRewriterConfig))
            {
                retVal = new TransactionRewriterConfig(configFile);
            }
            else if (typeof (T) == typeof (BasicTypes.Config.ISequenceDropperConfig))
            {
                retVal = new SequenceDropperConfig(configFile);
            }
            else if (typeof (T) == typeof (BasicTypes.Config.IBackgroundTransactionConfig))
            {
                retVal = new BackgroundTransactionConfig(configFile);
            }
            else if(typeof (T) == typeof (BasicTypes.Config.IAppFilterSettingsConfig))
            {
                retVal=new AppFilterConfig(configFile);
            }
            else if(typeof (T)==typeof (BasicTypes.Config.IWindowsAppFilterConfig))
            {
                retVal=new WindowsAppFilterConfig(configFile);
            }
            else if (typeof(T) == typeof(BasicTypes.Config.IStandaloneAppConfig))
            {
                retVal = new StandaloneAppConfig(configFile);
            }
            else if (typeof(T) == typeof(BasicTypes.Config.ICustomInstrumentationConfig))
            {
                retVal = new CustomInstrumentationConfig(configFile);
            }
            else if (typeof(T) == typeof(BasicTypes.Config.IUpdaterConfig))
            {
                retVal = new DotNetAgentUpdaterConfig(configFile);
            }
            // Yields null when no branch matched; the `as` conversion also yields null rather than
            // throwing if the built object does not implement T.
            return retVal as T;
        }
        

        /// <summary>
        /// Uses the same exact-type dispatch as the path overload, but hands the given config, cast
        /// to the matching interface, to the chosen class's constructor instead of a file path. Its
        /// branch order differs from the path overload, which has no effect because at most one
        /// branch can match a given T.
        /// </summary>
        public static T GetConfigInstance(T config)
        {
            BasicTypes.Config.IConfig retVal = null;
            if (typeof(T) == typeof(BasicTypes.Config.IAgentConfig))
            {
                retVal = new DotNetAgentConfig(config as BasicTypes.Config.IAgentConfig);
            }
            else if (typeof(T) == typeof(BasicTypes.Config.ITransactionRewriterConfig))
            {
                retVal = new TransactionRewriterConfig(config as BasicTypes.Config.ITransactionRewriterConfig);
            }
            else if (typeof(T) == typeof(BasicTypes.Config.ISequenceDropperConfig))
            {
                retVal = new SequenceDropperConfig(config as BasicTypes.Config.ISequenceDropperConfig);
            }
            else if (typeof(T) == typeof(BasicTypes.Config.IBackgroundTransactionConfig))
            {
                retVal = new BackgroundTransactionConfig(config as BasicTypes.Config.IBackgroundTransactionConfig);
            }
            else if (typeof(T) == typeof(BasicTypes.Config.IUpdaterConfig))
            {
                retVal = new DotNetAgentUpdaterConfig(config as BasicTypes.Config.IUpdaterConfig);
            }
            else if (typeof(T) == typeof(BasicTypes.Config.IAppFilterSettingsConfig))
            {
                retVal = new AppFilterConfig(config as BasicTypes.Config.IAppFilterSettingsConfig);
            }
            else if (typeof(T) == typeof(BasicTypes.Config.IWindowsAppFilterConfig))
            {
                retVal = new WindowsAppFilterConfig(config as BasicTypes.Config.IWindowsAppFilterConfig);
            }
            else if (typeof(T) == typeof(BasicTypes.Config.IStandaloneAppConfig))
            {
                retVal = new StandaloneAppConfig(config as BasicTypes.Config.IStandaloneAppConfig);
            }
            else if (typeof(T) == typeof(BasicTypes.Config.ICustomInstrumentationConfig))
            {
                retVal = new CustomInstrumentationConfig(config as BasicTypes.Config.ICustomInstrumentationConfig);
            }
            // Null when T matched no branch; a null config argument is passed on to the
            // constructor unchanged.
            return retVal as T;
        }
        
    }
}
