/*
 * Models one site: its id, name, state flags, applications and bindings. Applications are looked
 * up by name, by exact path or by application pool name, and Clear cascades into each application.
 */
using System;
using System.Collections.Generic;
using WebServerManager.Enumerations;
using WebServerManager.EventArgs;
using WebServerManager.Extensions;
using WebServerManager.Interface;

namespace WebServerManager.Model
{
    public class SiteModel
    {
        private List<ApplicationModel> applications;
        private List<IBinding> bindings;

        #region "Collection Class Properties"
        /// <summary>
        /// Both collections are returned as the live lists, so later additions show through.
        /// </summary>
        public IEnumerable<ApplicationModel> Applications { get { return this.applications; } }
        public IEnumerable<IBinding> Bindings { get { return this.bindings; } }
        #endregion

        #region "Primitive Class Properties"

        public long ID { get; internal set; }

        public string Name { get; private set; }

        public int State { get; set; }

        public bool HasFailedRequestTracing { get; set; }

        public bool IsFailedRequestTracingEnabled { get; set; }
        #endregion


        /// <summary>
        /// The parent argument is not stored.
        /// </summary>
        internal SiteModel(IISManager parent, string name, long id)
        {
            this.Name = name;
            this.ID = id;
            this.applications = new List<ApplicationModel>();
            this.bindings = new List<IBinding>();
        }

        internal void AddApplication(ApplicationModel appModel)
        {
            if (appModel != null)
            {
                // Null is ignored, but duplicate applications are not checked.
                this.applications.Add(appModel);
            }
        }

        internal void RemoveApplication(ApplicationModel appModel)
        {
            this.applications.Remove(appModel);
        }

        internal void AddBinding(BindingModel binding)
        {
            this.bindings.Add(binding);
        }

        internal void RemoveBinding(BindingModel binding)
        {
            this.bindings.Remove(binding);
        }

        internal ApplicationModel GetApplication(string appName)
        {
            // Name is the last path segment, so "/a/x" and "/b/x" both match "x" and the one added
            // first is returned. The comparison is case-sensitive.
            return this.applications.Find(delegate(ApplicationModel p) { return string.Equals(p.Name, appName); });
        }

        internal List<ApplicationModel> GetApplicationsBasedOnAppPool(string appPoolName)
        {
            // Returns a new list, possibly empty, of every application in the given pool.
            return this.applications.FindAll(delegate(ApplicationModel app) { return app.ApplicationPool == appPoolName; });
        }

        internal ApplicationModel GetApplicationByPath(string appPath)
        {
            return this.applications.Find(delegate(ApplicationModel p) { return string.Equals(p.Path, appPath); });
        }

        public void Clear()
        {
            this.applications.ForEach(delegate(ApplicationModel p) { p.Clear(); });
            // Applications are removed after each one clears its sections; bindings are left
            // untouched.
            this.applications.Clear();
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
