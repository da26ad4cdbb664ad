/*
 * Sends agent data to the external exporter through TcpExporter. The static Connect sends a raw
 * connect payload once, when the agent starts. The instance method Send turns a transaction
 * payload into JSON and posts it. Both methods catch every exception and log it, then return
 * whatever response was set, which is null if TcpExporter never returned. Send also counts socket
 * errors for its own instance.
 */
using System;
using System.Net.Sockets;
using WelreRel.DotNetAgent.Logging;
using JSONAdaptor;
using DotNetAgent.Communication;
using DotNetAgent.BasicTypes.Config;

namespace DotNetAgent.AllTraces
{
	/// <summary>
	/// Connector to the External Exporter for agent data.
	/// Uses TcpExporter to serve still valid API of TraceProcessorConnector
	/// Used to Connect while agent app starts. Send() is used to send optimized transaction data
	/// </summary>
	public class TraceProcessorConnector
	{
		public int SendFailedCounter
		{
			get { return sendFailedCounter; }
		}
		/// <summary>
		/// Goes up only when TcpExporter reports a socket error, never on exceptions; nothing in
		/// this class resets it.
		/// </summary>
		private int sendFailedCounter = 0;

		public TraceProcessorConnector() 
		{
			sendFailedCounter = 0;
		}

		public static Object Connect(IAgentConfig agentConfig, String connectPayload, Object connectResponseInfo)
		{
			Object response = null;

			try
			{	
				if (AgentLogger.Instance.Log.IsDebugEnabled)
				AgentLogger.Instance.Log.DebugFormat("TraceProcessorConnector: Connecting to exporter. Channel={0}, Host={1}, StatusPort={2}",
					agentConfig.CollectorInfo.ExporterChannelType, agentConfig.CollectorInfo.ExporterHost, agentConfig.CollectorInfo.ExporterStatusPort);

				// Use TcpExporter for the connect request
				bool isSocketError = false;
				// The connect payload goes out as given, without JSON serialization, and its flag
				// pattern is the reverse of the one Send uses.
				response = TcpExporter.Send(agentConfig, true, connectPayload, false, true, out isSocketError);

				if (AgentLogger.Instance.Log.IsInfoEnabled)
				AgentLogger.Instance.Log.InfoFormat("TraceProcessorConnector: Exporter connect completed. HasResponse={0}, SocketError={1}", response != null, isSocketError);
			}
			catch(Exception e)
			{
				AgentLogger.Instance.Log.ErrorFormat("TraceProcessorConnector.Connect: Failed to connect to exporter. Host={0}, Error={1}",
					agentConfig.CollectorInfo.ExporterHost, e.ToString());
			}

			return response;
		}
		
		public Object Send(IAgentConfig agentConfig, object payload)
		{
			Object response = null;

			try
			{
				// serializes the optimized transaction data into json string
				string jsonData = JSONFormatter.Instance.ToJSON(payload);

				if (AgentLogger.Instance.Log.IsDebugEnabled)
				AgentLogger.Instance.Log.DebugFormat("TraceProcessorConnector: Sending transaction to exporter. PayloadSize={0} chars, Channel={1}",
					jsonData?.Length ?? 0, agentConfig.CollectorInfo.ExporterChannelType);

				bool isSocketError = false;
				// 'synchronous` flag for posting of optimized transaction is true now
				response = TcpExporter.Send(agentConfig, false, jsonData, true, false, out isSocketError);

				// Only the socket-error flag counts as a failure, so a null response without that
				// flag is logged as a success.
				if (isSocketError)
				{
					sendFailedCounter++;
					AgentLogger.Instance.Log.WarnFormat("TraceProcessorConnector: Exporter send failed (socket error). FailedCount={0}, Host={1}:{2}",
						sendFailedCounter, agentConfig.CollectorInfo.ExporterHost, agentConfig.CollectorInfo.ExporterDataPort);
				}
				else
				{
					if (AgentLogger.Instance.Log.IsDebugEnabled)
					AgentLogger.Instance.Log.Debug("TraceProcessorConnector: Payload sent to exporter successfully.");
				}
			}
			catch(Exception ex)
			{
				// Serialization or exporter exceptions end up here without raising
				// sendFailedCounter.
				AgentLogger.Instance.Log.ErrorFormat("TraceProcessorConnector.Send: Unhandled exception sending to exporter. FailedCount={0}, Error={1}",
					sendFailedCounter, ex.ToString());
			}
			
			return response;
		}
	}
}
