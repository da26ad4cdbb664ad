// Stand-in for the Data Exporter (see Program.cs): its status, data and file channels.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Exporter
{
    public class DataExporter
    {
        private readonly string recordFolder;
        private readonly string fileFolder;
        private readonly string answer;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private int count;

        public DataExporter(string recordFolder, string fileFolder, int refusalCode)
        {
            this.recordFolder = recordFolder;
            this.fileFolder = fileFolder;
            Directory.CreateDirectory(recordFolder);
            answer = json.Serialize(new Dictionary<string, object> { { "instance.status", refusalCode } });
        }

        public TextWriter Log { get; set; }

        public int StatusPort { get; private set; }

        public int DataPort { get; private set; }

        public int FilePort { get; private set; }

        /// <summary>What was received, in order: the status lines as sent, the data lines decoded.</summary>
        public List<string> StatusLines { get; } = new List<string>();

        public List<string> DataLines { get; } = new List<string>();

        public void Start(int statusPort, int dataPort, int filePort)
        {
            StatusPort = Listen(statusPort, stream => Status(stream));
            DataPort = Listen(dataPort, Data);
            FilePort = Listen(filePort, ServeFile);
        }

        public void StartPipes(string statusPipe, string dataPipe)
        {
            Serve(() => WaitForPipe(statusPipe), stream => Status(stream));
            Serve(() => WaitForPipe(dataPipe), Data);
        }

        private static Stream WaitForPipe(string name)
        {
            var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
            pipe.WaitForConnection();
            return pipe;
        }

        private int Listen(int port, Action<Stream> handle)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Serve(() => listener.AcceptTcpClient().GetStream(), handle);
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static void Serve(Func<Stream> accept, Action<Stream> handle)
        {
            new Thread(() =>
            {
                while (true)
                {
                    Stream stream = accept();
                    new Thread(() =>
                    {
                        try { using (stream) handle(stream); }
                        catch (IOException) { }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// One JSON line in, one JSON object out: the licence refusal, or for an updater's line (agent_update_info) the
        /// update the collector announces, held in agent_update.json of the file folder ({} when none; status reports get {}).
        /// The agent's configuration check (application_config) gets with the refusal the settings the collector pushes,
        /// held in exporter_config.json of the file folder (e.g. webtransaction.rum.snippet, thread.profile.duration).
        /// </summary>
        private void Status(Stream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            string line = reader.ReadLine();
            if (line == null)
                return;
            Record("status", line, StatusLines);
            string text = answer;
            var sent = Parse(line);
            var update = sent != null && sent.ContainsKey("agent_update_info") ? sent["agent_update_info"] as Dictionary<string, object> : null;
            if (update != null)
            {
                var data = update.ContainsKey("data") ? update["data"] as Dictionary<string, object> : null;
                string announced = Path.Combine(fileFolder, "agent_update.json");
                bool request = data != null && data.ContainsKey("status-code") && "AGENT_REQUEST".Equals(data["status-code"]);
                text = request && File.Exists(announced) ? json.Serialize(json.DeserializeObject(File.ReadAllText(announced))) : "{}";
            }
            string pushed = Path.Combine(fileFolder, "exporter_config.json");
            if (sent != null && sent.ContainsKey("application_config") && File.Exists(pushed))
            {
                var settings = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(pushed));
                foreach (var refusal in Parse(answer))
                    settings[refusal.Key] = refusal.Value;
                text = json.Serialize(settings);
            }
            byte[] reply = Encoding.ASCII.GetBytes(text + "\r\n");
            stream.Write(reply, 0, reply.Length);
            stream.Flush();
        }

        /// <summary>Lines of base64 JSON until the agent closes the connection; no answer.</summary>
        private void Data(Stream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0)
                    continue;
                string text;
                try
                {
                    text = Encoding.UTF8.GetString(Convert.FromBase64String(line));
                }
                catch (FormatException)
                {
                    Print("data line is not base64: " + line);
                    continue;
                }
                Record("data", text, DataLines);
            }
        }

        private void Record(string channel, string text, List<string> received)
        {
            int number = Interlocked.Increment(ref count);
            var parsed = Parse(text);
            var apm = parsed != null && parsed.ContainsKey("apm") ? parsed["apm"] as Dictionary<string, object> : null;
            string summary = parsed == null ? "not a JSON object" : string.Join(",", (apm ?? parsed).Keys);
            File.WriteAllText(Path.Combine(recordFolder, string.Format("{0:D4}-{1}.json", number, channel)), text);
            lock (received)
                received.Add(text);
            Print(string.Format("{0} {1} {2} ({3} chars)", number, channel, summary, text.Length));
        }

        private Dictionary<string, object> Parse(string text)
        {
            try
            {
                return json.DeserializeObject(text) as Dictionary<string, object>;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>GET /path answers the file of that path under the file folder, or 404.</summary>
        private void ServeFile(Stream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            string[] request = (reader.ReadLine() ?? string.Empty).Split(' ');
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
            string relative = request.Length > 1 ? Uri.UnescapeDataString(request[1].Split('?')[0]).TrimStart('/') : string.Empty;
            string root = Path.GetFullPath(fileFolder);
            string path = Path.GetFullPath(Path.Combine(root, relative));
            bool found = request[0] == "GET" && path.StartsWith(root, StringComparison.Ordinal) && File.Exists(path);
            byte[] body = found ? File.ReadAllBytes(path) : Encoding.ASCII.GetBytes("not found");
            byte[] head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.0 {0}\r\nContent-Type: application/octet-stream\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n",
                found ? "200 OK" : "404 Not Found", body.Length));
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            Print(string.Format("file /{0} {1}", relative, found ? 200 : 404));
        }

        private void Print(string line)
        {
            TextWriter log = Log;
            if (log != null)
                lock (log) log.WriteLine(line);
        }
    }
}
