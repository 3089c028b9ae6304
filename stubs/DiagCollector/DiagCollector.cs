// Stand-in for the diagnostic collector, a separate program of the product that is not part of this
// repository. It does the one command the analyser asks of it:
//   evbenor-diag-collector convert -i <internal log> -o <diagnostic log> [--embed-runs]
// The internal log has one JSON event a line; the diagnostic log is one JSON document holding those
// events. With --embed-runs, an event that names a file's sub-log (data.artifacts.rawLog) gets that
// sub-log's events as "run".
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvbenorDiagCollector
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || args[0] != "convert")
                return Usage("the only command is 'convert'");

            string input = null, output = null;
            var embedRuns = false;
            for (var i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-i" when i + 1 < args.Length: input = args[++i]; break;
                    case "-o" when i + 1 < args.Length: output = args[++i]; break;
                    case "--embed-runs": embedRuns = true; break;
                    default: return Usage($"unknown argument '{args[i]}'");
                }
            }

            if (input == null || output == null)
                return Usage("-i and -o are required");

            try
            {
                var document = new JObject
                {
                    ["source"] = Path.GetFullPath(input),
                    ["events"] = ReadEvents(input, embedRuns)
                };
                File.WriteAllText(output, document.ToString(Formatting.Indented));
                return 0;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                Console.Error.WriteLine($"Cannot convert '{input}' to '{output}': {e.Message}");
                return 2;
            }
        }

        private static JArray ReadEvents(string path, bool embedRuns)
        {
            var events = new JArray();
            foreach (var line in File.ReadLines(path).Where(line => !string.IsNullOrWhiteSpace(line)))
            {
                var logEvent = JObject.Parse(line);
                var rawLog = (string)logEvent.SelectToken("data.artifacts.rawLog");
                if (embedRuns && rawLog != null && File.Exists(rawLog))
                    logEvent["run"] = ReadEvents(rawLog, false);
                events.Add(logEvent);
            }

            return events;
        }

        private static int Usage(string problem)
        {
            Console.Error.WriteLine($"evbenor-diag-collector: {problem}.");
            Console.Error.WriteLine("usage: evbenor-diag-collector convert -i <log> -o <file> [--embed-runs]");
            return 1;
        }
    }
}
