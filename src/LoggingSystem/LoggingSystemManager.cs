using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LoggingSystem
{
    /// <summary>
    /// Groups of events that the logging categories option selects. General events (the utility,
    /// machine, input, output, crash and performance events) are always written.
    /// </summary>
    [Flags]
    public enum LoggingCategories
    {
        None = 0,
        Environment = 1,
        Configuration = 2,
        Projects = 4,
        Analysis = 8,
        All = Environment | Configuration | Projects | Analysis
    }

    /// <summary>
    /// The logging options: skip-sensitive, dump-intermediate-files and embed-runs.
    /// </summary>
    public class LoggingOptions
    {
        public const string SkipSensitiveName = "skip-sensitive";
        public const string DumpIntermediateFilesName = "dump-intermediate-files";
        public const string EmbedRunsName = "embed-runs";

        public bool? SkipSensitive { get; set; }
        public bool? EmbedRuns { get; set; }
        public bool KeepIntermediateFiles { get; set; }
        public bool CreateBinaryLogs { get; set; }

        public List<string> ToStringList()
        {
            var names = new List<string>();
            if (SkipSensitive == true)
                names.Add(SkipSensitiveName);
            if (KeepIntermediateFiles)
                names.Add(DumpIntermediateFilesName);
            if (EmbedRuns == true)
                names.Add(EmbedRunsName);
            return names;
        }

        internal static LoggingOptions Parse(IEnumerable<string>? names)
        {
            var options = new LoggingOptions();
            foreach (var name in names ?? Enumerable.Empty<string>())
            {
                switch (name.Trim().ToLowerInvariant())
                {
                    case SkipSensitiveName: options.SkipSensitive = true; break;
                    case DumpIntermediateFilesName: options.KeepIntermediateFiles = true; break;
                    case EmbedRunsName: options.EmbedRuns = true; break;
                    default:
                        throw new ArgumentException($"Unknown logging option '{name}'. Available options: " +
                            $"{SkipSensitiveName}, {DumpIntermediateFilesName}, {EmbedRunsName}.");
                }
            }

            return options;
        }
    }

    /// <summary>
    /// Changes an event before it is written, e.g. to mask sensitive values.
    /// </summary>
    public interface ILogEventTransformer
    {
        LogEvent Transform(LogEvent logEvent);
    }

    /// <summary>
    /// The internal log: a file of JSON events, one a line. The main log is opened by Init; each
    /// analysed file may have a sub-log of its own (InitSublogger). Both are intermediate files
    /// (kept with dump-intermediate-files). Without Init every logger takes events and writes
    /// nothing.
    /// </summary>
    public static class LoggingSystemManager
    {
        public const string version = "1.0";

        private static readonly ConcurrentDictionary<string, EvbenorScopedLogger> _subloggers = new(StringComparer.Ordinal);
        private static EvbenorScopedLogger _root = EvbenorScopedLogger.Disabled();

        public static bool Inited() => _root.LogFilePath != null;

        public static void Init(string logPath, IEnumerable<string>? categories, IEnumerable<string>? options)
        {
            var parsedCategories = LoggingSystemUtils.ParseCategories(categories);
            var parsedOptions = LoggingOptions.Parse(options);

            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            File.WriteAllText(logPath, string.Empty);
            BelraVex.ObmeRix.Analyzer.IntermediateFilesManager.RegisterIntermediateFile(logPath);
            _root = new EvbenorScopedLogger(logPath, parsedCategories, parsedOptions, new List<ILogEventTransformer>());
            _subloggers.Clear();
        }

        /// <summary>
        /// Opens the sub-log at the path; it shares the main log's categories, options and
        /// transformers.
        /// </summary>
        public static void InitSublogger(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, string.Empty);
            BelraVex.ObmeRix.Analyzer.IntermediateFilesManager.RegisterIntermediateFile(path);
            _subloggers[path] = new EvbenorScopedLogger(path, _root.Categories, _root.Options, _root.Transformers);
        }

        public static EvbenorScopedLogger Get() => _root;

        public static EvbenorScopedLogger GetScoped(string? path = null)
        {
            if (path == null)
                return _root;

            return _subloggers.TryGetValue(path, out var logger) ? logger : EvbenorScopedLogger.Disabled();
        }

        internal static void Release(EvbenorScopedLogger logger)
        {
            if (logger.LogFilePath != null && !ReferenceEquals(logger, _root))
                _subloggers.TryRemove(logger.LogFilePath, out _);
        }

        /// <summary>
        /// Closes the main log (for a new run in the same process).
        /// </summary>
        internal static void Reset()
        {
            _root = EvbenorScopedLogger.Disabled();
            _subloggers.Clear();
        }
    }

    /// <summary>
    /// A logger over one log file. Events are built only when they will be written.
    /// </summary>
    public sealed class EvbenorScopedLogger : IDisposable
    {
        private static readonly JsonSerializer _serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Include
        });

        private readonly object _locker = new();

        internal EvbenorScopedLogger(string? logFilePath, LoggingCategories categories, LoggingOptions options, List<ILogEventTransformer> transformers)
        {
            LogFilePath = logFilePath;
            Categories = categories;
            Options = options;
            Transformers = transformers;
        }

        internal static EvbenorScopedLogger Disabled() => new(null, LoggingCategories.None, new LoggingOptions(), new List<ILogEventTransformer>());

        public string? LogFilePath { get; }
        public LoggingCategories Categories { get; }
        public LoggingOptions Options { get; }
        internal List<ILogEventTransformer> Transformers { get; }

        public void AddTransformer(ILogEventTransformer transformer) => Transformers.Add(transformer);

        public void Log<T>(LogEventBuilder<T> builder) where T : LogEvent => Log(ref builder);

        public void Log<T>(Func<T> factory) where T : LogEvent => Log(new LogEventBuilder<T>(factory));

        public void Log<T>(ref LogEventBuilder<T> builder) where T : LogEvent
        {
            if (LogFilePath == null)
                return;

            var category = LogEvent.CategoryOf(typeof(T));
            if (category != LoggingCategories.None && (Categories & category) == 0)
                return;

            LogEvent logEvent = builder.Build();
            foreach (var transformer in Transformers)
                logEvent = transformer.Transform(logEvent);

            Write(typeof(T).Name, JObject.FromObject(logEvent, _serializer));
        }

        /// <summary>
        /// A plain message line.
        /// </summary>
        public void Log(string message)
        {
            if (LogFilePath != null)
                Write("Message", new JObject { ["message"] = message });
        }

        private void Write(string eventName, JObject data)
        {
            var line = new JObject
            {
                ["event"] = eventName,
                ["time"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                ["data"] = data
            };

            lock (_locker)
                File.AppendAllText(LogFilePath!, line.ToString(Formatting.None) + Environment.NewLine);
        }

        public void Dispose() => LoggingSystemManager.Release(this);
    }

    /// <summary>
    /// An event to log, made by its factory only when a logger writes it.
    /// </summary>
    public struct LogEventBuilder<T> where T : LogEvent
    {
        private readonly Func<T> _factory;
        private T? _built;

        public LogEventBuilder(Func<T> factory)
        {
            _factory = factory;
            _built = null;
        }

        public T Build() => _built ??= _factory();
    }
}
