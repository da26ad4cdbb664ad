/*
 * Describes one intercepted method call: the target object, its arguments, the method and class
 * names, a component label and, for simple values, the return value. The target and its arguments
 * are held by weak references, so a signature never keeps them from being garbage-collected. Once
 * the target is collected, ThisObject returns null and ThisObjectType can fall back to null. The
 * web constructor parses a raw payload array, while the other constructors take the names
 * directly. The chained constructors layer a component name and then arguments over the
 * three-argument form, and the component defaults to "POCO" whenever no name is given.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DotNetAgent
{
    public class JointPointSignature : IJointPointSignature
    {
        /// <summary>
        /// Holds the raw payload as passed to the web constructor; only PrepareSignature reads it.
        /// </summary>
        private object data;
        private WeakReference weakRefForThisObj;
        private string thisObjectType;
        private object returnObj;

        /// <summary>
        /// used for web to create siagture
        /// </summary>
        /// <param name="data"></param>
        public JointPointSignature(object data)
        {
            this.data = data;
            // If data is not an object[], PrepareSignature leaves MethodName, MethodArgs and the
            // weak reference unset, so MethodArgs stays null for such a signature.
            PrepareSignature();
            SetComponent(string.Empty);
        }

        /// <summary>
        /// used for ADO.Net, where jump-in method signature does not have the this object or any method/class info
        /// </summary>
        /// <param name="thisObjectType">this condition will be used for ADO.Net</param>
        /// <param name="methodName"></param>
        /// <param name="className"></param>
        public JointPointSignature(string thisObjectType, string methodName, string className, string componentName)
        {
            this.thisObjectType = thisObjectType;
            // A weak reference to null makes ThisObject return null, so ThisObjectType and
            // ToString fall back to the type string passed in.
            this.weakRefForThisObj = new WeakReference(null);
            this.MethodName = methodName;
            this.ClassName = className;
            SetComponent(componentName);
            MethodArgs = new List<System.WeakReference>();
        }

        public JointPointSignature(object thisObject, string methodName, string className)
        {
            this.thisObjectType = thisObject == null ? string.Empty : thisObject.GetType().ToString();
            this.weakRefForThisObj = new WeakReference(thisObject);
            this.MethodName = methodName;
            this.ClassName = className;
            MethodArgs = new List<System.WeakReference>();
            SetComponent(string.Empty);
        }

        public JointPointSignature(object thisObj, string methodName, string className, string context)
            : this(thisObj, methodName, className) 
        {
            // This runs after the chained constructor has already set "POCO", and replaces it only
            // when context is non-empty.
            SetComponent(context);        
        }

        public JointPointSignature(object thisObj, string methodName, string className, string context, object[] paraObjects)
            : this(thisObj, methodName, className, context)
        {
            SetMethodArgs(paraObjects);                    
        }

        private void SetMethodArgs(object[] args)
        {
            // Null arguments are skipped rather than stored, so when any argument is null,
            // positions in MethodArgs no longer line up with parameter positions.
            if (args == null) return;
            foreach (var arg in args)
            {
                if(arg != null)
                    MethodArgs.Add(new WeakReference(arg));
            }
        }

        private void SetComponent(string componentName)
        {
            if (!string.IsNullOrEmpty(componentName))
                ComponentName = componentName;
            else
                ComponentName = "POCO";
        }

        public object ThisObject
        {
            get
            {
                // Returns null when no weak reference was ever set (the web payload was not an
                // array) or when the target has been collected.
                return weakRefForThisObj!=null? weakRefForThisObj.IsAlive?weakRefForThisObj.Target : null:null;
            }
        }

        public object ReturnObject
        {
            get
            {
                return returnObj;
            }
        }

        //for ADO.Net. This property is used only for creating Metric Names
        public string ThisObjectType { 
            get
            {
                // An explicit type string wins. Otherwise the live target's runtime type name is
                // used, and the result is null when neither is available.
                return !string.IsNullOrEmpty(thisObjectType)
                    ? thisObjectType
                    : (weakRefForThisObj!=null ? (weakRefForThisObj.IsAlive ?weakRefForThisObj.Target.GetType().ToString() :null) :null);
            }
            set
            {
                thisObjectType = value;
            }
        }

        public IList<System.WeakReference> MethodArgs { get; private set; }

        public string MethodName { get; set; }

        public string ClassName { get; private set; }

        public string ComponentName { get; private set; }

        private void PrepareSignature()
        {
            if (AgentLogger.Instance.Log.IsDebugEnabled)
            {
                AgentLogger.Instance.Log.Debug("Preparing signature");
            }
            try
            {
                // The array is read as target object first, then arguments, then the method name
                // last. Example: { app, "x", null, "System.Web.HttpApplication.InitModulesCommon"
                // } gives ThisObject app, MethodArgs holding only "x", and that MethodName.
                var objArray = data as object[];
                if (objArray != null)
                {
                    if (AgentLogger.Instance.Log.IsDebugEnabled)
                    {
                        AgentLogger.Instance.Log.Debug("objArray count: " + objArray.Length);                 
                    }
                    bool isStatic = false;
                    int argIndex = 0;
                    if (!isStatic)
                    {
                        // A null first element is logged, but argIndex stays 0, so the loop starts
                        // at element 0 and the null is skipped there. An empty array makes this
                        // index throw; the catch below logs it and MethodArgs stays null.
                        if (objArray[0] != null)
                        {
                            weakRefForThisObj = new System.WeakReference(objArray[0]);
                            argIndex = 1;
                        }
                        else
                        {
                            AgentLogger.Instance.Log.CriticalError("Thisobject is null");
                        }
                    }
                    if (MethodArgs == null)
                    {
                        MethodArgs = new List<System.WeakReference>();
                    }
                    for (int i = argIndex; i < objArray.Length - 1; i++) //don't include last element as it is method name
                    {
                        if (objArray[i] != null)
                        {
                            MethodArgs.Add(new System.WeakReference(objArray[i]));
                        }
                    }
                    // The as cast gives a null MethodName when the last element is not a string,
                    // and a null name never passes CreateModule's name check.
                    this.MethodName = objArray[objArray.Length - 1] as string;
                    if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("MethodName: {0}", MethodName);
                }

            }
            catch (Exception ex)
            {
                if (AgentLogger.Instance.Log.IsFatalEnabled) AgentLogger.Instance.Log.CriticalErrorFormat("Error in preparing the JoinPointSignature: {0}", ex.Message);
                if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.InfoFormat("JoinPointSignature stack trace: {0}", ex.StackTrace);
            }
        }

        private bool IsFunctionStatic(ref object[] objArray)
        {
            bool retValue = false;
            try
            {
                retValue = (bool)objArray[objArray.Length - 2];
            }
            catch (Exception)
            {
            }
            return retValue;
        }

        /// <summary>
        /// Example: with no live target, type "System.Data.SqlClient.SqlCommand" and method
        /// "ExecuteReader" give "System.Data.SqlClient.SqlCommand.(ExecuteReader)". A live target
        /// uses its own ToString instead.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(ThisObject != null ? ThisObject.ToString() : ThisObjectType);
            sb.Append('.').Append('(').Append(MethodName).Append(')');
            return sb.ToString();
        }

        public void SetReturnObject(object retObj)
        {
            // Only a boxed int, float, long, double, bool or decimal is kept. Strings, other value
            // types and objects are ignored, and any earlier value stays in place.
            if ((retObj is int) || (retObj is float) || (retObj is long) || (retObj is double) || (retObj is bool) || (retObj is decimal))
            {
                returnObj = retObj;
            }
        }
    }
}
