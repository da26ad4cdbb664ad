/*
 * Four immutable EventArgs payloads, each filled once through its constructor and read-only from
 * outside: a notification message with its log and notify kinds, a component name, an assembly
 * name for script copying, and an expand or collapse flag.
 */
using DotNetAgent.Api.Manager.Enums;
using System;

namespace DotNetAgent.Api.Manager.ApiEventArgs
{
    public class ApiNotifyEventArgs : EventArgs
    {
        /// <summary>
        /// The values are stored exactly as given, with no null check, so a null message reaches
        /// every handler unchanged.
        /// </summary>
        public ApiNotifyEventArgs(string message, LogType logType, NotifyType notifyType)
        {
            Message = message;
            LogType = logType;
            NotifyType = notifyType;
        }

        public string Message
        {
            get; private set;
        }

        public LogType LogType
        {
            get; private set;
        }

        public NotifyType NotifyType
        {
            get; private set;
        }
    }

    public class ComponentEventArgs : EventArgs
    {
        public ComponentEventArgs(String component)
        {
            Component = component;
        }

        public String Component
        {
            get; private set;
        }
    }

    public class CopyScriptEventArgs : EventArgs
    {
        public CopyScriptEventArgs(String assemblyName)
        {
            AssemblyName = assemblyName;
        }

        public String AssemblyName
        {
            get; private set;
        }
    }

    public class ExpandEventArgs : EventArgs
    {
        /// <summary>
        /// True means expand all tree nodes and false means collapse them, as set by
        /// ExpandCollapseCommand.
        /// </summary>
        public ExpandEventArgs(bool isExpand)
        {
            IsExpand = isExpand;
        }

        public bool IsExpand
        {
            get; private set;
        }
    }
}
