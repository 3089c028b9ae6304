using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BelraVex.ObmeRix;
using Microsoft.Build.Evaluation;

namespace LoggingSystem
{
    public static class LoggingSystemUtils
    {
        /// <summary>
        /// Throws when the file at the path cannot be written; a file made for the check is removed.
        /// </summary>
        public static void VerifyFileWritable(string path)
        {
            var fullPath = Path.GetFullPath(path);
            var existed = File.Exists(fullPath);
            try
            {
                using (new FileStream(fullPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                {
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new IOException($"The log file '{fullPath}' cannot be written: {e.Message}", e);
            }

            if (!existed)
                File.Delete(fullPath);
        }

        /// <summary>
        /// The names of the set flags, lower-case; All is written as its members.
        /// </summary>
        public static List<string> FlagsToStrings(LoggingCategories categories) =>
            Enum.GetValues<LoggingCategories>()
                .Where(flag => flag is not (LoggingCategories.None or LoggingCategories.All) && categories.HasFlag(flag))
                .Select(flag => flag.ToString().ToLowerInvariant())
                .ToList();

        /// <summary>
        /// No categories means all of them.
        /// </summary>
        internal static LoggingCategories ParseCategories(IEnumerable<string>? names)
        {
            var list = names?.Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
            if (list == null || list.Count == 0)
                return LoggingCategories.All;

            var result = LoggingCategories.None;
            foreach (var name in list)
            {
                if (!Enum.TryParse<LoggingCategories>(name.Trim(), ignoreCase: true, out var category) || category == LoggingCategories.None)
                {
                    throw new ArgumentException($"Unknown logging category '{name}'. Available categories: " +
                        string.Join(", ", FlagsToStrings(LoggingCategories.All)) + ", all.");
                }

                result |= category;
            }

            return result;
        }
    }

    /// <summary>
    /// Masks the values of environment variables.
    /// </summary>
    public class SensitiveInfoTransformer : ILogEventTransformer
    {
        public const string Mask = "***";

        public LogEvent Transform(LogEvent logEvent)
        {
            switch (logEvent)
            {
                case EnvironmentEvent environmentEvent when environmentEvent.variables != null:
                    environmentEvent.variables = environmentEvent.variables.ToDictionary(variable => variable.Key, _ => Mask);
                    break;
                case ProjectEvaluationContextEvent contextEvent when contextEvent.environment != null:
                    contextEvent.environment = contextEvent.environment.ToDictionary(variable => variable.Key, _ => Mask);
                    break;
            }

            return logEvent;
        }
    }

    /// <summary>
    /// The values of the analyser's settings as the log writes them.
    /// </summary>
    public static class LoggingSystemTranslations
    {
        public static string DependencyCacheTrackingMode(BelraVex.ObmeRix.DependencyCacheTrackingMode mode) => mode.ToString();

        public static string FilteredOutMessagesSavingMode(BelraVex.ObmeRix.FilteredOutMessagesSavingMode mode) => mode.ToString();

        public static string IncrementalAnalysisMode<TMode>(TMode mode) where TMode : struct, Enum => mode.ToString();

        public static string MisraCppVersion(BelraVex.ObmeRix.MisraCppVersion version) => ((int)version).ToString();

        public static string MisraCVersion(BelraVex.ObmeRix.MisraCVersion version) => ((int)version).ToString();
    }

    /// <summary>
    /// One id for each project (by its full path) and each other object (by reference) a run logs.
    /// </summary>
    public static class LoggingSystemUuidManager
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _pathIds = new(StringComparer.OrdinalIgnoreCase);
        private static readonly ConditionalWeakTable<object, string> _objectIds = new();

        public static string GetUuidFor(string path) =>
            _pathIds.GetOrAdd(PathUtils.NormalizePath(path) ?? path ?? string.Empty, _ => Guid.NewGuid().ToString());

        public static string GetUuidFor(Project project) => GetUuidFor(project.FullPath);

        public static string GetUuidFor(object item) => _objectIds.GetValue(item, _ => Guid.NewGuid().ToString());
    }

    public static class LogginigSystemHelpers
    {
        public const string LogFileName = "evbenor-studio-dotnet.log.json";

        /// <summary>
        /// A fresh folder in the temporary directory, named after the target, holds the run's log.
        /// </summary>
        public static string GetLoggerPathFrom(string targetPath) =>
            Path.Combine(Path.GetTempPath(), "EVBENOR_Logs",
                $"{Path.GetFileNameWithoutExtension(targetPath)}_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}", LogFileName);

        /// <summary>
        /// The sub-log of one analysed file, in the runs folder beside the main log.
        /// </summary>
        public static string GetSubloggerPathFrom(object analysisUnit) =>
            Path.Combine(Path.GetDirectoryName(LoggingSystemManager.Get().LogFilePath ?? Path.GetTempPath())!, "runs",
                LoggingSystemUuidManager.GetUuidFor(analysisUnit) + ".json");
    }
}
