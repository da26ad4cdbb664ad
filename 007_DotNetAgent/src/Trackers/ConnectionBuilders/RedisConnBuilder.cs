/*
 * Builds connection info for a Redis call by reading host and port from the intercepted client
 * object through reflection. Two client shapes are recognized by type name: one with public Host
 * and Port properties, and one whose servers field holds host:port strings. Unrecognized types,
 * missing members or null values fall back to "UnknownHost" and port 6379. BuildComponent picks
 * the component name from the host held in ConnectionInfo.
 */
using System;
using System.Collections;
using System.Security;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;
using System.Reflection;

namespace DotNetAgent.Trackers.ConnectionBuilders
{
    [SecuritySafeCritical]
    public class RedisConnBuilder : ConnectionInfoBuilder
    {
        private int DEFAULT_PORT = 6379;
        public RedisConnBuilder(IJointPointSignature signature) : base(signature)
        {
            IsExternal = true;
        }

        [SecuritySafeCritical]
        public override void BuildServer()
        {
            try
            {
                object hostObj = null;
                object portObj = null;


                string host = "UnknownHost";
                int port = DEFAULT_PORT;

                // Type names below are lowercased and matched by substring, so any type whose full
                // name contains the text also matches.
                object thisObj = Signature.ThisObject;

                //If the targets are:
                //package: ServiceStack.Redis.dll
                //class: ServiceStack.Redis.RedisClient
                if (thisObj.GetType().FullName.ToLower().Contains("servicestack.redis.redisclient"))
                {
                    // Only public instance properties are read; either one may be absent, leaving
                    // its fallback in place.
                    PropertyInfo hostProp = thisObj.GetType().GetProperty("Host", BindingFlags.Instance | BindingFlags.Public);
                    if (hostProp != null)
                        hostObj = hostProp.GetValue(thisObj, null);

                    PropertyInfo portProp = thisObj.GetType().GetProperty("Port", BindingFlags.Instance | BindingFlags.Public);
                    if (portProp != null)
                        portObj = portProp.GetValue(thisObj, null);
                }
                else if (thisObj.GetType().FullName.ToLower().Contains("stackexchange.redis.connectionmultiplexer"))
                {
                    //If the targets are
                    //package:  StackExchange.Redis.dll 
                    //class:  StackExchange.Redis.ConnectionMultiplexer
                    //The first entry of the servers table gives host:port

                    FieldInfo serversField = thisObj.GetType().GetField("servers", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    // The field may be non-public; only a Hashtable value is handled, and anything
                    // else keeps the fallbacks.
                    if (serversField != null)
                    {
                        object serversObj = serversField.GetValue(thisObj);
                        if (serversObj != null && serversObj is Hashtable)
                        {
                            Hashtable serversHashTable = serversObj as Hashtable;

                            // Hashtable enumeration order is not defined, so with several servers
                            // the entry used is whichever comes first; the loop breaks after one.
                            foreach (DictionaryEntry de in serversHashTable)
                            {
                                string val = Convert.ToString(de.Value);
                                // For example, "cache1:6380" gives host "cache1" and port "6380";
                                // a value without a colon gives only a host and keeps port 6379.
                                string[] vals = val.Split(':');

                                hostObj = vals.Length > 0 ? vals[0] : null;
                                portObj = vals.Length > 1 ? vals[1] : null; 
                                break;
                            }
                        }
                    }
                }

                if (hostObj != null)
                    host = hostObj.ToString();
                // A non-numeric port text makes Convert.ToInt32 throw; the catch then logs it and
                // SetConnectionInfo is skipped.
                if (portObj != null)
                    port = Convert.ToInt32(portObj);
                
                SetConnectionInfo(host, port);				
		
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at BuildServer in RedisConnBuilder : {0}" , e.Message);
            }
        }

        public override void BuildComponent()
        {
            // Hosts ending in ".redis.cache.windows.net" are Azure Cache for Redis endpoints; a
            // null ConnectionInfo or empty host falls through to REDIS.
            if (this.ConnectionInfo != null && !string.IsNullOrEmpty(this.ConnectionInfo.HostNameOrIP) && this.ConnectionInfo.HostNameOrIP.EndsWith(".redis.cache.windows.net"))
            {
                ComponentName = "AZURE_REDIS";
            }
            else
                ComponentName = "REDIS";
        }
    }
}
