/*
 * Keeps registries of instances, instance factories and attribute-tagged types for one interface
 * T, in static dictionaries that every caller of the same closed type T shares. The static
 * constructor builds the tables and scans the executing assembly once. GetInstance(string) returns
 * a cached instance if there is one; otherwise it runs a registered creator and caches what it
 * builds. CreateReflectionInstance(string) builds the scanned type fresh on every call, and
 * GetInstance<U> constructs U directly with no key.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;

using HealthMonitor.TestAttributes;

namespace HealthMonitor.Containers
{
    public class BaseContainer<T> where T : class
    {
        /// <summary>
        /// Factory signature for RegisterCreator; the arguments given to GetInstance are passed to
        /// it unchanged.
        /// </summary>
        public delegate U CreatorDelegate<U>(params object[] parameters);
        /// <summary>
        /// Instance cache keyed by type key, filled by Register and by CreateInstance after a
        /// creator succeeds.
        /// </summary>
        protected static Dictionary<string, T> container;
        protected static Dictionary<string, CreatorDelegate<T>> creatorContainer;
        protected static Dictionary<string, Type> registerTypes;

        /// <summary>
        /// Runs once per closed type, so BaseContainer&lt;ITestBehaviour&gt; and
        /// BaseContainer&lt;ITestCaseInput&gt; each get their own tables and their own scan. Both
        /// dictionaries must exist before Initialize runs, because nothing later creates them.
        /// </summary>
        static BaseContainer()
        {
            container = new Dictionary<string, T>();
            creatorContainer = new Dictionary<string, CreatorDelegate<T>>();
            Initialize();
        }

        private static void Initialize()
        {
            registerTypes = new Dictionary<string, Type>();

            var executingAssembly = Assembly.GetExecutingAssembly();
            var typesInThisAssembly = executingAssembly.GetTypes();
            
            foreach (var type in typesInThisAssembly)
            {
                // Inheritance check since T is a base class
                if (typeof(T).IsAssignableFrom(type))
                {
                    // TypeAttribute is not inheritable, so only attributes declared on the class
                    // itself are found. A subclass without its own attribute gets no key.
                    var attributeInformation = type.GetCustomAttributes(typeof(TypeAttribute), true);

                    if (attributeInformation.Length > 0)
                    {
                        // Keys may repeat; a later type with the same key overwrites the earlier
                        // one, in whatever order GetTypes returns them.
                        RegisterType((attributeInformation[0] as TypeAttribute).PositionalString, type);
                    }
                } 
            }                       
        }

        /// <summary>
        /// Caller can override the existing data, if they are known to exist.
        /// </summary>
        /// <param name="type">type key</param>
        /// <param name="value">corresponding value</param>
        public static void Register(string type, T value)
        {
            // Null or empty keys are silently ignored.
            if (container != null && !string.IsNullOrEmpty(type))
            {
                container[type] = value;
            }
        }

        public static void UnRegister(string type)
        {
            if (container != null)
            {
                // Removing an absent key does nothing; a null key makes Dictionary.Remove throw
                // ArgumentNullException.
                container.Remove(type);
            }
        }

        /// <summary>
        /// Adds a creator for the type key; the key must not be registered yet.
        /// </summary>
        /// <param name="type">type key</param>
        /// <param name="creator">creator of the instance</param>
        public static void RegisterCreator(string type, CreatorDelegate<T> creator)
        {
            if (creatorContainer != null && !string.IsNullOrEmpty(type))
            {
                // Dictionary.Add throws ArgumentException on a repeated key, so a creator must be
                // unregistered before it can be replaced.
                creatorContainer.Add(type, creator);
            }            
        }

        public static void UnRegisterCreator(string type)
        {
            if (creatorContainer != null)
            {
                creatorContainer.Remove(type);
            }
        }

        public static void RegisterType(string typeName, Type type)
        {
            if (registerTypes != null)
            {
                // Overwrites any type already under the key; unlike Register, a null key is not
                // filtered out and makes the indexer throw.
                registerTypes[typeName] = type;
            }
        }

        public static T GetInstance(string type, params object[] parameters)
        {
            var instance = default(T);

            // A cached instance wins and the parameters are ignored; a null key throws from
            // TryGetValue. Types known only from the attribute scan are not looked up here.
            if (container != null && container.TryGetValue(type, out instance))
            {
                return instance;
            }

            instance = CreateInstance(type, parameters);
            return instance;
        }

        public static U GetInstance<U>(params object[] parameters) where U : T
        {
            try
            {
                return CreateReflectionInstance<U>(parameters);
            }
            catch(Exception)
            {
            }

            return default(U);
        }        

        private static T CreateInstance(string type, params object[] parameters)
        {
            var instance = default(T);

            try
            {
                if (creatorContainer != null && creatorContainer.ContainsKey(type))
                {
                    // Caching happens only after Invoke returns, so later calls with this key
                    // return this same object whatever parameters they pass.
                    instance = creatorContainer[type].Invoke(parameters);
                    Register(type, instance);
                }
            }
            catch(Exception)
            {
                // Exceptions from the creator or from caching are swallowed and reported as null.
                instance = default(T);
            }

            return instance;
        }

        public static T CreateReflectionInstance(string type, params object[] parameters)
        {
            if (registerTypes != null && !string.IsNullOrEmpty(type) && registerTypes.ContainsKey(type))
            {
                // Builds a new object on every call and caches nothing. A missing matching
                // constructor, or one that throws, surfaces as an exception to the caller.
                return Activator.CreateInstance(registerTypes[type], BindingFlags.OptionalParamBinding, null, parameters, null) as T;
            }

            return default(T);            
        }

        private static U CreateReflectionInstance<U>(params object[] parameters) where U : T
        {
            var instance = default(U);

            try
            {
                // Optional parameters are not filled in, so every constructor parameter must be
                // supplied; ProxyTestBehaviour, for example, needs all three arguments.
                var result = Activator.CreateInstance(typeof(U), parameters);
                instance = (U)result;
            }
            catch(Exception)
            {
                instance = default(U);
            }

            return instance;
        }
    }
}
