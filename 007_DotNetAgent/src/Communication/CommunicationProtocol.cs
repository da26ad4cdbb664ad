/*
 * Base for agent transports: it holds the report timestamps and serializes data into the common
 * three-element payload. Sending, connecting and lifecycle calls are left to derived classes.
 * Times are milliseconds since 1970-01-01, taken from UTC.
 */
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Protocol;
using System;
using System.Collections.Generic;


namespace DotNetAgent.Communication
{
    public abstract class CommunicationProtocol : ICommunicationProtocol
    {
        private readonly DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);
        public CommunicationProtocol(IConfigurationManager configManager)
        {
            // The first report window starts at construction time; only derived classes can move
            // it, through the protected setter.
            LastReportedTime = (long)(DateTime.UtcNow - baseTime).TotalMilliseconds;
        }

        protected long LastReportedTime
        {
            get; set;
        }

        protected long CurrMilliSeconds
        {
            // Recomputed on every read, so two reads in one payload can differ by a few
            // milliseconds.
            get { return (long)(DateTime.UtcNow - baseTime).TotalMilliseconds; }
        }
        

        /// <summary>
        /// Only list items that implement IJSONWriter add to the payload. Other items, an empty
        /// list, null or any other data type give an empty third element. Example: LastReportedTime
        /// 1000 and a current time of 5000 produce [1000, 5000, [...]].
        /// </summary>
        public virtual string CreateData(string operation, object data)
        {
            List<IProtocolWriter> dataHandlers = data as List<IProtocolWriter>;
            List<object> dataList = new List<object>();

            if (dataHandlers != null)
            {
                if (dataHandlers.Count > 0)
                {
                    foreach (IProtocolWriter handler in dataHandlers)
                    {
                        IJSONWriter jsonProtocolWriter = handler as IJSONWriter;
                        if (jsonProtocolWriter != null)
                        {
                            jsonProtocolWriter.AddJSONObject(dataList);
                        }
                    }
                }
            }

            long firstParam = LastReportedTime;
            // A trace covers only the current moment, so both times come from the clock instead of
            // the last report.
            if (operation == "trace")
            {
                firstParam = CurrMilliSeconds;
            }

            string jsonData = JSONAdaptor.JSONFormatter.Instance.ToJSON(new List<object>() { firstParam, CurrMilliSeconds, dataList });
            return jsonData;
        }

        public abstract object GetConnectionInfo(string applicationName, object param);
        public abstract ICommunicationStatus Connect(object param);
        public abstract ICommunicationStatus Send(object data);
        public abstract ICommunicationStatus Send(string operation, object data, object additionalInfo);
        public abstract ICommunicationStatus SendThreadProfileData(string operation, object data, object additionalInfo);
        public abstract ICommunicationStatus SendException(object data, object additionalInfo);
        public abstract void SendAgentConfig(object data, object additionalInfo);
        public abstract void Initialize(string instanceName);
        public abstract void Stop(object param);
        public abstract IResponseManager ResponseManager { get; protected set; }
    }
}
