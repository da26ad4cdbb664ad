using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.Communication.Response;
using DotNetAgent.BasicTypes.Config;



namespace DotNetAgent.Communication
{
    /// <summary>
    /// Owns one background writer thread and one TCP connection; items are sent one at a time in
    /// queue order, except that a failed item is re-added at the tail.
    /// </summary>
    public class DataWriterQueue : IDisposable
    {
        private readonly string _host;
        private readonly int _port;
        private readonly BlockingCollection<DataWorkItem> _queue;
        private readonly Thread _workerThread;
        private TcpClient _writerClient;
        private static readonly TimeSpan DefaultWriterReconnectBackoff = TimeSpan.FromSeconds(2);
        private const int DefaultSendTimeoutMs = 5000; // 5 seconds send timeout to prevent indefinite blocking
        private const int DefaultConnectTimeoutMs = 3000; // connection timeout guard
        private volatile bool _stopped = false;
        private readonly object _sync = new object();

        public DataWriterQueue(string host, int port, int queueCapacity)
        {
            _host = host;
            _port = port;
            // Bounded: when queueCapacity items are waiting, TryAdd blocks up to its timeout and
            // then reports false instead of growing memory.
            _queue = new BlockingCollection<DataWorkItem>(queueCapacity);
            // Background thread so a stuck send cannot keep the process alive after the host
            // exits.
            _workerThread = new Thread(WriterLoop) { IsBackground = true, Name = $"DataWriter-{host}:{port}" };
            _workerThread.Start();
        }

        /// <summary>
        /// Try to enqueue an item. millisTimeout controls whether we block briefly when queue is full.
        /// Returns true if enqueued. If queue full and we return false, caller should drop and increment dropped metric.
        /// </summary>
        public bool TryEnqueue(DataWorkItem item, int millisTimeout = 100)
        {
            try
            {
                // Throws once CompleteAdding has run (after Dispose); the catch turns that into a
                // plain false.
                return _queue.TryAdd(item, millisTimeout);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void EnsureConnected()
        {
            lock (_sync)
            {
                // A live client is reused; only a missing or dead one triggers a reconnect.
                if (_writerClient != null && IsClientUsable(_writerClient))
                    return;

                // close old client if present
                try { _writerClient?.Close(); } catch { }

                // create new TcpClient and connect with timeout
                _writerClient = ConnectSyncWithTimeout(_host, _port, DefaultConnectTimeoutMs);
                try
                {
                    // These repeat what ConnectSyncWithTimeout already set, so either place alone
                    // keeps the timeouts applied.
                    _writerClient.NoDelay = true;
                    _writerClient.SendTimeout = DefaultSendTimeoutMs;
                }
                catch { }
                AgentLogger.Instance.Log.Info($"DataWriter connected to {_host}:{_port}");
            }
        }

        private void WriterLoop()
        {
            TimeSpan backoff = DefaultWriterReconnectBackoff;

            while (!_stopped)
            {
                try
                {
                    DataWorkItem item = null;
                    try
                    {
                        // Take throws InvalidOperationException once the queue is completed and
                        // empty, which is how Dispose ends this loop after draining.
                        item = _queue.Take(); // blocks until item available
                    }
                    catch (InvalidOperationException)
                    {
                        // queue closed
                        return;
                    }

                    if (item == null) continue; // defensive

                    // Ensure connection
                    try
                    {
                        EnsureConnected();
                    }
                    catch (Exception ex)
                    {
                        AgentLogger.Instance.Log.ErrorFormat("DataWriter failed to connect: {0}", ex.ToString());
                        // requeue item for retry if the queue has room; otherwise drop
                        bool requeued = TryRequeue(item);
                        if (!requeued)
                            AgentLogger.Instance.Log.Warn("DataWriter drop after connection failure and queue busy.");
                        // wait before reconnecting (backoff)
                        Thread.Sleep(backoff);
                        // Pauses grow 2s, 4s, 8s, then stay at 10s until a send succeeds.
                        backoff = IncreaseBackoff(backoff);
                        continue;
                    }

                    // Acquire pooled buffer
                    byte[] buffer = null;
                    try
                    {
                        var outbound = item.CanEncode ? EncodeTo64(item.Payload) : item.Payload;
                        // Two extra bytes for the CRLF terminator appended after the payload.
                        int max = outbound.Length + 2;
                        buffer = LightweightBytePool.Rent(max);
                        // ASCII writes one byte per char, so written equals outbound.Length and
                        // the +2 always fits.
                        int written = Encoding.ASCII.GetBytes(outbound, 0, outbound.Length, buffer, 0);
                        buffer[written++] = 13; buffer[written++] = 10; // CRLF

                        // send synchronously
                        lock (_sync)
                        {
                            var ns = _writerClient.GetStream();
                            ns.Write(buffer, 0, written);
                            // With SendTimeout at 5s, a stalled peer makes Write throw rather than
                            // block the worker forever.
                            ns.Flush();
                        }

                        // success -> reset backoff
                        backoff = DefaultWriterReconnectBackoff;
                    }
                    catch (Exception ex)
                    {
                        // Write failed. Close client to force reconnect and requeue.
                        AgentLogger.Instance.Log.ErrorFormat("DataWriter send error: {0}", ex.ToString());
                        try { _writerClient?.Close(); } catch { }
                        // Nulling the client makes the next EnsureConnected build a fresh
                        // connection.
                        _writerClient = null;

                        bool requeued = TryRequeue(item);
                        if (!requeued)
                            AgentLogger.Instance.Log.Warn("DataWriter drop after send error and queue busy.");

                        // backoff then continue loop to reconnect
                        Thread.Sleep(backoff);
                        backoff = IncreaseBackoff(backoff);
                        continue;
                    }
                    finally
                    {
                        if (buffer != null)
                        {
                            // Runs on both success and failure, so every rented buffer goes back
                            // to the pool exactly once.
                            LightweightBytePool.Return(buffer);
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    AgentLogger.Instance.Log.ErrorFormat("DataWriter unexpected error: {0}", ex.ToString());
                    // Fixed pause so a repeating unexpected error does not spin the thread.
                    Thread.Sleep(DefaultWriterReconnectBackoff);
                }
            }
        }

        private static string EncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(toEncode);
            return System.Convert.ToBase64String(toEncodeAsBytes);
        }

        private bool TryRequeue(DataWorkItem item)
        {
            try
            {
                // short bounded attempt; if queue stays full we'll return false
                return _queue.TryAdd(item, 200);
            }
            catch
            {
                return false;
            }
        }

        private static TimeSpan IncreaseBackoff(TimeSpan current)
        {
            // Doubles the pause with a 10,000 ms ceiling, e.g. 8s becomes 10s, not 16s.
            TimeSpan next = TimeSpan.FromMilliseconds(Math.Min(current.TotalMilliseconds * 2, 10_000)); // cap 10s
            return next;
        }

        public void Dispose()
        {
            // Set before CompleteAdding so the loop stops even when it wakes for an item.
            _stopped = true;
            try { _queue.CompleteAdding(); } catch { }
            try
            {
                // Waits up to 2s for the worker to finish; Interrupt then breaks a blocking Take
                // or Sleep.
                if (!_workerThread.Join(2000))
                {
                    // interrupt if it doesn't exit quickly
                    try { _workerThread.Interrupt(); } catch { }
                }
            }
            catch { }
            try { _writerClient?.Close(); } catch { }
            _writerClient = null;
        }

        /// <summary>
        /// Connect to host:port with timeout (sync API).
        /// </summary>
        private static TcpClient ConnectSyncWithTimeout(string host, int port, int timeoutMs)
        {
            TcpClient client = new TcpClient();
            try
            {
                var iar = client.BeginConnect(host, port, null, null);
                // BeginConnect alone has no timeout; waiting on its handle bounds the connect to
                // timeoutMs.
                bool success = iar.AsyncWaitHandle.WaitOne(timeoutMs);
                if (!success)
                {
                    try { client.Close(); } catch { }
                    throw new TimeoutException("Connect timed out.");
                }

                // EndConnect will throw SocketException if connection failed
                client.EndConnect(iar);

                // configure
                try
                {
                    client.NoDelay = true;
                    client.SendTimeout = DefaultSendTimeoutMs;
                }
                catch { }
                return client;
            }
            catch
            {
                // Any failure closes the half-made client before rethrowing, so no socket leaks to
                // the caller.
                try { client.Close(); } catch { }
                throw;
            }
        }
        /// <summary>
        /// Lightweight check to see whether the underlying TCP socket is still usable.
        /// Uses non-blocking Available/Poll checks.
        /// </summary>
        private static bool IsClientUsable(System.Net.Sockets.TcpClient c)
        {
            try
            {
                if (c == null) return false;
                if (!c.Connected) return false;

                var sock = c.Client;
                if (sock == null) return false;

                // Non-blocking probe: if poll + Available indicates remote-closed -> not usable
                bool pollRead = sock.Poll(1, System.Net.Sockets.SelectMode.SelectRead);
                bool noDataAvailable = sock.Available == 0;
                if (pollRead && noDataAvailable)
                {
                    // remote closed or connection in bad state
                    return false;
                }

                // Best-effort flag checks: If the client was closed locally, SocketException will be thrown
                // We'll treat exceptions as "not usable"
                return true;
            }
            catch
            {
                return false;
            }
        }

    }
}
