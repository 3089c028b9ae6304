using System;
using System.Threading;
using BelraVex.ObmeRix.CommonTypes;
using Newtonsoft.Json.Linq;

namespace BelraVex.ObmeRix
{
    /// <summary>
    /// The stdout mode's exchange with the program that started the analyser: warnings and
    /// progress go out as one JSON object a line; a line CancelAnalysisMarker on stdin cancels the
    /// analysis.
    /// </summary>
    public static class StdoutCommunication
    {
        public const string CancelAnalysisMarker = "cancel";

        /// <summary>
        /// Reads stdin in the background until the marker comes (then cancels), stdin ends or the
        /// analysis is finished.
        /// </summary>
        public static void ProcessCancelAnalysisMarkerInStdIn(CancellationTokenSource cancellationTokenSource,
            Func<bool> isAnalysisFinished, Action<Exception> onError)
        {
            var listener = new Thread(() =>
            {
                try
                {
                    string line;
                    while (!isAnalysisFinished() && (line = Console.In.ReadLine()) != null)
                    {
                        if (string.Equals(line.Trim(), CancelAnalysisMarker, StringComparison.OrdinalIgnoreCase))
                        {
                            cancellationTokenSource.Cancel();
                            return;
                        }
                    }
                }
                catch (Exception e) when (e is System.IO.IOException or ObjectDisposedException)
                {
                    onError(e);
                }
            })
            {
                IsBackground = true,
                Name = "EVBENOR stdin listener"
            };
            listener.Start();
        }

        public static void LogRawJsonWarningToStdout(Action<string> log, ErrorInfo errorInfo) =>
            log(new RawJson(errorInfo).ToJson());

        public static void LogRawJsonProgressMessageToStdOut(Action<string> log, CppAnalysisRunMode runMode, int current, int total, string sourceFilePath) =>
            log(new JObject
            {
                ["progress"] = new JObject
                {
                    ["stage"] = GetStageMsg(runMode, false),
                    ["current"] = current,
                    ["total"] = total,
                    ["file"] = sourceFilePath
                }
            }.ToString(Newtonsoft.Json.Formatting.None));

        /// <summary>
        /// The word a progress line shows for the stage of a unit.
        /// </summary>
        public static string GetStageMsg(CppAnalysisRunMode runMode, bool exportOnly)
        {
            if (exportOnly)
                return "exporting";

            return runMode switch
            {
                CppAnalysisRunMode.MergeRun => "merging",
                CppAnalysisRunMode.AnalysisCanceled => "canceled",
                _ => "analyzing"
            };
        }
    }
}
