using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer
{
    /// <summary>
    /// The program's console log: information goes to standard output, errors to standard error.
    /// Silent mode keeps the information lines back (the parse modes print their own output).
    /// </summary>
    public static class EVBENORLogger
    {
        private static readonly object _locker = new();
        private static readonly HashSet<string> _uniqueErrors = new();
        private static string _tempDirForBinaryLogs;
        private static readonly ConcurrentQueue<ErrorInfo> _redirectedMessages = new();

        public static bool SilentMode { get; set; }

        /// <summary>
        /// The errors logged since the last read, as report messages (the shape of the program's
        /// own solution errors: level 0, no code); reading takes them out.
        /// </summary>
        public static IEnumerable<ErrorInfo> redirectedMessages
        {
            get
            {
                var messages = new List<ErrorInfo>();
                while (_redirectedMessages.TryDequeue(out var message))
                    messages.Add(message);
                return messages;
            }
        }

        /// <summary>
        /// Folder of this run's MSBuild binary logs, made on first use.
        /// </summary>
        public static string TempDirForBinaryLogs
        {
            get
            {
                lock (_locker)
                {
                    if (_tempDirForBinaryLogs == null)
                    {
                        _tempDirForBinaryLogs = Path.Combine(Path.GetTempPath(),
                            $"EVBENOR_BinaryLogs_{DateTime.Now:yyyy_MM_dd__HH_mm_ss}_{Guid.NewGuid():N}");
                        Directory.CreateDirectory(_tempDirForBinaryLogs);
                    }

                    return _tempDirForBinaryLogs;
                }
            }
        }

        /// <summary>
        /// The binary log of one project: the evaluation's, or the workspace's when it is loaded
        /// for its compilation.
        /// </summary>
        public static string GetBinaryLogPathForProject(string projectPath, bool forWorkspace)
        {
            var name = Path.GetFileNameWithoutExtension(projectPath) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            return Path.Combine(TempDirForBinaryLogs, name + (forWorkspace ? "_workspace" : string.Empty) + ".binlog");
        }

        public static void LogInfo(string message)
        {
            if (SilentMode)
                return;

            lock (_locker)
                Console.Out.WriteLine(message);
        }

        public static void LogInfo(string format, params object[] args) => LogInfo(string.Format(format, args));

        public static void LogInfoNewLine() => LogInfo(string.Empty);

        public static void LogError(string message)
        {
            _redirectedMessages.Enqueue(new ErrorInfo { Level = 0, ErrorCode = string.Empty, Message = message, AnalyzerType = AnalyzerType.MSBuild });
            lock (_locker)
                Console.Error.WriteLine(message);
        }

        public static void LogError(string format, params object[] args) => LogError(string.Format(format, args));

        public static void LogErrors(IEnumerable<string> messages)
        {
            foreach (var message in messages)
                LogError(message);
        }

        /// <summary>
        /// The same text is written once a run.
        /// </summary>
        public static void LogUniqueError(string message)
        {
            lock (_locker)
            {
                if (!_uniqueErrors.Add(message))
                    return;
            }

            LogError(message);
        }

        public static void LogError(Exception ex) => LogError(ex, displayStack: true);

        public static void LogError(Exception ex, bool displayStack) => LogError(ex, displayStack, string.Empty, null);

        public static void LogError(Exception ex, string additionMessage) => LogError(ex, true, additionMessage, null);

        /// <summary>
        /// The stack trace goes to the file when one is given, otherwise to the console.
        /// </summary>
        public static void LogError(Exception ex, bool displayStack, string additionMessage, TextWriter? fileStream)
        {
            var message = string.IsNullOrEmpty(additionMessage) ? ex.Message : additionMessage + Environment.NewLine + ex.Message;

            if (!displayStack)
            {
                LogError(message);
                return;
            }

            if (fileStream != null)
            {
                lock (_locker)
                    fileStream.WriteLine(message + Environment.NewLine + ex);
                return;
            }

            LogError(message + Environment.NewLine + ex);
        }

        /// <summary>
        /// Elapsed time per key, the longest first.
        /// </summary>
        public static void PrintPerformanceLog(IDictionary<string, TimeSpan> elapsedTimes, bool sortByTime)
        {
            IEnumerable<KeyValuePair<string, TimeSpan>> rows = elapsedTimes;
            if (sortByTime)
                rows = rows.OrderByDescending(row => row.Value);

            foreach (var row in rows)
                LogInfo("{0,-40} {1:hh\\:mm\\:ss\\.fff}", row.Key, row.Value);
        }
    }
}
