/*
 * Models one application inside a site and owns its configuration sections. The constructor stores
 * the parent site and path, then derives Name, FullPath and AppDomainId from them. Sections are
 * added afterwards through AddSection and looked up by name, and Clear cascades to each section
 * before emptying the list.
 */
using System;
using System.Collections.Generic;
using WebServerManager.Enumerations;
using WebServerManager.Interface;

namespace WebServerManager.Model
{
    public class ApplicationModel : IApplication
    {
        /// <summary>
        /// Sections are kept in insertion order. Duplicate names are allowed, and lookups return
        /// the first match.
        /// </summary>
        private List<ConfigSectionModel> sections;

        public SiteModel Parent { get; private set; }
        internal IEnumerable<ConfigSectionModel> Sections { get { return this.sections; } }
        public string AppDomainId { get; private set; }
        public ConfigSectionModel AppSettings { get; private set; }

        public string EnabledProtocols { get; private set; }

        internal ApplicationModel(SiteModel parent, string path, string appPoolName, string enabledProtocols)
        {
            this.Parent = parent;
            // FullPath starts equal to Path and is replaced in SetName when a parent exists.
            // Parent and Path must be set before SetName runs.
            this.FullPath = this.Path = path;
            this.ApplicationPool = appPoolName;
            this.EnabledProtocols = enabledProtocols;
            this.SetName();
            this.sections = new List<ConfigSectionModel>();
        }

        internal void AddSection(ConfigSectionModel sectionModel)
        {
            if (sectionModel != null)
            {
                this.sections.Add(sectionModel);
                // This match is case-sensitive, unlike GetSection, so only a section named exactly
                // appSettings becomes AppSettings. A later section with that name replaces the
                // earlier reference.
                if (sectionModel.Name == "appSettings")
                {
                    this.AppSettings = sectionModel;
                }
            }
        }

        internal void RemoveSection(ConfigSectionModel sectionModel)
        {
            this.sections.Remove(sectionModel);
        }

        internal ConfigSectionModel GetSection(string sectionName)
        {
            return this.sections.Find(delegate(ConfigSectionModel p) { return string.Equals(p.Name, sectionName, StringComparison.OrdinalIgnoreCase); });
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", this.Name, this.FullPath);
        }

        /// <summary>
        /// Runs once, from the constructor. AppDomainId uses site ID 0 when there is no parent and
        /// drops the path for the site root. For example, ID 3 gives /LM/W3SVC/3/ROOT for "/" and
        /// /LM/W3SVC/3/ROOT/api/v1 for "/api/v1".
        /// </summary>
        private void SetName()
        {
            if (this.Parent != null)
            {
                // The site name and path are joined as they are, so site "Web1" and path "/api/v1"
                // give "Web1/api/v1".
                this.FullPath = this.Parent.Name + this.Path;
            }
            //set name of the application by spliting particular path on "/"
            string[] paths = this.Path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // With path "/api/v1" the segments are api and v1, so Name is v1. The root path "/"
            // leaves no segments, so Name stays "/".
            if (paths.Length > 0)
            {
                this.Name = paths[paths.Length - 1];
            }
            else
            {
                this.Name = this.Path;
            }
            //set appdomain id
            this.AppDomainId = string.Format(@"/LM/W3SVC/{0}/ROOT{1}", this.Parent != null ? this.Parent.ID : 0, IsSiteRoot ? "" : this.Path);
        }

        public void Clear()
        {
            this.sections.ForEach(delegate(ConfigSectionModel p) { p.Clear(); });
            this.sections.Clear();
        }

        #region "IApplication Implemented Properties & Methods"
        public string Site
        {
            get
            {
                if (Parent != null) { return Parent.Name; }
                return null;
            }
        }

        public string Name
        {
            get;
            private set;
        }

        public string Path
        {
            get;
            private set;
        }

        public string FullPath
        {
            get;
            private set;
        }

        public bool IsSiteRoot
        {
            get
            {
                return string.Equals(this.Path, "/");
            }
        }

        public string ApplicationPool
        {
            get;
            private set;
        }
        #endregion

        #region "IChange Implemented Properties & Methods"
        public ChangeType Change { get; set; }
        public void Reset() { }
        #endregion

    }
}
