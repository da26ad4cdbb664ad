/*
 * Describes an intercepted call: target object, argument list, method and type names, component
 * name, and a return value set through SetReturnObject.
 */
namespace DotNetAgent.BasicTypes
{
    using System;
    using System.Collections.Generic;

    public interface IJointPointSignature
    {
        object ThisObject { get; }

        /// <summary>
        /// Arguments are held as WeakReference, so an argument can be garbage collected and its
        /// Target then reads as null.
        /// </summary>
        IList<WeakReference> MethodArgs { get; }

        string MethodName { get; set; }

        string ThisObjectType { get; set; }

        object ReturnObject { get; }

        void SetReturnObject(object returnObj);

        string ComponentName { get; }
    }
}
