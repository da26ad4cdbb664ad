/*
 * Delivers JSON payloads to an exporter over TCP or a named pipe, chosen by the collector's
 * channel type. Plain data on the Tcp channel goes to one DataWriterQueue per host:port, held in a
 * static dictionary shared by all callers. Connect sends, reply-expecting sends and the other
 * channels open a new connection per call, write one line and may read one line back as JSON.
 * Failures are caught, logged and yield null, and some are also flagged through isSocketException.
 */
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Communication;
using JSONAdaptor;
using WelreRel.DotNetAgent.Logging;
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;

using System.Collections.Concurrent;

namespace DotNetAgent.Communication
{
    public class TcpExporter
    {
        /// <summary>
        /// Capacity given to each new DataWriterQueue; once TryEnqueue refuses an item, that
        /// payload is dropped.
        /// </summary>
        private const int DefaultDataQueueCapacity = 500;
        /// <summary>
        /// Keyed by the "host:port" text, so two ports on one host get separate writers.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DataWriterQueue> DataWriters = new ConcurrentDictionary<string, DataWriterQueue>();

        public static object Send(IAgentConfig agentConfig, bool isConnect, string payload, bool canEncode, bool canGetResponseData, out bool isSocketException)
        {
            isSocketException = false;
            object responseObject = null;
            try
            {
                // A null or empty payload returns null before the channel is chosen, with
                // isSocketException still false.
                if (string.IsNullOrEmpty(payload))
                {
                    AgentLogger.Instance.Log.WarnFormat("Payload is empty.");
                    return null;
                }
                if (agentConfig.ProtectedDebugMode)
                    AgentLogger.Instance.Log.DebugFormat("Payload to exporter: {0}", payload);
                switch (agentConfig.CollectorInfo.ExporterChannelType)
                {
                    case ExporterChannelType.Tcp:
                        // A queued send returns before anything is written, so it can carry
                        // neither a reply nor a socket flag; connect sends and reply-expecting
                        // sends therefore take the direct path.
                        if (!isConnect && !canGetResponseData)
                        {
                            // For high-volume data, enqueue to a per-host:port writer to reduce connection churn
                            bool enqueued = EnqueueDataPayload(agentConfig.CollectorInfo.ExporterHost, agentConfig.CollectorInfo.ExporterDataPort, payload, canEncode);
                            if (!enqueued)
                            {
                                AgentLogger.Instance.Log.WarnFormat("Data queue full or unavailable for {0}:{1} - dropping payload.", agentConfig.CollectorInfo.ExporterHost, agentConfig.CollectorInfo.ExporterDataPort);
                            }
                            // Null is returned whether or not the payload was queued, and
                            // isSocketException stays false.
                            return null;
                        }
                        responseObject = SendDataViaTcp(agentConfig, payload, isConnect, canEncode, canGetResponseData, out isSocketException);
                        break;
                    case ExporterChannelType.NamedPipe:
                        responseObject = SendDataViaNamedPipe(agentConfig, payload, isConnect, canEncode, canGetResponseData, out isSocketException);
                        break;
                    default:
                        responseObject = SendDataViaTcp(agentConfig, payload, isConnect, canEncode, canGetResponseData, out isSocketException);
                        break;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
            return responseObject;
        }

        internal static object SendDataViaNamedPipe(IAgentConfig agentConfig, string payload, bool isConnect, bool canEncode, bool canGetResponseData, out bool isSocketException)
        {
            isSocketException = false;
            object responseObject = null;
            try
            {
                // Connect sends use the status pipe and the rest the data pipe, mirroring the
                // status and data ports on TCP.
                var pipeName = isConnect ? agentConfig.CollectorInfo.ExporterStatusPipeName : agentConfig.CollectorInfo.ExporterDataPipeName;
                AgentLogger.Instance.Log.Info("Sending payload to pipe:\\\\" + pipeName);
                // The server name "." is the local machine; Connect(2000) waits up to 2000 ms and
                // throws TimeoutException, which is logged below without setting
                // isSocketException.
                using (var pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    pipeClient.Connect(2000);
                    if (!pipeClient.IsConnected)
                    {
                        AgentLogger.Instance.Log.ErrorFormat("Failed to connect to pipe server.");
                        return null;
                    }
                    // leaveOpen true keeps the pipe open for the reply after the writer is
                    // disposed; ASCII turns non-ASCII characters into '?', while Base64 text from
                    // canEncode passes through unchanged.
                    using (StreamWriter sw = new StreamWriter(pipeClient, Encoding.ASCII, 1024, true) { AutoFlush = true })
                    {
                        if (canEncode)
                        {
                            payload = EncodeTo64(payload);
                        }
                        sw.WriteLine(payload);
                        sw.Flush();
                    }
                    if (canGetResponseData)
                    {
                        using (StreamReader sr = new StreamReader(pipeClient, Encoding.ASCII, false, 1024, true))
                        {
                            // Only the first reply line is parsed; an empty or missing line leaves
                            // the result null.
                            var readData = sr.ReadLine();
                            AgentLogger.Instance.Log.DebugFormat("Response from exporter service: {0}", readData);
                            if (!string.IsNullOrEmpty(readData))
                            {
                                responseObject = JSONFormatter.Instance.ToObject(readData);
                            }
                        }
                    }
                }
            }
            catch (TimeoutException e)
            {
                AgentLogger.Instance.Log.ErrorFormat("TimeoutException: {0}", e);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception: {0}", e);
                isSocketException = true;
            }
            return responseObject;
        }
        internal static object SendDataViaTcp(IAgentConfig agentConfig, string payload, bool isConnect, bool canEncode, bool canGetResponseData, out bool isSocketException)
        {
            isSocketException = false;
            object responseObject = null;
            // The data port is the default and connect sends switch to the status port; the chosen
            // port is reused in the SocketException warning.
            int port = agentConfig.CollectorInfo.ExporterDataPort;
            try
            {
                if (isConnect) port = agentConfig.CollectorInfo.ExporterStatusPort;
                AgentLogger.Instance.Log.Info(string.Format("Sending payload to tcp:\\\\{0}:{1}", agentConfig.CollectorInfo.ExporterHost, port));
                // This TcpClient constructor resolves the host and connects at once, so an
                // unreachable exporter throws SocketException here.
                using (TcpClient client = new TcpClient(agentConfig.CollectorInfo.ExporterHost, port))
                {
                    if (canEncode)
                        payload = EncodeTo64(payload);

                    // Rent a buffer and write payload directly to the TCP stream
                    byte[] payloadBytes = LightweightBytePool.Rent(payload.Length + 2); // +2 for \r\n
                    // Each character becomes one ASCII byte, so the rented size covers the line
                    // plus CR LF: a 300-character payload asks for 302, gets a 1024-byte bucket
                    // buffer, and byteCount ends at 302.
                    int byteCount = Encoding.ASCII.GetBytes(payload, 0, payload.Length, payloadBytes, 0);
                    payloadBytes[byteCount++] = 13; // \r
                    payloadBytes[byteCount++] = 10; // \n

                    try
                    {
                        NetworkStream stream = client.GetStream();
                        // Only the first byteCount bytes go out; the rest of a pooled buffer can
                        // still hold bytes from an earlier use, since buffers are returned without
                        // clearing.
                        stream.Write(payloadBytes, 0, byteCount);
                        stream.Flush();

                        if (canGetResponseData)
                        {
                            // Read response directly from stream instead of StreamReader
                            byte[] readBuffer = LightweightBytePool.Rent(4096);
                            using (var ms = new MemoryStream())
                            {
                                int bytesRead;
                                // Read until the reply line ends or the server closes the connection
                                while ((bytesRead = stream.Read(readBuffer, 0, readBuffer.Length)) > 0)
                                {
                                    ms.Write(readBuffer, 0, bytesRead);
                                    // Only the last byte of each read is checked, so a chunk
                                    // ending in "\n" stops the loop while a newline earlier in a
                                    // chunk does not.
                                    if (readBuffer[bytesRead - 1] == 10) break; // \n
                                }
                                
                                string readData = Encoding.ASCII.GetString(ms.ToArray());
                                responseObject = JSONFormatter.Instance.ToObject(readData);
                                // readBuffer goes back to the pool only on this path; if a read or
                                // the parse throws, it is left to the garbage collector and a
                                // later Rent allocates a new one.
                                LightweightBytePool.Return(readBuffer, false);
                            }
                        }
                        
                        // Clean close
                        try { client.Client.Shutdown(SocketShutdown.Send); } catch { }
                    }
                    finally
                    {
                        // The finally closes the socket and returns payloadBytes to the pool even
                        // when the write or read throws; the using block then disposes the client.
                        try { client.Client.Close(); } catch { }
                        LightweightBytePool.Return(payloadBytes, false);
                    }
                }
            }
            catch (ArgumentNullException e)
            {
                AgentLogger.Instance.Log.ErrorFormat("ArgumentNullException: {0}", e.ToString());
            }
            catch (SocketException e)
            {
                // Only a SocketException sets isSocketException; an ArgumentNullException, such as
                // from a null ExporterHost, and other errors are only logged.
                AgentLogger.Instance.Log.ErrorFormat("SocketException: {0}", e.Message);
                AgentLogger.Instance.Log.WarnFormat("Kindly check the exporter service is running in the endpoint {0}:{1}",
                    agentConfig.CollectorInfo.ExporterHost, port);
                isSocketException = true;
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception: {0}", e.ToString());
            }
            return responseObject;
        }

        private static string EncodeTo64(string toEncode)
        {
            // UTF-8 first, then Base64: "hé" becomes bytes 68 C3 A9 and then "aMOp", which is pure
            // ASCII.
            byte[] toEncodeAsBytes = Encoding.UTF8.GetBytes(toEncode);
            string returnValue = Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }

        private static bool EnqueueDataPayload(string host, int port, string payload, bool canEncode)
        {
            var endpoint = string.Format("{0}:{1}", host, port);
            // GetOrAdd can run this factory on several threads at once for a new endpoint; only
            // one writer is stored, though each run constructs one and logs the start message.
            var writer = DataWriters.GetOrAdd(endpoint, _ =>
            {
                var newWriter = new DataWriterQueue(host, port, DefaultDataQueueCapacity);
                AgentLogger.Instance.Log.Info(string.Format("Started DataWriter for {0}:{1} with queue capacity {2}", host, port, DefaultDataQueueCapacity));
                return newWriter;
            });

            var item = new DataWorkItem { Payload = payload, CanEncode = canEncode };
            // TryEnqueue is given 50 along with the item; a refusal is logged here and again by
            // Send, and the payload is not retried.
            var enqueued = writer.TryEnqueue(item, 50);
            if (!enqueued)
            {
                AgentLogger.Instance.Log.Warn(string.Format("Failed to enqueue data payload to {0}:{1} (queue full).", host, port));
            }
            return enqueued;
        }
    }
}
