/*
 * Maps monitor type names to service classes and builds the monitoring service that a config file
 * asks for. The first time the class is used, the static constructor scans the executing assembly
 * for types marked with MonitorAttribute and records each one under its MonitorType.
 * GetMonitoringService reads the config file's monitor.type property, looks that name up in the
 * map and creates the type through GetInstance, passing the config file path as the only
 * constructor argument. An unknown type name or a failed construction yields null. A lazily
 * created singleton also carries the list of monitored application names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Util;

namespace DotNetAgent.AgentService
{
    public class ServiceManager
    {
        /// <summary>
        /// Created on the first read of Instance. Later reads return the same object.
        /// </summary>
        private static ServiceManager instance;
        /// <summary>
        /// Keyed by MonitorAttribute.MonitorType and filled by the static constructor, so
        /// GetMonitoringService lookups see every marked type.
        /// </summary>
        protected static Dictionary<string, Type> typeDictionary;

        #region instance
        public static ServiceManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ServiceManager();
                }
                return instance;
            }
        }
        #endregion

        #region static constructor
        static ServiceManager()
        {
            typeDictionary = new Dictionary<string, Type>();
            RegisterTypes();
        }
        #endregion

        public List<string> MonitoredApplications { get; private set; }
        #region private constructor
        private ServiceManager()
        {
            MonitoredApplications = new List<string>();
        }
        #endregion

        #region RegisterTypes
        /// <summary>
        /// Register all monitoring service types
        /// </summary>
        public static void RegisterTypes()
        {
            // Only the assembly that holds this class is scanned, so types in other assemblies are
            // never registered.
            var types = new List<Type>(Assembly.GetExecutingAssembly().GetTypes());
            types.ForEach(p =>
            {
                // The false argument ignores attributes inherited from base classes.
                object[] attributes = p.GetCustomAttributes(typeof(MonitorAttribute), false);
                if (attributes.Length > 0)
                {
                    // Only the first MonitorAttribute on a type is used.
                    MonitorAttribute attribute = attributes[0] as MonitorAttribute;
                    if (attribute != null)
                    {
                        // Indexer assignment lets a later type with the same MonitorType replace
                        // an earlier one instead of throwing. Calling RegisterTypes again rewrites
                        // the same entries.
                        typeDictionary[attribute.MonitorType] = p;
                    }
                }
            });
        }
        #endregion

        #region GetInstance
        /// <summary>
        /// Gets instance of a given type with provided parameters
        /// </summary>
        /// <typeparam name="T">Type</typeparam>
        /// <param name="type">If type is subtype of T then an instance is created</param>
        /// <param name="parameters">For constructor instantiation</param>
        /// <returns>Instance of type T. If creation fails, default is returned</returns>
        public static T GetInstance<T>(Type type, params object[] parameters) where T:class
        {
            // A null type, or one not assignable to T, skips creation. It is logged and null is
            // returned.
            bool isTypeOk = type != null && typeof(T).IsAssignableFrom(type);
            T server = default(T);
            if (isTypeOk)
            {
                try
                {
                    // Activator picks the constructor that matches parameters. The as-cast cannot
                    // fail here because assignability was already checked.
                    server = Activator.CreateInstance(type, parameters) as T;
                }
                catch (Exception e)
                {
                    // Any constructor failure, including no matching constructor, is logged and
                    // becomes a null result.
                    AgentLogger.Instance.Log.CriticalErrorFormat("Exception creating instance for {0}: {1}", type, e);
                    server = default(T);
                }
            }
            else
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Could not assign {0} from {1}", typeof(T), type);
            }
            return server;
        }
        #endregion

        public static IMonitoringService GetMonitoringService(string configFile)
        {
            IMonitoringService service = null;
            var props = PropertyFileReader.ReadFromFile(configFile);
            string monitorType = props.GetStringProperty("monitor.type");
            Type serviceType;
            // A monitor.type value that is not in the map leaves service null.
            if (typeDictionary.TryGetValue(monitorType, out serviceType))
            {
                // The config file path is the only constructor argument, so a registered service
                // type needs a constructor that accepts one string.
                service = GetInstance<IMonitoringService>(serviceType, configFile);
            }
            return service;
        }
        public static IMonitoringServiceConfig GetServiceConfig(string configFile)
        {
            // Always builds a PerformanceMonitorServiceConfig, whatever monitor.type says.
            return DotNetAgent.AgentService.Monitoring.PerformanceMonitorServiceConfig.GetConfig(configFile);
        }
    }
}
