/*
 * Declares the string key under which BaseContainer registers a class during its assembly scan; a
 * class may carry only one, and subclasses do not inherit it.
 */
using System;

namespace HealthMonitor.TestAttributes
{
    [AttributeUsage(System.AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    sealed class TypeAttribute : Attribute
    {
        readonly string positionalString;

        // This is a positional argument
        public TypeAttribute(string positionalString)
        {
            this.positionalString = positionalString;
        }

        /// <summary>
        /// Uses the simple name, so typeof(PingTestInput) gives "PingTestInput", with no namespace.
        /// </summary>
        public TypeAttribute(Type type)
        {
            this.positionalString = type.Name;
        }

        public string PositionalString
        {
            get { return positionalString; }
        }
    }
}
