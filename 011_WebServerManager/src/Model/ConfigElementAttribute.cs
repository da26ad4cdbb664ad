/*
 * One key/value attribute of a configuration element. The value it had at construction is kept in
 * OldValue so Reset can restore it, and the Update methods report whether anything changed.
 */
using System;
using WebServerManager.Enumerations;
using WebServerManager.Interface;

namespace WebServerManager.Model
{
    class ConfigElementAttribute
    {
        public const string KEY = "key";
        public const string VALUE = "value";

        internal ConfigElementModel Parent { get; set; }

        public string Key { get; private set; }

        public object Value { get; private set; }

        public object OldValue { get; private set; }

        internal ConfigElementAttribute(ConfigElementModel element, string key, object value)
        {
            this.Parent = element;
            this.Key = key;
            // OldValue is captured only here, so Reset always returns to the constructed value,
            // not to the value before the last update.
            this.OldValue = this.Value = value;
        }

        internal bool UpdateKey(string newKey)
        {
            if (string.Equals(this.Key, newKey))
            {
                return false;
            }
            this.Key = newKey;
            return true;
        }

        internal bool UpdateValue(object newValue)
        {
            // object.Equals compares boxed values by value, so updating 5 to another boxed 5
            // returns false and leaves Value as it is.
            if (object.Equals(this.Value, newValue))
            {
                return false;
            }
            this.Value = newValue;
            return true;
        }

        internal void Reset()
        {
            this.Value = this.OldValue;
        }

        public override string ToString()
        {
            return string.Format("[{0}:{1}]", this.Key, this.Value);
        }

        public override bool Equals(object obj)
        {
            ConfigElementAttribute attributeModel = obj as ConfigElementAttribute;
            if (attributeModel != null)
            {
                return string.Equals(attributeModel.Key, this.Key) && object.Equals(attributeModel.Value, this.Value);
            }
            else
            {
                return base.Equals(obj);
            }
        }

        public override int GetHashCode()
        {
            // Hashes only Key, which stays consistent with Equals because equal attributes share a
            // key. Key must be non-null here.
            return this.Key.GetHashCode();
        }
    }
}
