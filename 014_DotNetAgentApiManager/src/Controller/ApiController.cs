using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DotNetAgent.Api.Manager.ApiEventArgs;
using DotNetAgent.Api.Manager.Enums;
using DotNetAgent.Api.Manager.Models;
using DotNetAgent.AssemblyReader;
using DotNetAgent.CecilInstrumentation.Constants;
using DotNetAgent.CecilInstrumentation.Models;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Api.Manager.Controller
{
    /// <summary>
    /// The one hub the views, presenters and commands talk through: it reads assemblies into the
    /// catalogue (AssemblyReader.xml), loads the catalogue and the saved selection (Data\*.xml) as
    /// package models, and passes every user action on as an event.
    /// </summary>
    public class ApiController
    {
        private static readonly ApiController instance = new ApiController();

        /// <summary>
        /// The catalogue as it was before the last LoadXml, "" when there was none; null when
        /// there is nothing to undo.
        /// </summary>
        private string previousSource;

        private ApiController()
        {
        }

        public static ApiController Instance
        {
            get { return instance; }
        }

        public event EventHandler OnSourceLoaded;
        public event EventHandler OnReset;
        public event EventHandler<MoveEventArgs> OnAPIAdded;
        public event EventHandler<MoveEventArgs> OnAPIRemoved;
        public event EventHandler<SaveEventArgs> OnSaved;
        public event EventHandler<SnkEventArgs> OnSnkAdded;
        public event EventHandler<ComponentEventArgs> OnComponentAdded;
        public event EventHandler<SelectionChangeEventArgs> OnSelectionChanged;
        public event EventHandler<CopyScriptEventArgs> OnCopyScript;
        public event EventHandler<ExpandEventArgs> OnExpandCollapsed;
        public event EventHandler<ToggleEventArgs> OnRecycleAppPoolToggled;
        public event EventHandler<ApiNotifyEventArgs> OnNotify;

        /// <summary>
        /// Adds the assemblies to the catalogue; an assembly read before is read again. An empty
        /// list (a cancelled dialog) reads nothing.
        /// </summary>
        public bool ReadAssembly(List<string> assemblyPaths)
        {
            if (assemblyPaths.Count == 0)
            {
                return false;
            }
            bool read = new Decompiler(GeneralUtility.AssemblyReaderXmlFile).Decompile(assemblyPaths);
            if (!read)
            {
                SendNotification("Assemblies could not be read.", LogType.Error, NotifyType.Message);
            }
            return read;
        }

        /// <summary>
        /// The assemblies of a catalogue or weaver XML; empty when the file does not exist.
        /// </summary>
        public PackageModel LoadSourceModel(string xmlPath)
        {
            PackageModel packageModel = new PackageModel();
            if (File.Exists(xmlPath))
            {
                packageModel.AddAssemblyModels(ReadAssemblies(xmlPath));
            }
            return packageModel;
        }

        /// <summary>
        /// The saved selection: the assemblies of every Data\&lt;assembly&gt;.xml.
        /// </summary>
        public PackageModel LoadOutputModel()
        {
            PackageModel packageModel = new PackageModel();
            foreach (string xmlPath in Directory.GetFiles(GeneralUtility.DataPath, "*.xml"))
            {
                packageModel.AddAssemblyModels(ReadAssemblies(xmlPath));
            }
            return packageModel;
        }

        /// <summary>
        /// Makes the given catalogue or weaver XML the source; UndoLoadXml brings back the one it
        /// replaced.
        /// </summary>
        public bool LoadXml(string xmlPath)
        {
            string catalogue = GeneralUtility.AssemblyReaderXmlFile;
            try
            {
                ReadAssemblies(xmlPath).ToList();
                previousSource = File.Exists(catalogue) ? File.ReadAllText(catalogue) : string.Empty;
                File.Copy(xmlPath, catalogue, true);
                return true;
            }
            catch (Exception ex)
            {
                SendNotification("Xml [ " + xmlPath + " ] is not valid: " + ex.Message, LogType.Error, NotifyType.Message);
            }
            return false;
        }

        public bool UndoLoadXml()
        {
            if (previousSource == null)
            {
                SendNotification("Nothing to undo.", LogType.Info, NotifyType.Message);
                return false;
            }
            if (previousSource.Length == 0)
            {
                File.Delete(GeneralUtility.AssemblyReaderXmlFile);
            }
            else
            {
                File.WriteAllText(GeneralUtility.AssemblyReaderXmlFile, previousSource);
            }
            previousSource = null;
            return true;
        }

        /// <summary>
        /// Takes the assembly with this path out of the catalogue; false when it is not there.
        /// </summary>
        public bool RemoveAssembly(string assemblyPath)
        {
            try
            {
                XElement catalogue = XElement.Load(GeneralUtility.AssemblyReaderXmlFile);
                List<XElement> assemblies = catalogue.Elements(XmlConstants.ASSEMBLIES).Elements(XmlConstants.ASSEMBLY)
                    .Where(xe => xe.Attribute(XmlConstants.PATH).Value == assemblyPath).ToList();
                assemblies.Remove();
                catalogue.Save(GeneralUtility.AssemblyReaderXmlFile);
                return assemblies.Count > 0;
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception at RemoveAssembly; Ex: {0}, st: {1}", ex.Message, ex.StackTrace);
            }
            return false;
        }

        public void SendNotification(string message, LogType logType, NotifyType notifyType)
        {
            if (logType == LogType.Error)
            {
                AgentLogger.Instance.Log.Error(message);
            }
            else
            {
                AgentLogger.Instance.Log.Info(message);
            }
            Raise(OnNotify, new ApiNotifyEventArgs(message, logType, notifyType));
        }

        /// <summary>
        /// Shows or hides the hint that IIS application pools should be recycled.
        /// </summary>
        public void ToggleRecycleAppPool(bool isVisible)
        {
            Raise(OnRecycleAppPoolToggled, new ToggleEventArgs(isVisible));
        }

        public void PublishSourceLoaded()
        {
            Raise(OnSourceLoaded, EventArgs.Empty);
        }

        public void PublishReset()
        {
            Raise(OnReset, EventArgs.Empty);
        }

        public void PublishAPIAdded(List<AssemblyModel> assemblyModels)
        {
            Raise(OnAPIAdded, new MoveEventArgs(assemblyModels));
        }

        public void PublishAPIRemoved(IEnumerable<AssemblyModel> assemblyModels)
        {
            Raise(OnAPIRemoved, new MoveEventArgs(assemblyModels.ToList()));
        }

        public void PublishSaved(bool isInstrument)
        {
            Raise(OnSaved, new SaveEventArgs(isInstrument));
        }

        public void PublishSnkAdded(string assemblyPath, string snk)
        {
            Raise(OnSnkAdded, new SnkEventArgs(assemblyPath, snk));
        }

        public void PublishComponentAdded(string component)
        {
            Raise(OnComponentAdded, new ComponentEventArgs(component));
        }

        public void PublishSelectionChanged(ObservableCollection<AssemblyModel> assemblyModels, ApiAction apiAction, bool isClear)
        {
            Raise(OnSelectionChanged, new SelectionChangeEventArgs(assemblyModels, apiAction, isClear));
        }

        public void PublishCopyScript(string assemblyName)
        {
            Raise(OnCopyScript, new CopyScriptEventArgs(assemblyName));
        }

        public void PublishExpandCollapsed(bool isExpand)
        {
            Raise(OnExpandCollapsed, new ExpandEventArgs(isExpand));
        }

        /// <summary>
        /// Each Assembly element needs all six attributes, as the weaver reads them.
        /// </summary>
        private static IEnumerable<AssemblyModel> ReadAssemblies(string xmlPath)
        {
            return XElement.Load(xmlPath).Elements(XmlConstants.ASSEMBLIES).Elements(XmlConstants.ASSEMBLY).Select(xe => new AssemblyModel(
                xe.Attribute(XmlConstants.NAME).Value,
                xe.Attribute(XmlConstants.PATH).Value,
                xe.Attribute(XmlConstants.FULLNAME).Value,
                xe.Attribute(XmlConstants.ARCHITECTURE).Value,
                xe.Attribute(XmlConstants.RUNTIME).Value,
                xe.Attribute(XmlConstants.STRONG_NAME_KEY).Value,
                xe));
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null)
            {
                handler(this, args);
            }
        }

        private void Raise(EventHandler handler, EventArgs args)
        {
            if (handler != null)
            {
                handler(this, args);
            }
        }
    }
}
