/*
 * Appends each message plus a newline to one log file under a lock; the path is either fixed and
 * truncated at construction, with failure reported through ok, or chosen lazily on first use.
 */
using System;
using System.IO;

namespace BelraVex.ObmeRix
{
    /// <summary>
    /// Appends lines to a log file. The file is either given (and made empty at once) or made on the
    /// first line in a folder, named after a prefix and the time.
    /// </summary>
    public class LoggerToFile
    {
        private readonly object _locker = new();
        private readonly Func<string> _folder;
        private readonly string _prefix;
        private string _logFilePath;

        public LoggerToFile(string logFilePath, out bool ok)
        {
            // The path is made absolute once, so a later change of the current directory does not
            // move the log.
            _logFilePath = Path.GetFullPath(logFilePath);
            try
            {
                File.WriteAllText(_logFilePath, string.Empty);
                ok = true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // The path stays set after a failure, so later appends still try it.
                Analyzer.EVBENORLogger.LogError(AnalyzerResources.ErrorWritingPerformanceInformation, _logFilePath, e.Message);
                ok = false;
            }
        }

        public LoggerToFile(Func<string> folder, string prefix)
        {
            _folder = folder;
            _prefix = prefix;
        }

        public string GetLogFilePath()
        {
            lock (_locker)
            {
                // The path is cached after the first call, so _folder runs at most once and never
                // for the path-taking constructor; the GUID keeps names apart when two loggers
                // share a prefix and a second.
                return _logFilePath ??= Path.Combine(_folder(), $"{_prefix}_{DateTime.Now:yyyy_MM_dd__HH_mm_ss}_{Guid.NewGuid():N}.txt");
            }
        }

        public bool TryLogMessageToFile(string message, out string? error)
        {
            try
            {
                var path = GetLogFilePath();
                lock (_locker)
                    File.AppendAllText(path, message + Environment.NewLine);
                error = null;
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                error = e.Message;
                return false;
            }
        }
    }
}
