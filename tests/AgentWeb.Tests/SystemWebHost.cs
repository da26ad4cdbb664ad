/*
 * Builds and runs a throwaway System.Web site for the tests. A temporary folder receives the
 * WebApp pages and bin, the test assemblies, a rewritten Web.config and an nginx config, and then
 * fastcgi-mono-server4 and nginx are started, joined by a Unix socket. The constructor's order
 * matters: files are written before any process starts, the optional exporter starts before
 * fastcgi so its ports reach fastcgi's environment, and the first request, made under
 * WithLicenceKey, starts the in-host agent. Requests then go through Get, and results are read
 * back through Lines and WaitForRecord from the record file that the in-host module appends to.
 * Dispose stops nginx, kills whatever is still running and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using AgentRun.Tests;

namespace AgentWeb.Tests
{
    /// <summary>
    /// Serves a temporary copy of examples/WebApp the way Mono serves System.Web: fastcgi-mono-server4 behind nginx on
    /// 127.0.0.1 (xsp4 4.2 does not load on Mono 6.8). The copy names no application (so the agent does not connect by
    /// itself), registers the test module first and the test handler for *.test, and carries the test's settings. Given
    /// settings, the Data Exporter stand-in (stubs/Exporter) answers the agent's configuration check with them, as the
    /// collector pushes them through it.
    /// </summary>
    public sealed class SystemWebHost : IDisposable
    {
        /// <summary>
        /// Tests pass this as the RUM snippet setting and then search pages for it.
        /// </summary>
        public const string Snippet = "<script>/*rum*/</script>";
        /// <summary>
        /// A fresh folder for each host, so hosts do not share files, sockets or records.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "agentweb-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// exporter stays null when no exporter config is given; Dispose skips null processes.
        /// </summary>
        private readonly Process fastcgi, nginx, exporter;
        private readonly HttpClient client = new HttpClient();
        public readonly string BaseUrl;
        public readonly string Record;

        public SystemWebHost(string collectorUrl, string exporterConfig = null, string mergePatterns = "", string dropPatterns = "")
        {
            // The examples folder is found five levels above the test output folder, so this
            // relies on the build's output layout.
            string example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../examples/WebApp"));
            string app = Path.Combine(dir, "app");
            Directory.CreateDirectory(Path.Combine(app, "bin"));
            foreach (string page in Directory.GetFiles(example, "*.aspx"))
                File.Copy(page, Path.Combine(app, Path.GetFileName(page)));
            foreach (string file in Directory.GetFiles(Path.Combine(example, "bin")))
                File.Copy(file, Path.Combine(app, "bin", Path.GetFileName(file)));
            // The AgentWeb.Tests assembly goes into bin so the host can load the module and
            // handler that the Web.config names; xUnit's assembly is copied alongside it.
            foreach (Type type in new[] { typeof(SystemWebHost), typeof(Xunit.Assert) })
                File.Copy(type.Assembly.Location, Path.Combine(app, "bin", Path.GetFileName(type.Assembly.Location)));

            Record = Path.Combine(dir, "record.txt");
            XDocument config = XDocument.Load(Path.Combine(example, "Web.config"));
            XElement settings = config.Root.Element("appSettings");
            // Removes every application.name entry, however many there are.
            settings.Elements().Where(e => (string)e.Attribute("key") == "application.name").Remove();
            // WebTestModule reads these keys from AppSettings; the configuration-check value is
            // bool.ToString ("True" or "False"), which bool.Parse reads back.
            settings.Add(Setting("test.record", Record), Setting("test.collector", collectorUrl),
                Setting("test.merge.patterns", mergePatterns), Setting("test.drop.patterns", dropPatterns),
                Setting("test.configuration.check", (exporterConfig != null).ToString()));
            XElement web = config.Root.Element("system.web");
            // AddFirst puts the test module ahead of the app's own modules.
            web.Element("httpModules").AddFirst(new XElement("add", new XAttribute("name", "WebTestModule"), new XAttribute("type", "AgentWeb.Tests.WebTestModule, AgentWeb.Tests")));
            // Maps every verb on *.test paths to TestHandler.
            web.Add(new XElement("httpHandlers", new XElement("add", new XAttribute("verb", "*"), new XAttribute("path", "*.test"),
                new XAttribute("type", "AgentWeb.Tests.TestHandler, AgentWeb.Tests"))));
            config.Save(Path.Combine(app, "Web.config"));

            // The port is released here and bound again by nginx through the listen line below.
            int port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port;
            string socket = Path.Combine(dir, "fcgi.sock");
            // Every file nginx writes (pid, error log, temp bodies) is kept in the temp folder,
            // and "daemon off" keeps nginx as the started process itself, which Dispose can wait
            // on.
            File.WriteAllText(Path.Combine(dir, "nginx.conf"), string.Join("\n",
                "daemon off;", "user root;", "pid " + dir + "/nginx.pid;", "error_log " + dir + "/nginx-error.log;", "events { }",
                "http {", "  access_log off;",
                "  client_body_temp_path " + dir + "; fastcgi_temp_path " + dir + "; proxy_temp_path " + dir + "; uwsgi_temp_path " + dir + "; scgi_temp_path " + dir + ";",
                "  server {", "    listen 127.0.0.1:" + port + ";", "    root " + app + ";",
                "    location / {", "      include /etc/nginx/fastcgi_params;", "      fastcgi_param PATH_INFO \"\";",
                "      fastcgi_param SCRIPT_FILENAME $document_root$fastcgi_script_name;", "      fastcgi_pass unix:" + socket + ";", "    }",
                "  }", "}", ""));

            // Output and error are redirected, and the empty handlers with BeginOutputReadLine
            // below keep draining them so a full pipe does not stall the server.
            var start = new ProcessStartInfo("fastcgi-mono-server4", "/applications=/:" + app + " /socket=unix:" + socket)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            if (exporterConfig != null)
            {
                Directory.CreateDirectory(Path.Combine(dir, "exporter"));
                File.WriteAllText(Path.Combine(dir, "exporter", "exporter_config.json"), exporterConfig);
                exporter = Run.Start("Exporter.exe", null, "0", "0", "0", Path.Combine(dir, "exporter-records"), Path.Combine(dir, "exporter"));
                // The exporter's first output line is read as space-separated words; words 2 and 4
                // are name:port pairs, so a second word of x:5001 and a fourth of y:5002 give
                // status port 5001 and data port 5002.
                string[] ports = exporter.StandardOutput.ReadLine().Split(' ');
                // Set on fastcgi's start info before it starts, so the in-host agent inherits
                // them.
                start.EnvironmentVariables["APM_EXPORTER_HOST"] = "127.0.0.1";
                start.EnvironmentVariables["APM_EXPORTER_STATUS_PORT"] = ports[1].Split(':')[1];
                start.EnvironmentVariables["APM_EXPORTER_DATA_PORT"] = ports[3].Split(':')[1];
            }
            fastcgi = Process.Start(start);
            fastcgi.OutputDataReceived += (s, e) => { };
            fastcgi.ErrorDataReceived += (s, e) => { };
            fastcgi.BeginOutputReadLine();
            fastcgi.BeginErrorReadLine();
            nginx = Process.Start(new ProcessStartInfo("nginx", "-c " + dir + "/nginx.conf -p " + dir) { UseShellExecute = false });
            // If waiting fails, Dispose stops the processes and removes the folder before the
            // rethrow, since a constructor that throws leaves no object for a using block to
            // dispose.
            try
            {
                // The host's agent starts with the first request.
                BehindLicence.WithLicenceKey(WaitUntilServing);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// The first request starts the application (and, in the test module, the agent behind the licence check).
        /// </summary>
        private bool WaitUntilServing()
        {
            // Loops while there is no response or nginx answers 502, which it gives while the
            // FastCGI side is not reachable; connection errors come out of .Result as
            // AggregateException and are retried.
            Stopwatch watch = Stopwatch.StartNew();
            HttpResponseMessage response = null;
            while (response == null || response.StatusCode == HttpStatusCode.BadGateway)
            {
                try
                {
                    response = client.GetAsync(BaseUrl + "/Plain.aspx").Result;
                }
                catch (AggregateException)
                {
                }
                // The 120-second limit is checked after each attempt, with 250 ms between
                // attempts.
                if (watch.Elapsed > TimeSpan.FromSeconds(120))
                    throw new TimeoutException("The System.Web host did not answer.");
                Thread.Sleep(250);
            }
            // Any status other than 200 fails the start, with the page body as the message.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new InvalidOperationException(response.Content.ReadAsStringAsync().Result);
            // Returns only once the module has recorded this first request, so the licence file
            // stays in place until the in-host agent has started; the bool only lets this serve as
            // WithLicenceKey's Func.
            return WaitForRecord(url => url == "/Plain.aspx") != null;
        }

        public HttpResponseMessage Get(string path, string header = null, string value = null)
        {
            // Paths here are always taken relative to BaseUrl.
            var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path);
            if (header != null)
                request.Headers.Add(header, value);
            return client.SendAsync(request).Result;
        }

        /// <summary>
        /// The record line (url, transaction name, response code, error) of the first finished transaction whose URL
        /// matches; waits for it, since the line is written at the end of the request.
        /// </summary>
        public string[] WaitForRecord(Func<string, bool> url)
        {
            // Rereads the whole record file every 100 ms for up to 30 seconds and returns null on
            // timeout instead of throwing.
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                // The predicate sees only the first column, the URL; the earliest matching line
                // wins, so a URL requested twice gives its first record.
                string[] line = Lines().FirstOrDefault(l => url(l[0]));
                if (line != null)
                    return line;
                Thread.Sleep(100);
            }
            return null;
        }

        public string[][] Lines()
        {
            // A missing file gives no lines, not an error; the key row written at start ("key",
            // licence part) comes back as an ordinary line.
            return File.Exists(Record) ? File.ReadAllLines(Record).Select(l => l.Split('\t')).ToArray() : new string[0][];
        }

        public void Dispose()
        {
            client.Dispose();
            // Running nginx with -s stop and the same config and prefix signals the running nginx
            // through the pid file in the temp folder.
            Process.Start(new ProcessStartInfo("nginx", "-s stop -c " + dir + "/nginx.conf -p " + dir) { UseShellExecute = false }).WaitForExit(10000);
            foreach (Process process in new[] { nginx, fastcgi, exporter }.Where(p => p != null))
            {
                // nginx gets up to 10 seconds to exit after the stop signal; fastcgi and the
                // exporter get no wait and are killed at once if still running.
                if (!process.WaitForExit(process == nginx ? 10000 : 0))
                    process.Kill();
                process.WaitForExit(10000);
            }
            // An IOException while deleting is ignored, leaving the folder behind.
            try
            {
                Directory.Delete(dir, true);
            }
            catch (IOException)
            {
            }
        }

        private static XElement Setting(string key, string value)
        {
            return new XElement("add", new XAttribute("key", key), new XAttribute("value", value));
        }

        /// <summary>
        /// Port 0 makes the OS choose a free loopback port, which Stop releases for nginx to take.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
