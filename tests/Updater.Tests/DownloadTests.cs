/*
 * Tests the update controller's download against a local HTTP server that runs on a background
 * thread. The constructor finds a free loopback port, starts the listener and makes a temp folder,
 * and Dispose closes the listener. Download builds a config that points at the server, hooks the
 * controller's success and failure events to one wait handle, and blocks until one of them fires.
 * The server sends the same body for every path but returns status 200 only for /agent.msi, so a
 * found package and a missing one differ by status alone.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AutoUpdate;
using Xunit;

namespace Updater.Tests
{
    // The update controller downloads the new package from the update server into the configured file.
    public class DownloadTests : IDisposable
    {
        private readonly HttpListener server = new HttpListener();
        private readonly string prefix;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "upd-" + Guid.NewGuid().ToString("N"));

        public DownloadTests()
        {
            // Binding to port 0 lets the OS pick a free port. The probe is stopped at once so that
            // HttpListener can take that port for its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            prefix = "http://127.0.0.1:" + port + "/";
            server.Prefixes.Add(prefix);
            server.Start();
            // The serve loop runs as a background thread, so it does not keep the process alive.
            new Thread(Serve) { IsBackground = true }.Start();
            Directory.CreateDirectory(folder);
        }

        private void Serve()
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose has closed the listener, and returning then ends
                // the thread.
                try { context = server.GetContext(); } catch { return; }
                byte[] body = Encoding.ASCII.GetBytes("package");
                // For example, a request for /missing.msi gets 404 but still receives the body
                // "package". The failure test expects "404" in the controller's message.
                context.Response.StatusCode = context.Request.Url.AbsolutePath == "/agent.msi" ? 200 : 404;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            server.Close();
        }

        /// <summary>
        /// Hands the config to CreateController. Its actions do nothing, and its events are never
        /// raised here.
        /// </summary>
        private class View : IAutoUpdateView
        {
            public View(AutoUpdateConfig config) { Config = config; }
            public AutoUpdateConfig Config { get; private set; }
            public void DownloadNew() { }
            public void UninstallAndInstall() { }
            public event EventHandler UpdateCompleted;
            public event EventHandler<LogEventArgs> LogEvent;
        }

        private string Download(string path, string file, out bool succeeded)
        {
            var config = new AutoUpdateConfig(prefix + path, "2.0", file);
            UpdateApplicationController controller = UpdateApplicationController.CreateController(new View(config));
            var done = new ManualResetEvent(false);
            bool ok = false;
            string message = null;
            // Both handlers set the same handle, so the wait ends on the first outcome. ok stays
            // false unless the success event fired.
            controller.DownloadSuccess += (s, e) => { ok = true; message = e.EventMessage; done.Set(); };
            controller.DownloadFailed += (s, e) => { message = e.EventMessage; done.Set(); };
            controller.DownloadNewVersion();
            // Waits up to 30 seconds, so a stalled download fails the test instead of hanging it.
            Assert.True(done.WaitOne(30000));
            succeeded = ok;
            return message;
        }

        [Fact]
        public void DownloadSavesFileAndReportsSuccess()
        {
            string file = Path.Combine(folder, "newAgent.msi");
            bool ok;
            string message = Download("agent.msi", file, out ok);
            Assert.True(ok);
            Assert.Contains("successfully downloaded", message);
            Assert.Equal("package", File.ReadAllText(file));
        }

        [Fact]
        public void MissingPackageReportsFailure()
        {
            bool ok;
            string message = Download("missing.msi", Path.Combine(folder, "none.msi"), out ok);
            Assert.False(ok);
            Assert.Contains("404", message);
        }
    }
}
