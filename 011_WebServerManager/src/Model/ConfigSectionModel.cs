/*
 * Models one named configuration section of an application and holds its elements in insertion
 * order. Elements are looked up by the value of their key attribute, and Path and Site come from
 * the owning application. Clear resets each element and then empties the list.
 */
using System.Collections.Generic;
using WebServerManager.Enumerations;
using WebServerManager.Extensions;
using WebServerManager.Interface;

namespace WebServerManager.Model
{
    public class ConfigSectionModel : IConfigSection
    {
        private List<ConfigElementModel> elements;
        internal ApplicationModel Parent { get; private set; }

        /// <summary>
        /// Exposes the live list, so code in the assembly can add or remove elements without going
        /// through AddElement.
        /// </summary>
        internal IList<ConfigElementModel> Elements { get { return this.elements; } }


        #region "IConfigSection Implemented Properties & Methods"

        public string Name
        {
            get;
            private set;
        }

        #endregion


        internal ConfigSectionModel(ApplicationModel parent, string name)
        {
            this.Name = name;
            this.Parent = parent;
            this.elements = new List<ConfigElementModel>();
        }

        internal void AddElement(ConfigElementModel elementModel)
        {
            if (elementModel != null)
            {
                // Duplicate keys are not checked, and GetElement then returns the earliest one.
                this.elements.Add(elementModel);
            }
        }

        internal void RemoveElement(ConfigElementModel elementModel)
        {
            this.elements.Remove(elementModel);
        }

        internal ConfigElementModel GetElement(string keyValue)
        {
            // Returns the first element whose key attribute equals keyValue, in insertion order.
            return this.elements.Find(delegate(ConfigElementModel p) { return p.Key == keyValue; });
        }

        /// <summary>
        /// gets the value of the element identified by keyValue
        /// </summary>
        /// <param name="keyValue">Key of the element</param>
        /// <returns>null if element not exists, value of element if exists</returns>
        public object GetElementValue(string keyValue)
        {
            // An element without a key attribute has Key "", so an empty keyValue can match it.
            ConfigElementModel element = this.GetElement(keyValue);
            if (element != null && element.ValueAttribute != null)
            {
                return element.ValueAttribute.Value;
            }
            // Null covers a missing element, a missing value attribute and a stored null value
            // alike.
            return null;

        }

        public override string ToString()
        {
            return this.Name;
        }

        public void Clear()
        {
            // Each element is reset before removal, which restores its value attribute.
            this.elements.ForEach(delegate(ConfigElementModel p) { p.Clear(); });
            this.elements.Clear();
        }

        #region "IChange Implemented Properties & Methods"
        public string Path
        {
            get
            {
                if (this.Parent == null) { return null; }
                return this.Parent.Path;
            }
        }

        public string Site
        {
            get
            {
                if (this.Parent == null) { return null; }
                return this.Parent.Site;
            }
        }
        public ChangeType Change { get; set; }
        /// <summary>
        /// There is nothing to restore at section level, and the change state is left as it is.
        /// </summary>
        public void Reset()
        {
        }
        #endregion

    }
}
