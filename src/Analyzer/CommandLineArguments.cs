/*
 * Defines the option sets of the command line, which the CommandLineParser library binds through
 * Option, Value and VerbOption attributes. An abstract generic base holds the options shared by
 * every set. The analysis set and the suppression set derive from it with the same exit-code type.
 * A verb class maps the "suppression" first argument to the suppression set. GetUsage builds the
 * help text for any set by parsing a lone "--help" against the set's runtime type, so each derived
 * set gets its own option list. Most option names and help texts come from constants in
 * SuppressionModeArgumentsNames and LoggingSystemNamesDescriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommandLine;
using CommandLine.Text;

namespace BelraVex.ObmeRix.Analyzer
{
    /// <summary>
    /// Base of the argument sets of the command line. TRunState is the exit-code type that a wrong
    /// argument of the set ends the run with.
    /// </summary>
    public abstract class CommandLineArguments<TRunState> where TRunState : struct, Enum, IConvertible
    {
        /// <summary>
        /// Arguments that belong to no option; a run accepts none.
        /// </summary>
        [Value(0, Hidden = true)]
        public IList<string> UnboundedValues { get; set; } = new List<string>();

        // The options that every set of this command line has.

        [Option(SuppressionModeArgumentsNames.SettingsShortName, SuppressionModeArgumentsNames.Settings, HelpText = SuppressionModeArgumentsNames.SettingsHelpText)]
        public string SettingsPath { get; set; }

        /// <summary>
        /// Configuration and Platform, the next option, are plain strings with no check in this
        /// class; each stays null when its option is not bound.
        /// </summary>
        [Option(SuppressionModeArgumentsNames.ConfigurationShortName, SuppressionModeArgumentsNames.Configuration, HelpText = SuppressionModeArgumentsNames.ConfigurationHelpText)]
        public string Configuration { get; set; }

        [Option(SuppressionModeArgumentsNames.PlatformShortName, SuppressionModeArgumentsNames.Platform, HelpText = SuppressionModeArgumentsNames.PlatformHelpText)]
        public string Platform { get; set; }

        [Option(SuppressionModeArgumentsNames.SourceTreeRootShortName, SuppressionModeArgumentsNames.SourceTreeRoot, HelpText = SuppressionModeArgumentsNames.SourceTreeRootHelpText)]
        public string SourceTreeRoot { get; set; }

        /// <summary>
        /// Separator '|' lets one value hold several entries: the value "X|Y" binds the two strings
        /// "X" and "Y".
        /// </summary>
        [Option(SuppressionModeArgumentsNames.MsBuildPropertiesShortName, SuppressionModeArgumentsNames.MsBuildProperties, Separator = '|',
            HelpText = SuppressionModeArgumentsNames.MsBuildPropertiesHelpText)]
        public IEnumerable<string> MSBuildPropertiesValues
        {
            // The getter returns the list itself, so this property and MSBuildProperties always
            // show the same items.
            get => MSBuildProperties;
            // The parsed sequence is copied into a new List so that MSBuildProperties can be
            // edited in place afterwards. A null sequence leaves MSBuildProperties null instead of
            // throwing.
            set => MSBuildProperties = value?.ToList();
        }

        /// <summary>
        /// Has no Option attribute, so the parser only fills it through MSBuildPropertiesValues;
        /// code after parsing reads or edits it directly.
        /// </summary>
        public List<string> MSBuildProperties { get; set; }

        /// <summary>
        /// Starts as an empty list, so readers need no null check unless null is assigned.
        /// </summary>
        [Option(SuppressionModeArgumentsNames.SuppressFilePathShortName, SuppressionModeArgumentsNames.SuppressFilePath, HelpText = SuppressionModeArgumentsNames.SuppressFilePathHelpText)]
        public IList<string> SuppressFilePath { get; set; } = new List<string>();

        [Option(SuppressionModeArgumentsNames.ProgressShortName, SuppressionModeArgumentsNames.Progress, HelpText = SuppressionModeArgumentsNames.ProgressHelpText)]
        public bool Progress { get; set; }

        /// <summary>
        /// Has a long name only; its help text is written here rather than taken from
        /// SuppressionModeArgumentsNames.
        /// </summary>
        [Option(SuppressionModeArgumentsNames.LogCompilerErrors, HelpText = "Save the projects' compilation errors to a file.")]
        public bool LogCompilerErrors { get; set; }

        /// <summary>
        /// Moves values given under an older option name to the current one. No option of this
        /// version has another name, so nothing moves.
        /// </summary>
        public virtual void ResolveAliases()
        {
        }

        /// <summary>
        /// The options of this set with their help texts.
        /// </summary>
        public string GetUsage()
        {
            // The parser is disposed when GetUsage returns. A null HelpWriter keeps it from
            // printing help while "--help" is parsed, so the text is only returned. AutoVersion
            // false keeps it from adding a built-in version option next to AnalyzerArguments' own
            // "version" option.
            using var parser = new Parser(settings =>
            {
                settings.HelpWriter = null;
                settings.AutoVersion = false;
            });

            // ParseArguments has several overloads, so reflection picks the generic one with one
            // type parameter and one argument, the argument list. It is then closed over
            // GetType(), the derived set, rather than the base. Single throws if zero or several
            // overloads match.
            var parse = typeof(Parser).GetMethods()
                .Single(method => method.Name == nameof(Parser.ParseArguments) && method.IsGenericMethodDefinition
                    && method.GetGenericArguments().Length == 1 && method.GetParameters().Length == 1)
                .MakeGenericMethod(GetType());
            // The result's type is a ParserResult of a type known only at run time, so it is held
            // as dynamic and the generic AutoBuild overload is chosen at run time.
            dynamic result = parse.Invoke(parser, new object[] { new[] { "--help" } });
            // The lambdas are cast to Func because a lambda cannot be passed to a dynamically
            // bound call. Both are identity functions, so the help and the examples stay as
            // AutoBuild makes them.
            return HelpText.AutoBuild(result, (Func<HelpText, HelpText>)(help => help), (Func<Example, Example>)(example => example)).ToString();
        }
    }

    /// <summary>
    /// The constant that a command line without --incremental gives.
    /// </summary>
    public static class IncrementalAnalysisModeForCmd
    {
        /// <summary>
        /// An enum member is a compile-time value, so it can be a const. AnalyzerArguments uses it
        /// as the initial value of IncrementalAnalysisMode.
        /// </summary>
        public const IncrementalAnalysisMode Disable = IncrementalAnalysisMode.NoIncrementalAnalysis;
    }

    /// <summary>
    /// The options of an analysis run (and of the version, parse-solution and parse-projects modes).
    /// </summary>
    public class AnalyzerArguments : CommandLineArguments<AnalysisRunState>
    {
        /// <summary>
        /// Bound by member name from --suppressAll. The property starts at NoSuppression, the
        /// enum's zero member.
        /// </summary>
        public enum SuppressAllSwitches
        {
            NoSuppression,
            AnalyzeAndSuppress,
            SuppressOnly
        }

        [Option("version", HelpText = "Print the version and exit. Must be the only argument.")]
        public bool GetVersion { get; set; }

        [Option(SuppressionModeArgumentsNames.TargetShortName, SuppressionModeArgumentsNames.Target, HelpText = SuppressionModeArgumentsNames.TargetHelpText)]
        public string FilePath { get; set; }

        [Option('o', "output", HelpText = "Path to the report: a .plog or .json file. By default the report is written next to the target.")]
        public string PlogPath { get; set; }

        [Option("rulesConfig", HelpText = "Path to a rules config file, or a folder of them.")]
        public string EVBENORRulesConfigPath { get; set; }

        [Option("ignoreGlobalConfig", HelpText = "Do not use the global rules config files of the user's EVBENOR folder.")]
        public bool IgnoreGlobalEvbenorConfig { get; set; }

        [Option(SuppressionModeArgumentsNames.LicFileShortName, SuppressionModeArgumentsNames.LicFile, HelpText = SuppressionModeArgumentsNames.LicFileHelpText)]
        public string LicFile { get; set; }

        [Option("selectProjects", HelpText = "Analyze only these projects of the solution (names or paths).")]
        public IEnumerable<string> SelectedProjects { get; set; }

        [Option("excludeProjects", HelpText = "Do not analyze these projects of the solution (names or paths).")]
        public IEnumerable<string> ExcludedProjects { get; set; }

        /// <summary>
        /// Nullable so that an absent option (null) can be told apart from an explicit number such
        /// as 0.
        /// </summary>
        [Option('j', "threads", HelpText = "Number of analysis threads.")]
        public int? AnalyzerThreads { get; set; }

        /// <summary>
        /// Like the other enum options without an initializer, this property starts at its enum's
        /// zero member.
        /// </summary>
        [Option("misraCVersion", HelpText = "MISRA C version: 2012 or 2023.")]
        public MisraCVersion MisraCVersion { get; set; }

        [Option("misraCppVersion", HelpText = "MISRA C++ version: 2008 or 2023.")]
        public MisraCppVersion MisraCppVersion { get; set; }

        [Option("appendDefines", HelpText = "Preprocessor symbols to add.")]
        public IEnumerable<string> AppendDefines { get; set; }

        [Option("excludeDefines", HelpText = "Preprocessor symbols to remove.")]
        public IEnumerable<string> ExcludeDefines { get; set; }

        [Option("analyzeProjectReferences", HelpText = "Also analyze the projects that the target project references (a project target only).")]
        public bool AnalyzeProjectReferences { get; set; }

        [Option("benchmark", HelpText = "Print the time that each diagnostic took.")]
        public bool Benchmark { get; set; }

        [Option("redirectOutputToLog", HelpText = "Write the analyzer's own error messages to the report too.")]
        public bool RedirectOutputToLog { get; set; }

        [Option("securityRelatedIssues", HelpText = "Enable the security related issues (CWE, OWASP).")]
        public bool SecurityRelatedIssues { get; set; }

        [Option("resolveRelativePathsToCfgFile", HelpText = "Resolve relative paths of a rules config against the config file.")]
        public bool ResolveRelativePathsToCfgFile { get; set; }

        [Option("dumpIntermediateFiles", HelpText = "Keep the analyzer's intermediate files.")]
        public bool DumpIntermediateFiles { get; set; }

        [Option("disableDiag", HelpText = "Do not collect licence diagnostics.")]
        public bool DisableDiag { get; set; }

        [Option("disableLicenseExpirationCheck", HelpText = "Do not warn about a licence that expires soon.")]
        public bool DisableLicenseExpirationCheck { get; set; }

        [Option("createBinaryLogs", HelpText = "Write MSBuild binary logs of the project evaluations.")]
        public bool CreateBinaryLogs { get; set; }

        [Option("saveFilteredOutMessages", HelpText = "Save the filtered-out messages to a side report: None, OnlySuppressedMessages, OnlyFalseAlarms, SuppressedMessagesAndFalseAlarms or AllFilteredOutMessages.")]
        public FilteredOutMessagesSavingMode SaveFilteredOutMessages { get; set; }

        [Option("intermodular", HelpText = "Intermodular analysis (C++ only).")]
        public bool IntermodularAnalysisCpp { get; set; }

        [Option("stdout", HelpText = "Write the warnings to stdout as JSON lines instead of a report.")]
        public bool WriteToStdout { get; set; }

        [Option("parseSolution", HelpText = "Print the projects of the solution for the configuration and platform, then exit.")]
        public bool ParseSolutionMode { get; set; }

        [Option("parseProjects", HelpText = "Evaluate the projects and print the evaluation, then exit.")]
        public bool ParseProjectsMode { get; set; }

        [Option("suppressAll", HelpText = "NoSuppression, AnalyzeAndSuppress (suppress all messages of this run) or SuppressOnly (suppress all messages of the report given with -o).")]
        public SuppressAllSwitches SuppressAllMessages { get; set; }

        /// <summary>
        /// Starts at NoIncrementalAnalysis through the initializer, not through a Default on the
        /// attribute.
        /// </summary>
        [Option("incremental", HelpText = "Incremental analysis: Scan, AppendScan, Analyze or ScanAndAnalyze.")]
        public IncrementalAnalysisMode IncrementalAnalysisMode { get; set; } = IncrementalAnalysisModeForCmd.Disable;

        [Option('f', "sourceFiles", HelpText = "Path to a file that lists the source files to analyze.")]
        public string SourceFilesPath { get; set; }

        /// <summary>
        /// Its short name 'F' differs from the 'f' of sourceFiles only by case, so the parser must
        /// match short names with case to keep the two apart. The same holds for the other
        /// one-letter names here.
        /// </summary>
        [Option('F', "analyzeModifiedFiles", HelpText = "Analyze only the files changed since the last run (dependency cache).")]
        public bool AnalyzeModifiedFiles { get; set; }

        [Option('G', "regenerateDependencyCache", HelpText = "Make the dependency cache again and analyze.")]
        public bool RegenerateDependencyCache { get; set; }

        [Option('W', "regenerateDependencyCacheWithoutAnalysis", HelpText = "Make the dependency cache again without analysis.")]
        public bool RegenerateDependencyCacheWithoutAnalysis { get; set; }

        [Option('D', "dependencyRoot", HelpText = "Folder of the dependency caches.")]
        public string DependencyCachesRoot { get; set; }

        [Option('R', "dependencyCacheSourcesRoot", HelpText = "Root of the sources the dependency cache paths are relative to.")]
        public string DependencyCacheSourcesRoot { get; set; }

        [Option("appendHashToCache", HelpText = "Add a hash of the project path to the dependency cache name.")]
        public bool AppendHashToCache { get; set; }

        [Option("sonarQubeData", HelpText = "Write the data for the SonarQube plug-in.")]
        public bool SonarQubeData { get; set; }

        [Option("enableLogging", HelpText = LoggingSystemNamesDescriptions.EnableLoggingDescription)]
        public string EnableLogging { get; set; }

        /// <summary>
        /// Separator ',' splits one value: "a,b" binds the two categories "a" and "b".
        /// LoggingOptions below splits the same way.
        /// </summary>
        [Option("loggingCategories", Separator = ',', HelpText = LoggingSystemNamesDescriptions.LoggingCategoriesDescription)]
        public IEnumerable<string> LoggingCategories { get; set; }

        [Option("loggingOptions", Separator = ',', HelpText = LoggingSystemNamesDescriptions.LoggingOptionsDescription)]
        public IEnumerable<string> LoggingOptions { get; set; }

        /// <summary>
        /// A file path; null means no performance log.
        /// </summary>
        [Option("logAnalyzerPerformance", HelpText = "Write the analysis time and memory of each file to this CSV file.")]
        public string LogAnalyzerPerformance { get; set; }
    }

    /// <summary>
    /// The options of the suppression verb.
    /// </summary>
    public class SuppressionArguments : CommandLineArguments<AnalysisRunState>
    {
        /// <summary>
        /// The modes are in this order on purpose: the ranges FilterFromSuppress..SortSuppressedMessages
        /// and CreateEmptySuppressFiles..SortSuppressedMessages select the modes that ignore an option.
        /// </summary>
        public enum SuppresionMode
        {
            /// <summary>
            /// The members take the values 0 to 6 in this order.
            /// FilterFromSuppress..SortSuppressedMessages covers 3 to 6, and
            /// CreateEmptySuppressFiles..SortSuppressedMessages covers 2 to 6. A mode inserted
            /// between CreateEmptySuppressFiles and SortSuppressedMessages would fall into one or
            /// both ranges, and reordering would change which modes they select.
            /// </summary>
            Suppress,
            UnSuppress,
            CreateEmptySuppressFiles,
            FilterFromSuppress,
            CountSuppressedMessages,
            UpdateSuppressFiles,
            SortSuppressedMessages
        }

        /// <summary>
        /// The property starts at Suppress, the zero member, when no mode is bound.
        /// </summary>
        [Option(SuppressionModeArgumentsNames.ModeShortName, SuppressionModeArgumentsNames.Mode,
            HelpText = "Suppress, UnSuppress, CreateEmptySuppressFiles, FilterFromSuppress, CountSuppressedMessages, UpdateSuppressFiles or SortSuppressedMessages.")]
        public SuppresionMode Mode { get; set; }

        [Option(SuppressionModeArgumentsNames.TargetShortName, SuppressionModeArgumentsNames.Target, HelpText = SuppressionModeArgumentsNames.TargetHelpText)]
        public string Target { get; set; }

        [Option(SuppressionModeArgumentsNames.AnalyzerReportShortName, SuppressionModeArgumentsNames.AnalyzerReport, HelpText = SuppressionModeArgumentsNames.AnalyzerReportHelpText)]
        public string AnalyzerReport { get; set; }

        [Option(SuppressionModeArgumentsNames.SuppressFilePatternShortName, SuppressionModeArgumentsNames.SuppressFilePattern, HelpText = "Pattern of the suppress file names to use.")]
        public string SuppressFilePattern { get; set; }

        [Option(SuppressionModeArgumentsNames.MarkAsPrimaryShortName, SuppressionModeArgumentsNames.MarkAsPrimary, HelpText = "Mark the suppress file as the primary one.")]
        public bool MarkAsPrimary { get; set; }

        /// <summary>
        /// Unlike SuppressFilePath in the base, ErrorCodes, Files and Groups have no initializer.
        /// </summary>
        [Option(SuppressionModeArgumentsNames.ErrorCodesShortName, SuppressionModeArgumentsNames.ErrorCodes, HelpText = "Only the messages with these codes.")]
        public IList<string> ErrorCodes { get; set; }

        /// <summary>
        /// The separator lets one argument hold several file entries.
        /// </summary>
        [Option(SuppressionModeArgumentsNames.FilesShortName, SuppressionModeArgumentsNames.Files, Separator = SuppressionModeArgumentsNames.FilesSeparator,
            HelpText = "Only the messages of these files (a file may end with :line).")]
        public IList<string> Files { get; set; }

        [Option(SuppressionModeArgumentsNames.GroupsShortName, SuppressionModeArgumentsNames.Groups, HelpText = "Only the messages of these groups.")]
        public IList<string> Groups { get; set; }

        [Option(SuppressionModeArgumentsNames.LogForModifiedFilesShortName, SuppressionModeArgumentsNames.LogForModifiedFiles, HelpText = SuppressionModeArgumentsNames.LogForModifiedFilesHelpText)]
        public string LogForModifiedFiles { get; set; }

        /// <summary>
        /// Long name only: its short name 'l' is the one of --logModifiedFiles in this verb.
        /// </summary>
        [Option(SuppressionModeArgumentsNames.LicFile, HelpText = SuppressionModeArgumentsNames.LicFileHelpText)]
        public string LicFile { get; set; }
    }

    /// <summary>
    /// The verbs of the command line: a first argument that names one starts that mode.
    /// </summary>
    public class AdditionalWorkingModesParser
    {
        /// <summary>
        /// The verb name comes from the constant below, so renaming that constant changes both the
        /// accepted verb and the All list.
        /// </summary>
        [VerbOption(AdditionalWorkingModesArgumentNames.Suppression, HelpText = "Work with suppress files.")]
        public SuppressionArguments Suppression { get; set; }
    }

    /// <summary>
    /// Holds the verb names of the command line.
    /// </summary>
    public static class AdditionalWorkingModesArgumentNames
    {
        public const string Suppression = "suppression";

        /// <summary>
        /// Built once from the constants; a new verb needs its name both as a constant and in this
        /// array.
        /// </summary>
        public static IEnumerable<string> All { get; } = new[] { Suppression };
    }
}
