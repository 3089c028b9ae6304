/*
 * Declares the events of the internal log as classes of public fields, with nested classes for
 * grouped sub-objects, and assigns some event types a logging category. Event types absent from
 * the category table, including the utility, machine, input, output, crash and performance events,
 * get the None category. Several events carry projectId or fileId strings, through which entries
 * about the same project or file can be matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace LoggingSystem
{
    /// <summary>
    /// Base of the events of the internal log; its fields are written as the event's JSON data.
    /// </summary>
    public abstract class LogEvent
    {
        /// <summary>
        /// Looked up by exact runtime type, so a subclass of a listed event that is not itself
        /// listed gets None; a class derived from ProjectEvent would get None, not Projects.
        /// </summary>
        private static readonly Dictionary<Type, LoggingCategories> _categories = new()
        {
            [typeof(EnvironmentEvent)] = LoggingCategories.Environment,
            [typeof(CsDotnetInfo)] = LoggingCategories.Environment,
            [typeof(ConfigurationEvent)] = LoggingCategories.Configuration,
            [typeof(ProjectConfigurationEvent)] = LoggingCategories.Configuration,
            [typeof(ProjectEvent)] = LoggingCategories.Projects,
            [typeof(ProjectEvaluationContextEvent)] = LoggingCategories.Projects,
            [typeof(ProjectReferencesEvent)] = LoggingCategories.Projects,
            [typeof(ProjectFileEvent)] = LoggingCategories.Projects,
            [typeof(CsSkippedEvent)] = LoggingCategories.Analysis,
            [typeof(CsFailedEvent)] = LoggingCategories.Analysis,
            [typeof(CsAnalysisBeginEvent)] = LoggingCategories.Analysis,
            [typeof(CsAnalysisEndEvent)] = LoggingCategories.Analysis,
            [typeof(CsSuppressionInSourceFileEvent)] = LoggingCategories.Analysis,
        };

        /// <summary>
        /// None for the general events, which every log holds.
        /// </summary>
        internal static LoggingCategories CategoryOf(Type eventType) =>
            _categories.TryGetValue(eventType, out var category) ? category : LoggingCategories.None;
    }

    public class UtilityEvent : LogEvent
    {
        public string path;
        public string version;
        public string hash;
        public string logVersion;
        public bool isStable;
    }

    /// <summary>
    /// Adds no fields, so its data matches UtilityEvent's and only the type tells them apart.
    /// </summary>
    public class CsExecutorUtilityEvent : UtilityEvent
    {
    }

    public class MachineEvent : LogEvent
    {
        public string os;
        public string osVersion;
        public string platform;
        /// <summary>
        /// Byte counts are unsigned 64-bit, so sizes above 4 GiB fit and no value can be negative.
        /// </summary>
        public ulong totalRamInBytes;
        public ulong physicalRamInBytes;
        public ulong availableRamInBytes;
    }

    public class InputEvent : LogEvent
    {
        /// <summary>
        /// Written as a nested object under the logging field.
        /// </summary>
        public class LoggingSettings
        {
            public List<string> categories;
            public List<string> options;
            public string sourceLog;
        }

        public List<string> arguments;
        public string projectFile;
        public string cwd;
        /// <summary>
        /// Kept as a string, so this class imposes no time format.
        /// </summary>
        public string timestamp;
        public LoggingSettings logging;
    }

    /// <summary>
    /// Like CsExecutorUtilityEvent, a field-for-field copy of its base, told apart only by its
    /// type.
    /// </summary>
    public class CsExecutorInputEvent : InputEvent
    {
    }

    public class CrashInfoEvent : LogEvent
    {
        public string stacktraceFile;
        /// <summary>
        /// The trace can be given inline as lines, by file, or both; nothing here requires either.
        /// </summary>
        public List<string> stacktrace;
    }

    public class OutputEvent : LogEvent
    {
        public class Artifacts
        {
            public string outputFilePath;
        }

        /// <summary>
        /// The code and the failure flag are kept separately; nothing in this class derives one
        /// from the other.
        /// </summary>
        public int returnCode;
        public Artifacts artifacts;
        public bool isFailed;
    }

    /// <summary>
    /// Derives from LogEvent, not OutputEvent, so it has no artifacts and its code is named
    /// statusCode.
    /// </summary>
    public class CsExecutorOutputEvent : LogEvent
    {
        public int statusCode;
        public bool isFailed;
    }

    public class BasicPerformanceEvent : LogEvent
    {
        /// <summary>
        /// An unsigned 64-bit count of nanoseconds holds up to about 1.8e19, roughly 584 years.
        /// </summary>
        public ulong elapsedTimeInNanoseconds;
        public ulong peakMemoryConsumptionInBytes;
    }

    public class EnvironmentEvent : LogEvent
    {
        public Dictionary<string, string> variables;
    }

    /// <summary>
    /// Shares the Environment category with EnvironmentEvent, though its name lacks the Event
    /// suffix.
    /// </summary>
    public class CsDotnetInfo : LogEvent
    {
        public string target;
        public string cwd;
        public string filePath;
        public List<string> info;
    }

    /// <summary>
    /// The settings that the solution-level and project-level configuration events share.
    /// </summary>
    public abstract class ConfigurationEventBase : LogEvent
    {
        /// <summary>
        /// One flag per warnings group; each starts false.
        /// </summary>
        public class WarningsCategories
        {
            public bool cpp_autosar;
            public bool cpp_cs;
            public bool cpp_ga;
            public bool cpp_misra;
            public bool cpp_op;
            public bool cpp_owasp;
            public bool cpp_x64;
            public bool cs_ga;
            public bool cs_op;
            public bool cs_owasp;
        }

        public class Misra
        {
            public string cppVersion;
            public string cVersion;
        }

        public class PathSettings
        {
            public List<string> excluded;
            public List<string> included;
            public List<string> isolatedDirs;
            public List<string> skipAnalysisFrom;
            public List<string> skipSettingsFrom;
        }

        public class RuleConfig
        {
            public string filePath;
            public int priority;
        }

        public class Target
        {
            public string configuration;
            public string path;
            public string platform;
        }

        public int analysisTimeout;
        public List<string> annotations;
        public WarningsCategories categories;
        public bool createBinaryLogs;
        public List<string> disabledRules;
        public bool disableTemplateInstantiationCpp;
        public string incrementalAnalysisMode;
        public Misra misra;
        public PathSettings pathSettings;
        public List<RuleConfig> ruleConfigs;
        public bool securityRelatedIssues;
        /// <summary>
        /// Typed as IEnumerable rather than List, so a deferred sequence assigned here is
        /// enumerated only when the event is serialized.
        /// </summary>
        public IEnumerable<string> suppressFiles;
        public bool suppressParsingError;
        /// <summary>
        /// The only collection created up front, so targets can be added to at once; every other
        /// list field starts null.
        /// </summary>
        public List<Target> targets = new();
        public bool useOldCppParser;
    }

    /// <summary>
    /// Carries the options shared with ProjectConfigurationEvent plus those that only this event
    /// reports; both map to the Configuration category.
    /// </summary>
    public class ConfigurationEvent : ConfigurationEventBase
    {
        public class Defines
        {
            public List<string> appended;
            public List<string> excluded;
        }

        public class DependencyCache
        {
            public string path;
            public string sourcesRoot;
            public string trackingMode;
        }

        public class Projects
        {
            public List<string> excluded;
            public List<string> included;
        }

        public class SolutionDir
        {
            public bool useAsDepCacheSourceTreeRoot;
            public bool useAsInitial;
            public bool useAsSourceTreeRoot;
            public bool ignoreUseAsSourceTreeRoot;
        }

        public bool analyzeModifiedFiles;
        public bool autoSettingsImport;
        public Defines defines;
        public DependencyCache dependencyCache;
        public bool disableIncrementalPCHTracking;
        public string filteredOutMessagesSavingMode;
        public string hashOnlyMode;
        public bool ignoreGlobalSettings;
        public int incrementalAnalysisTimeout;
        public bool intermodularAnalysisCpp;
        public string licFilePath;
        public List<string> msBuildProperties;
        public bool noNoise;
        public bool performPreBuildStep;
        public bool performTFVCCheckout;
        public Projects projects;
        public SolutionDir solutionDir;
        public bool sonarQubeMode;
        public bool synchronizeSuppressFiles;
        public int threads;
    }

    /// <summary>
    /// Adds only projectId to the shared settings, tying them to one project.
    /// </summary>
    public class ProjectConfigurationEvent : ConfigurationEventBase
    {
        public string projectId;
    }

    public class ProjectEvent : LogEvent
    {
        public string projectId;
        public string projectFile;
    }

    public class ProjectEvaluationContextEvent : LogEvent
    {
        public string projectId;
        public bool isSuccess;
        /// <summary>
        /// Typed as IDictionary, unlike environment, so any dictionary implementation can be
        /// assigned.
        /// </summary>
        public IDictionary<string, string> properties;
        public Dictionary<string, string> environment;
        public List<string> vsPaths;
    }

    public class ProjectReferencesEvent : LogEvent
    {
        public string projectId;
        public List<string> references;
    }

    public class ProjectFileEvent : LogEvent
    {
        public string projectId;
        public string fileId;
        public string filePath;
    }

    public class CsSkippedEvent : LogEvent
    {
        /// <summary>
        /// The field skipReason is a string, not this enum, so a reason is kept as text.
        /// </summary>
        public enum SkipReason
        {
            FileOrPathMask,
            AnalyzeChangedFiles,
            RegenerateDependencyCacheAndSkipAnalysis
        }

        public string fileId;
        public string skipReason;
    }

    public class CsFailedEvent : LogEvent
    {
        public enum FailReason
        {
            /// <summary>
            /// Has a single member; failReason is likewise a string.
            /// </summary>
            AnalysisUnitAlreadyExecuted
        }

        public string fileId;
        public string failReason;
    }

    public class CsAnalysisBeginEvent : LogEvent
    {
        public class Artifacts
        {
            /// <summary>
            /// The file's sub-log, which the diagnostic collector embeds with --embed-runs.
            /// </summary>
            public string rawLog;
        }

        public string fileId;
        public Artifacts artifacts;
    }

    public class CsAnalysisEndEvent : LogEvent
    {
        public string fileId;
        /// <summary>
        /// Kept next to isFailed, as in CsExecutorOutputEvent; nothing here ties the two together.
        /// </summary>
        public int statusCode;
        public bool isFailed;
    }

    public class CsSuppressionInSourceFileEvent : LogEvent
    {
        public string text;
        public int line;
        public string source;
    }
}
