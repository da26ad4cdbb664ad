// Stand-in for Microsoft.Web.Administration, the IIS management assembly, which no package registry
// serves. It holds only the members WebServerManager (011) calls. The one server it manages is
// described by a plain XML file whose path the environment variable IIS_STANDIN_FILE names:
//
//   <iis>
//     <site name="Default Web Site" id="1" state="Started" traceFailedRequests="false">
//       <binding protocol="http" bindingInformation="*:80:" />
//       <application path="/" applicationPool="DefaultAppPool" enabledProtocols="http">
//         <appSettings><add key="k" value="v" /></appSettings>
//       </application>
//     </site>
//     <applicationPool name="DefaultAppPool" state="Started" autoStart="true" enable32BitAppOnWin64="false"
//                      managedRuntimeVersion="v4.0" idleTimeout="00:20:00" loadUserProfile="false"
//                      maxProcesses="1" pingingEnabled="true" recycles="0" />
//     <workerProcess processId="4711" appPoolName="DefaultAppPool">
//       <applicationDomain id="/LM/W3SVC/1/ROOT" />
//     </workerProcess>
//   </iis>
//
// States are ObjectState names (Started when left out). ApplicationPool.Recycle() adds one to the pool's
// "recycles" attribute in the file at once; CommitChanges() writes the appSettings edits made through
// GetWebConfiguration(). Without the variable or the file, OpenRemote throws, as on a machine without IIS.

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;

namespace Microsoft.Web.Administration
{
    public enum ObjectState { Starting = 0, Started = 1, Stopping = 2, Stopped = 3, Unknown = 4 }

    public sealed class ServerManager : IDisposable
    {
        public const string FileVariable = "IIS_STANDIN_FILE";

        private readonly string path;
        private readonly XmlDocument document = new XmlDocument();

        private ServerManager(string path)
        {
            this.path = path;
            this.document.Load(path);
        }

        /// <summary>
        /// Every server name opens the one server that the file describes.
        /// </summary>
        public static ServerManager OpenRemote(string serverName)
        {
            // The real OpenRemote connects to the IIS configuration of the named machine. This
            // stub uses serverName only in the error message and opens the file that the variable
            // names.
            string path = Environment.GetEnvironmentVariable(FileVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new FileNotFoundException("No IIS on " + serverName + ": " + FileVariable + " names no file", path);
            }
            return new ServerManager(path);
        }

        public ElementCollection<Site> Sites
        {
            get { return new ElementCollection<Site>(Children(this.document.DocumentElement, "site", e => new Site(this, e))); }
        }

        public ApplicationPoolCollection ApplicationPools
        {
            get { return new ApplicationPoolCollection(Children(this.document.DocumentElement, "applicationPool", e => new ApplicationPool(this, e))); }
        }

        public ElementCollection<WorkerProcess> WorkerProcesses
        {
            get { return new ElementCollection<WorkerProcess>(Children(this.document.DocumentElement, "workerProcess", e => new WorkerProcess(e))); }
        }

        public void CommitChanges()
        {
            this.document.Save(this.path);
        }

        /// <summary>
        /// Does nothing here. The real ServerManager's Dispose releases the configuration objects
        /// it holds, while this stub holds only an in-memory XmlDocument.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Adds one to the "recycles" count of the named pool in the file as it is now, leaving
        /// uncommitted edits of this manager out.
        /// </summary>
        internal void RecordRecycle(XmlElement pool)
        {
            XmlDocument file = new XmlDocument();
            file.Load(this.path);
            foreach (XmlElement item in Children(file.DocumentElement, "applicationPool", e => e))
            {
                if (item.GetAttribute("name") == pool.GetAttribute("name"))
                {
                    item.SetAttribute("recycles", (Number(item, "recycles", 0) + 1).ToString());
                    pool.SetAttribute("recycles", item.GetAttribute("recycles"));
                }
            }
            file.Save(this.path);
        }

        internal static List<T> Children<T>(XmlNode parent, string name, Func<XmlElement, T> create)
        {
            List<T> result = new List<T>();
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement && node.Name == name)
                {
                    result.Add(create((XmlElement)node));
                }
            }
            return result;
        }

        internal static string Text(XmlElement e, string name, string defaultValue)
        {
            return e.HasAttribute(name) ? e.GetAttribute(name) : defaultValue;
        }

        internal static bool Flag(XmlElement e, string name, bool defaultValue)
        {
            return e.HasAttribute(name) ? bool.Parse(e.GetAttribute(name)) : defaultValue;
        }

        internal static long Number(XmlElement e, string name, long defaultValue)
        {
            return e.HasAttribute(name) ? long.Parse(e.GetAttribute(name)) : defaultValue;
        }

        internal static ObjectState State(XmlElement e)
        {
            return (ObjectState)Enum.Parse(typeof(ObjectState), Text(e, "state", "Started"), true);
        }
    }

    public class ElementCollection<T> : IEnumerable<T>
    {
        protected readonly List<T> items;

        internal ElementCollection(List<T> items)
        {
            this.items = items;
        }

        public int Count { get { return this.items.Count; } }

        public T this[int index] { get { return this.items[index]; } }

        public IEnumerator<T> GetEnumerator() { return this.items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return this.GetEnumerator(); }
    }

    public sealed class ApplicationPoolCollection : ElementCollection<ApplicationPool>
    {
        internal ApplicationPoolCollection(List<ApplicationPool> items) : base(items) { }

        /// <summary>
        /// Pool names ignore case; an unknown name gives null.
        /// </summary>
        public ApplicationPool this[string name]
        {
            get { return this.items.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public sealed class Site
    {
        internal Site(ServerManager manager, XmlElement e)
        {
            this.Name = e.GetAttribute("name");
            this.Id = ServerManager.Number(e, "id", 0);
            this.State = ServerManager.State(e);
            this.Applications = new ElementCollection<Application>(ServerManager.Children(e, "application", a => new Application(a)));
            this.Bindings = new ElementCollection<Binding>(ServerManager.Children(e, "binding", b => new Binding(b)));
            this.TraceFailedRequestsLogging = new SiteTraceFailedRequestsLogging { Enabled = ServerManager.Flag(e, "traceFailedRequests", false) };
        }

        public string Name { get; private set; }
        public long Id { get; private set; }
        public ObjectState State { get; private set; }
        public ElementCollection<Application> Applications { get; private set; }
        public ElementCollection<Binding> Bindings { get; private set; }
        public SiteTraceFailedRequestsLogging TraceFailedRequestsLogging { get; private set; }
    }

    public sealed class SiteTraceFailedRequestsLogging
    {
        public bool Enabled { get; internal set; }
    }

    /// <summary>
    /// bindingInformation is "address:port:host" for http and https ("*" is any address); other
    /// protocols keep their text and have no end point.
    /// </summary>
    public sealed class Binding
    {
        internal Binding(XmlElement e)
        {
            this.Protocol = e.GetAttribute("protocol");
            this.BindingInformation = e.GetAttribute("bindingInformation");
            this.Host = string.Empty;
            string[] parts = this.BindingInformation.Split(':');
            if ((this.Protocol == "http" || this.Protocol == "https") && parts.Length == 3)
            {
                IPAddress address = parts[0] == "*" || parts[0] == "" ? IPAddress.Any : IPAddress.Parse(parts[0]);
                this.EndPoint = new IPEndPoint(address, int.Parse(parts[1]));
                this.Host = parts[2];
                this.IsIPPortHostBinding = true;
            }
        }

        public string Protocol { get; private set; }
        public string Host { get; private set; }
        public IPEndPoint EndPoint { get; private set; }
        public string BindingInformation { get; private set; }
        public bool IsIPPortHostBinding { get; private set; }
    }

    public sealed class Application
    {
        private readonly XmlElement element;

        internal Application(XmlElement e)
        {
            this.element = e;
            this.Path = e.GetAttribute("path");
            this.ApplicationPoolName = e.GetAttribute("applicationPool");
            this.EnabledProtocols = ServerManager.Text(e, "enabledProtocols", "http");
        }

        public string Path { get; private set; }
        public string ApplicationPoolName { get; private set; }
        public string EnabledProtocols { get; private set; }

        /// <summary>
        /// The application's configuration lives inside its element of the file.
        /// </summary>
        public Configuration GetWebConfiguration()
        {
            // The real method reads the application's web.config. Here, edits made through the
            // returned Configuration change this application's element in the loaded document, and
            // they reach disk only through CommitChanges.
            return new Configuration(this.element);
        }
    }

    public sealed class ApplicationPool
    {
        private readonly ServerManager manager;
        private readonly XmlElement element;

        internal ApplicationPool(ServerManager manager, XmlElement e)
        {
            this.manager = manager;
            this.element = e;
            this.Name = e.GetAttribute("name");
            this.State = ServerManager.State(e);
            this.AutoStart = ServerManager.Flag(e, "autoStart", true);
            this.Enable32BitAppOnWin64 = ServerManager.Flag(e, "enable32BitAppOnWin64", false);
            this.ManagedRuntimeVersion = ServerManager.Text(e, "managedRuntimeVersion", "v4.0");
            this.ProcessModel = new ApplicationPoolProcessModel
            {
                IdleTimeout = TimeSpan.Parse(ServerManager.Text(e, "idleTimeout", "00:20:00")),
                LoadUserProfile = ServerManager.Flag(e, "loadUserProfile", false),
                MaxProcesses = ServerManager.Number(e, "maxProcesses", 1),
                PingingEnabled = ServerManager.Flag(e, "pingingEnabled", true)
            };
        }

        public string Name { get; private set; }
        public ObjectState State { get; private set; }
        public bool AutoStart { get; private set; }
        public bool Enable32BitAppOnWin64 { get; private set; }
        public string ManagedRuntimeVersion { get; private set; }
        public ApplicationPoolProcessModel ProcessModel { get; private set; }

        /// <summary>
        /// Only a running (or starting) pool can be recycled.
        /// </summary>
        public void Recycle()
        {
            // The real Recycle returns the pool's ObjectState and restarts its worker processes.
            // This one returns nothing and only counts the recycle in the file.
            if (this.State != ObjectState.Started && this.State != ObjectState.Starting)
            {
                throw new InvalidOperationException("Application pool " + this.Name + " is " + this.State);
            }
            this.manager.RecordRecycle(this.element);
        }
    }

    public sealed class ApplicationPoolProcessModel
    {
        public TimeSpan IdleTimeout { get; internal set; }
        public bool LoadUserProfile { get; internal set; }
        public long MaxProcesses { get; internal set; }
        public bool PingingEnabled { get; internal set; }
    }

    public sealed class WorkerProcess
    {
        internal WorkerProcess(XmlElement e)
        {
            this.ProcessId = (int)ServerManager.Number(e, "processId", 0);
            this.AppPoolName = e.GetAttribute("appPoolName");
            this.ApplicationDomains = new ElementCollection<ApplicationDomain>(ServerManager.Children(e, "applicationDomain", d => new ApplicationDomain { Id = d.GetAttribute("id") }));
        }

        public int ProcessId { get; private set; }
        public string AppPoolName { get; private set; }
        public ElementCollection<ApplicationDomain> ApplicationDomains { get; private set; }
    }

    public sealed class ApplicationDomain
    {
        public string Id { get; internal set; }
    }

    public sealed class Configuration
    {
        private readonly XmlElement element;

        internal Configuration(XmlElement element)
        {
            this.element = element;
        }

        /// <summary>
        /// A section not yet in the file is added empty.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath)
        {
            // The path is looked up as the name of one child element. The real GetSection also
            // takes nested paths such as system.webServer/defaultDocument, which CreateElement
            // here would reject as an invalid XML name.
            XmlElement section = this.element[sectionPath];
            if (section == null)
            {
                section = (XmlElement)this.element.AppendChild(this.element.OwnerDocument.CreateElement(sectionPath));
            }
            return new ConfigurationSection(section);
        }
    }

    public sealed class ConfigurationSection
    {
        private readonly XmlElement element;

        internal ConfigurationSection(XmlElement element)
        {
            this.element = element;
        }

        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(this.element);
        }
    }

    /// <summary>
    /// The "add" entries of a section.
    /// </summary>
    public sealed class ConfigurationElementCollection : ElementCollection<ConfigurationElement>
    {
        private readonly XmlElement section;

        internal ConfigurationElementCollection(XmlElement section)
            : base(ServerManager.Children(section, "add", e => new ConfigurationElement(e)))
        {
            this.section = section;
        }

        public ConfigurationElement CreateElement()
        {
            return new ConfigurationElement(this.section.OwnerDocument.CreateElement("add"));
        }

        public ConfigurationElement Add(ConfigurationElement element)
        {
            // There is no duplicate check here. The real collection throws a COMException when an
            // entry with the same key already exists, while this one appends a second add element.
            this.section.AppendChild(element.Element);
            this.items.Add(element);
            return element;
        }

        public void Remove(ConfigurationElement element)
        {
            this.section.RemoveChild(element.Element);
            this.items.Remove(element);
        }
    }

    public class ConfigurationElement
    {
        internal ConfigurationElement(XmlElement element)
        {
            this.Element = element;
        }

        internal XmlElement Element { get; private set; }

        public ConfigurationAttributeCollection Attributes
        {
            get { return new ConfigurationAttributeCollection(this.Element); }
        }

        public void SetAttributeValue(string attributeName, object value)
        {
            this.Element.SetAttribute(attributeName, Convert.ToString(value));
        }
    }

    public sealed class ConfigurationAttributeCollection : IEnumerable<ConfigurationAttribute>
    {
        private readonly XmlElement element;

        internal ConfigurationAttributeCollection(XmlElement element)
        {
            this.element = element;
        }

        /// <summary>
        /// An attribute the element does not have gives null.
        /// </summary>
        public ConfigurationAttribute this[string name]
        {
            get { return this.element.HasAttribute(name) ? new ConfigurationAttribute(this.element, name) : null; }
        }

        public IEnumerator<ConfigurationAttribute> GetEnumerator()
        {
            foreach (XmlAttribute attribute in this.element.Attributes)
            {
                yield return new ConfigurationAttribute(this.element, attribute.Name);
            }
        }

        IEnumerator IEnumerable.GetEnumerator() { return this.GetEnumerator(); }
    }

    public sealed class ConfigurationAttribute
    {
        private readonly XmlElement element;

        internal ConfigurationAttribute(XmlElement element, string name)
        {
            this.element = element;
            this.Name = name;
        }

        public string Name { get; private set; }

        public object Value
        {
            // The value is always a string here. The real Value is typed by the configuration
            // schema, for example a bool or a number.
            get { return this.element.GetAttribute(this.Name); }
            set { this.element.SetAttribute(this.Name, Convert.ToString(value)); }
        }
    }
}
