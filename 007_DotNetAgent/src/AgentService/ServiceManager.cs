/*
 * Chooses and builds the agent's monitoring service from a property file. A static constructor
 * scans the executing assembly once for types marked with MonitorAttribute and maps each
 * attribute's MonitorType string to that type. GetMonitoringService reads "monitor.type" from the
 * config, looks it up in that map, and creates the matching type through reflection, passing the
 * config path to its constructor. A type that is not in the map falls back to
 * PerformanceMonitoringService. The singleton instance only holds the list of monitored
 * applications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetAgent.BasicTypes;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System.Reflection;
using PerfMonitor.Services;
using PerfMonitor;

namespace DotNetAgent.AgentService
{
    /// <summary>
    /// A centeral class which based on the configuration file generates the IMonitoringService obeject. It registers all monitoring service implementations automatically.
    /// </summary>
    public class ServiceManager
    {
        #region Singleton
        private static ServiceManager instance = null;
        /// <summary>
        /// Maps a MonitorType string to the type that carries it; RegisterTypes fills it before any
        /// static member of this class is used.
        /// </summary>
        protected static Dictionary<string, Type> typeDictionary = null;

        public static ServiceManager Instance
        {
            get
            {
                if (ServiceManager.instance == null)
                {
                    ServiceManager.instance = new ServiceManager();
                }
                return ServiceManager.instance;
            }
        }

        static ServiceManager()
        {
            ServiceManager.typeDictionary = new Dictionary<string, Type>();
            // The static constructor runs once, before the first static member access, so the map
            // is filled before GetMonitoringService looks up a type.
            RegisterTypes();
        }
        #endregion


        /// <summary>
        /// The applications to be monitored by this service.
        /// </summary>
        public List<string> MonitoredApplications
        {
            get;
            private set;
        }


        private ServiceManager()
        {
            MonitoredApplications = new List<string>();
        }

        #region Registration/Resolving
        public static void RegisterTypes()
        {
            List<Type> allTypes = new List<Type>(Assembly.GetExecutingAssembly().GetTypes());
            allTypes.ForEach(p =>
                 {
                     // Passing false reads only attributes declared on the type itself, not ones
                     // inherited from base classes.
                     object[] attributes = p.GetCustomAttributes(typeof(MonitorAttribute), false);
                     if (attributes.Length > 0)
                     {
                         MonitorAttribute attribute = attributes[0] as MonitorAttribute;
                         if (attribute != null)
                         {
                             // Indexer assignment means a later type with the same MonitorType
                             // replaces an earlier one instead of throwing.
                             typeDictionary[attribute.MonitorType] = p;
                         }
                     }
                 }
            );
        }

        public static T GetInstance<T>(Type type, params object[] parameters) where T : class
        {
            // A null type, or one not assignable to T, is logged and yields null.
            if (type != null && typeof(T).IsAssignableFrom(type))
            {
                try
                {
                    // The constructor is chosen by the argument list; for example,
                    // GetMonitoringService passes one string, so the type needs a constructor
                    // taking the config path. A missing constructor or a constructor that throws
                    // ends in the catch below.
                    object o = Activator.CreateInstance(type, parameters);
                    return o as T;
                }
                catch (Exception e)
                {
                    AgentLogger.Instance.Log.CriticalErrorFormat("Exception creating instance for {0}: {1}", type, e);
                    return default(T);
                }
            }
            else
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Could not assign {0} from {1}", typeof(T), type);
            }
            return default(T);
        }
        #endregion


        /// <summary>
        /// Returns a monitoring service based on the property
        /// </summary>
        public static IMonitoringService GetMonitoringService(string configFile)
        {
            IMonitoringService service = null;
            PropertyFileReader reader = PropertyFileReader.ReadFromFile(configFile);
            string monitorType = reader.GetStringProperty("monitor.type");
            Type t;
            if (typeDictionary.TryGetValue(monitorType, out t))
            {
                service = GetInstance<IMonitoringService>(t, configFile);
            }
            else
            {
                // Unknown monitor types fall back to the default performance monitoring service,
                // still built with the config path.
                service = GetInstance<IMonitoringService>(typeof(PerformanceMonitoringService), configFile);
            }
            return service;
        }

        public static IPerformanceMonitorService GetPerfMonService(string type)
        {
            return PerfMonServiceFactory.GetService(type);
        }

        public static IMonitoringServiceConfig GetServiceConfig(string configFile)
        {
            return Monitoring.PerformanceMonitorServiceConfig.GetConfig(configFile);
        }
    }
}
