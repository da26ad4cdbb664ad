// Stand-in for the Data Exporter: the product's local program that the agent talks to in its default mode
// (exporter mode) and that passes everything on to the collector. It is not in this repo. This stand-in
// listens on 127.0.0.1: on the status port it reads the agent's JSON line (connect info or configuration
// check), records it and answers one JSON object; on the data port it decodes every base64 line (spans,
// thread profiles) and records it; on the file port it serves the files of a folder over HTTP (downloads).
// With APM_EXPORTER_CHANNEL_TYPE=NamedPipe it also serves the status and data pipes (APM_EXPORTER_STATUS_PIPE_NAME,
// APM_EXPORTER_DATA_PIPE_NAME, default me_exporter_status_pipe / me_exporter_data_pipe), as the agent reads them.
// The exporter forwards licences from the collector, which decides them; this stand-in always refuses the
// licence: every status answer is {"instance.status":701} (or 702, 703, 704 when given). An updater asking for an
// update (agent_update_info, status-code AGENT_REQUEST) gets what agent_update.json in the file folder holds, as the
// exporter relays it from the collector ({} when there is none). The agent's configuration check gets, with the
// refusal, the settings held in exporter_config.json of the file folder (what the collector pushes through the exporter).
//   mono Exporter.exe <status port> <data port> <file port> [record folder] [file folder] [refusal code]
// A port of 0 takes any free port; the ports taken are printed.
using System;
using System.IO;

namespace Exporter
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Exporter.exe <status port> <data port> <file port> [record folder] [file folder] [refusal code]");
                return 2;
            }
            string records = args.Length > 3 ? args[3] : Path.Combine(Path.GetTempPath(), "exporter-records");
            string files = args.Length > 4 ? args[4] : Environment.CurrentDirectory;
            int code = args.Length > 5 ? int.Parse(args[5]) : 701;
            if (code < 701 || code > 704)
            {
                Console.Error.WriteLine("The exporter stand-in only refuses licences: the code must be 701 to 704.");
                return 2;
            }
            var exporter = new DataExporter(records, files, code) { Log = Console.Out };
            exporter.Start(int.Parse(args[0]), int.Parse(args[1]), int.Parse(args[2]));
            Console.WriteLine("status 127.0.0.1:{0} data 127.0.0.1:{1} files http://127.0.0.1:{2}/ recording to {3}",
                exporter.StatusPort, exporter.DataPort, exporter.FilePort, records);
            if (string.Equals(Environment.GetEnvironmentVariable("APM_EXPORTER_CHANNEL_TYPE"), "NamedPipe", StringComparison.OrdinalIgnoreCase))
            {
                string statusPipe = Environment.GetEnvironmentVariable("APM_EXPORTER_STATUS_PIPE_NAME") ?? "me_exporter_status_pipe";
                string dataPipe = Environment.GetEnvironmentVariable("APM_EXPORTER_DATA_PIPE_NAME") ?? "me_exporter_data_pipe";
                exporter.StartPipes(statusPipe, dataPipe);
                Console.WriteLine("pipes {0} {1}", statusPipe, dataPipe);
            }
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }
}
