/*
 * Models one configuration element as a list of named attributes, two of which are tracked
 * specially: the one named "key" gives the element its Key and the one named "value" gives its
 * Value. AddAttribute and RemoveAttribute keep KeyAttribute and ValueAttribute pointing at those
 * entries. The Path and Site properties climb to the owning section and then to its application.
 * Reset restores only the value attribute and clears the change flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WebServerManager.Enumerations;
using WebServerManager.Interface;

namespace WebServerManager.Model
{
    class ConfigElementModel : IElement
    {
        internal ConfigSectionModel Parent { get; set; }

        /// <summary>
        /// Attribute names are unique within this list, because AddAttribute updates an existing
        /// name instead of adding another.
        /// </summary>
        internal List<ConfigElementAttribute> Attributes { get; private set; }
        internal ConfigElementAttribute KeyAttribute { get; set; }
        internal ConfigElementAttribute ValueAttribute { get; set; }


        internal ConfigElementModel(ConfigSectionModel section)
        {
            this.Parent = section;
            this.Attributes = new List<ConfigElementAttribute>();
        }

        internal void AddAttribute(string key, object value)
        {
            ConfigElementAttribute attribute = FindAttributeKey(key);
            if (attribute == null)
            {
                attribute = new ConfigElementAttribute(this, key, value);
                this.Attributes.Add(attribute);
            }
            else
            {
                // An existing name keeps its attribute object and only its value changes. The
                // attribute found above is the one reassigned below.
                UpdateAttributeValue(key, value);
            }
            //reassign key and value attributes
            if (key == ConfigElementAttribute.KEY)
            {
                this.KeyAttribute = attribute;
            }
            else if (key == ConfigElementAttribute.VALUE)
            {
                this.ValueAttribute = attribute;
            }
        }

        internal void RemoveAttribute(string key)
        {
            ConfigElementAttribute attribute = FindAttributeKey(key);
            if (attribute != null)
            {
                this.Attributes.Remove(attribute);
                //empty the storage of key or value attributes
                if (key == ConfigElementAttribute.KEY)
                {
                    this.KeyAttribute = null;
                }
                else if (key == ConfigElementAttribute.VALUE)
                {
                    this.ValueAttribute = null;
                }
            }
        }

        internal bool UpdateAttributeValue(string key, object newValue)
        {
            ConfigElementAttribute attribute = FindAttributeKey(key);
            return attribute != null ? attribute.UpdateValue(newValue) : false;
        }

        internal ConfigElementAttribute FindAttributeKey(string key)
        {
            // The match is ordinal and case-sensitive, so "Key" and "key" are different
            // attributes, and only lowercase key and value are tracked.
            return this.Attributes.Find(delegate(ConfigElementAttribute p) { return p.Key == key; });
        }

        internal ConfigElementAttribute FindAttributeValue(object value)
        {
            return this.Attributes.Find(delegate(ConfigElementAttribute p) { return object.Equals(p.Value, value); });
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(100);
            // With attributes key=a and value=b this gives " { [[key:a]]=[value:b] }; ", with each
            // part built by the attribute's own ToString.
            sb.Append(string.Format(" {{ [{0}]={1} }}; ", Convert.ToString(this.KeyAttribute) ?? "null", Convert.ToString(this.ValueAttribute) ?? "null"));
            return sb.ToString();
        }

        public override bool Equals(object obj)
        {
            if (obj is ConfigElementModel)
            {
                // ConfigElementAttribute does not overload ==, so two elements are equal only when
                // they share the same KeyAttribute instance. Two separate attributes with equal
                // key and value do not match.
                return this.KeyAttribute == (obj as ConfigElementModel).KeyAttribute;
            }
            else
            {
                return base.Equals(obj);
            }
        }

        public override int GetHashCode()
        {
            // The key attribute hashes by its own Key, which is always "key", so every element
            // that has a key attribute gets that same hash.
            return this.KeyAttribute == null ? base.GetHashCode() : this.KeyAttribute.GetHashCode();
        }

        #region "IElement Implemented Methods and Properties"

        public void Clear()
        {
            // Clear only resets; the attribute list is kept.
            this.Reset();
        }

        public string Key
        {
            get
            {
                // Returns the key attribute's value as a string, or an empty string when there is
                // no key attribute.
                return Convert.ToString(this.KeyAttribute != null ? this.KeyAttribute.Value : "");
            }
        }

        public object Value
        {
            get
            {
                if (this.ValueAttribute == null)
                {
                    return null;
                }
                return this.ValueAttribute.Value;
            }
        }

        public string Section
        {
            get
            {
                if (this.Parent == null) { return null; }
                return this.Parent.Name;
            }
        }

        public string Path
        {
            get
            {
                // Needs both the section and its application; if either is missing the result is
                // null.
                if (this.Parent == null || this.Parent.Parent == null) { return null; }
                return this.Parent.Parent.Path;
            }
        }

        public string Site
        {
            get
            {
                if (this.Parent == null || this.Parent.Parent == null) { return null; }
                return this.Parent.Parent.Site;
            }
        }
        #endregion



        #region "IChange Implemented Properties & Methods"
        public ChangeType Change { get; set; }
        public void Reset()
        {
            if (this.ValueAttribute != null)
            {
                // Only the value attribute is restored. The key attribute and any other attributes
                // keep their current values.
                this.ValueAttribute.Reset();
            }
            this.Change = ChangeType.None;
        }
        #endregion


    }
}
