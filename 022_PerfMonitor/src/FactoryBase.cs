/*
 * Maps names to concrete types so instances can be created by name. The static constructor runs
 * once per closed generic type. It scans the executing assembly for types assignable to T that
 * carry a U attribute and records each under the attribute's Name. GetInstance then builds the
 * registered type through its public parameterless constructor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PerfMonitor
{
    /// <summary>
    /// Factory class for instance manager
    /// </summary>
    public abstract class FactoryBase<T, U> where T : class where U : class, IAttribute
    {
        private static Dictionary<string, Type> instanceTypeDictionary;

        static FactoryBase()
        {
            instanceTypeDictionary = new Dictionary<string, Type>();
            Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var types = new List<Type>(assembly.GetTypes());
            var perfType = typeof(T);
            types.FindAll(p => perfType.IsAssignableFrom(p)).ForEach(p =>
            {
                var attributes = p.GetCustomAttributes(typeof(U), false);
                if (attributes.Length > 0)
                {
                    // Only the first attribute of type U counts; if two types share a Name, the
                    // one scanned later overwrites the earlier.
                    var attribute = attributes[0] as U;
                    if (attribute != null)
                    {
                        instanceTypeDictionary[attribute.Name] = p;
                    }
                }
            });
        }

        /// <summary>
        /// Get instance based on the application name
        /// </summary>
        protected static T GetInstance(string identifier)
        {
            T instance = null;
            try
            {
                Type instanceType;
                if (instanceTypeDictionary.TryGetValue(identifier, out instanceType))
                {
                    // An unknown identifier, a missing parameterless constructor, a throwing
                    // constructor or a type not castable to T all end in null, through the catch
                    // or the as cast.
                    instance = instanceType.GetConstructor(Type.EmptyTypes).Invoke(null) as T;
                }
            }
            catch (Exception)
            {
                instance = null;
            }
            return instance;
        }
    }
}
