// Stand-in for the monitoring collector: the server the agent connects to (/arh/connect) and reports its
// metrics (/arh/data), traces (/arh/trace) and other operations to. It listens on 127.0.0.1, un-gzips and
// parses each body, records each request (op, query, JSON) as a numbered file in a folder and prints one line
// per request. The collector decides licences; this stand-in always refuses the licence: every answer carries
// a licence refusal code (701 by default, or 702, 703, 704 when given).
//   mono Collector.exe <port, 0 = any free port> [record folder] [refusal code]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace Collector
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 0;
            string folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "collector-requests");
            int code = args.Length > 2 ? int.Parse(args[2]) : 701;
            if (code < 701 || code > 704)
            {
                Console.Error.WriteLine("The collector stand-in only refuses licences: the code must be 701 to 704.");
                return 2;
            }
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Directory.CreateDirectory(folder);

            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("listening http://127.0.0.1:{0}/ recording to {1}", port, folder);

            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            string answer = json.Serialize(new Dictionary<string, object>
            {
                { "result", true },
                { "data", new Dictionary<string, object> { { "response-code", code } } }
            });
            for (int count = 1; ; count++)
            {
                HttpListenerContext context = listener.GetContext();
                string line;
                try
                {
                    line = Record(context.Request, count, folder, json);
                }
                catch (Exception e)
                {
                    line = string.Format("{0} {1} unreadable: {2}", count, context.Request.Url.AbsolutePath, e.Message);
                }
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                Console.WriteLine("{0} -> {1}", line, code);
            }
        }

        /// <summary>
        /// Writes NNNN-op.json holding {"op", "query", "body"} (body parsed from JSON, or the text when it is not JSON)
        /// and gives the line to print.
        /// </summary>
        private static string Record(HttpListenerRequest request, int count, string folder, JavaScriptSerializer json)
        {
            string path = request.Url.AbsolutePath;
            string op = path.StartsWith("/arh/") ? path.Substring(5) : path.Trim('/');
            var query = new Dictionary<string, object>();
            foreach (string key in request.QueryString.AllKeys)
                if (key != null)
                    query[key] = request.QueryString[key];

            Stream input = request.InputStream;
            bool gzip = string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase);
            if (gzip)
                input = new GZipStream(input, CompressionMode.Decompress);
            string text;
            using (var reader = new StreamReader(input, Encoding.UTF8))
                text = reader.ReadToEnd();

            object body = text;
            try
            {
                if (text.Length > 0)
                    body = json.DeserializeObject(text);
            }
            catch (ArgumentException)
            {
            }
            var entry = new Dictionary<string, object> { { "op", op }, { "query", query }, { "body", body } };
            File.WriteAllText(Path.Combine(folder, string.Format("{0:D4}-{1}.json", count, op)), json.Serialize(entry));
            return string.Format("{0} {1} {2} {3} {4} bytes{5}", count, request.HttpMethod, op, request.Url.Query,
                text.Length, gzip ? " (gzip)" : "");
        }
    }
}
