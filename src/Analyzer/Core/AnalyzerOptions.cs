/*
 * Gathers the analyzer's run options from the constructor arguments, the parsed command-line
 * arguments, the application settings and layered rules configs (global, solution, project and
 * command-line), and resolves each option by a fixed order of precedence. Most values are fixed in
 * the constructor. Rules-config layers are added through AddNewRulesConfig and the With...
 * methods, each of which returns a new copy that carries the extended aggregator. The command-line
 * rules config is built on first use and cached, and GetAllMergedRulesConfigs combines it with the
 * aggregated layers. Timeouts, thread count, dependency cache paths and the MISRA/AUTOSAR choice
 * are derived on request from these merged configs, with settings values as fallbacks.
 */
using Microsoft.Build.Evaluation;
using static BelraVex.ObmeRix.Analyzer.Core.EVBENORRulesConfig;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.CommonTypes.SpecificCompilation;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LoggingSystem;
using CommonIncrementalAnalysisMode = BelraVex.ObmeRix.Analyzer.IncrementalAnalysisMode;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    public partial class AnalyzerOptions
    {
        public string TargetConfiguration { get; }

        public string TargetPlatform { get; }

        public string TargetPath { get; }

        public bool DisplayBenchmarks { get; }
        /// <summary>
        /// Like the other flags below, this is set once in a constructor and passed unchanged to
        /// every copy made by AddNewRulesConfig.
        /// </summary>
        public bool LogAnalyzerPerformance { get; }

        public bool LogCompilerErrors     { get; }
        public bool CreateBinaryLogs      { get; }
        public bool AnalyzeProjectReferences      { get; }

        public bool FileBenchmarking { get; }

        public bool DisplayProgress { get; }

        public bool SonarQubeMode { get; }

        public bool IntermodularAnalysisCpp { get; }

        /// <summary>
        /// Falls back to NoIncrementalAnalysis when no command-line arguments were given.
        /// </summary>
        public CommonIncrementalAnalysisMode IncrementalAnalysis { get; }

        /// <summary>
        /// An explicit list passed to the constructor wins over the list from the command-line
        /// arguments. Copies share the same list instance.
        /// </summary>
        public List<string> MSBuildProperties { get; }

        public bool EvaluationOnly { get; }

        public string LicFilePath { get; }

        public bool InitializedFromIPC { get; }

        public IEnumerable<string> DefinesToExclude { get; }

        public IEnumerable<string> DefinesToAppend { get; }

        public IEnumerable<string> SelectedProjects { get; }

        /// <summary>
        /// This is the only public property with a public setter, so it can change after
        /// construction. Copies made later take its value at the moment they are made.
        /// </summary>
        public IEnumerable<string> ExcludedProjects { get; set; }

        public bool IgnoreGlobalSettings { get; }

        /// <summary>
        /// Read from the rules configs for TargetPath together with the command-line config when
        /// the constructor runs. No later rules-config layer changes it.
        /// </summary>
        public bool UseSolutionDirAsSourceTreeRoot { get; private set; }

        public bool UseSolutionDirAsDepCacheSourceTreeRoot { get; private set; }

        /// <summary>
        /// True whenever a source tree root was given on the command line.
        /// </summary>
        public bool IgnoreSolutionDirectoryAsSourceTreeRoot { get; private set; }

        public bool AnalyzeModifiedFiles { get; }

        public DependencyCacheTrackingMode AnalyzeModifiedFilesMode { get; }

        public bool AppendHashToCache { get; }

        public FilteredOutMessagesSavingMode FilteredOutMessagesSavingMode { get; }

        public MisraCppVersion MisraCppVersion { get; }

        public MisraCVersion MisraCVersion { get; }

        public bool DisableLicenseExpirationCheck { get; }

        /// <summary>
        /// The first item comes from the command-line arguments and the second from the settings
        /// file. Each is false when its source is missing.
        /// </summary>
        public (bool securityRelatedIssuesCli, bool securityRelatedIssuesXml) SecurityRelatedIssues { get; }

        public bool DumpIntermediateFiles { get; }

        public bool DisableSynchronizeSuppressFiles { get; }

        /// <summary>
        /// Always positive. It is resolved once in the constructor by GetAnalyzerThreadsCount.
        /// </summary>
        public int AnalyzerThreadsCount { get; }

        /// <summary>
        /// Raw settings values kept so that the timeout getters can map them to a TimeSpan on
        /// request. They are Undefined when there are no settings, and Undefined maps to an
        /// infinite timeout.
        /// </summary>
        private readonly AnalysisTimeout _fileAnalysisTimeoutFromSettingsXml;
        private readonly IncrementalAnalysisTimeout _incrementalAnalysisTimeoutFromSettingsXml;

        /// <summary>
        /// Holds the rules-config layers added so far. AddNewRulesConfig places the extended
        /// aggregator in a new copy instead of reassigning this instance's field.
        /// </summary>
        private EVBENORRulesConfig.PVSRulesConfigAggregator _pvsRulesConfigAggregator;
        private AnalyzerArguments _analyzerArguments;
        private ApplicationSettings _settings;

        private static EVBENORRulesConfig GetEmptyRulesConfigWithProjectProperties(ProjectPropertiesInfo projectPropertiesInfo) {
            // Passes null placeholders when there is no project info, so the config carries no
            // project property values.
            return EVBENORRulesConfig.GetEmptyRulesConfigWithProjectProperties(projectPropertiesInfo?.PlacheholdersToValues);
        }

        /// <summary>
        /// Project info for .NET projects that also lists the rules-config files included as items
        /// in the evaluated MSBuild project.
        /// </summary>
        private sealed class CsProjectPvsConfigsInfo: ProjectPropertiesInfo
        {
            private readonly Project _project;

            internal CsProjectPvsConfigsInfo(DotNetProjectBox projectBox) : base(projectBox)
            {
                _project = projectBox.EvalProject;
            }

            /// <summary>
            /// Evaluated again on every enumeration. Each item with the config extension becomes a
            /// path relative to the project directory.
            /// </summary>
            internal override IEnumerable<string> PvsConfigPaths => _project.Items
                                                                    .Where(d =>
                                                                    {
                                                                        // Items whose include contains an invalid path
                                                                        // character are skipped before the path helpers see
                                                                        // them.
                                                                        foreach (var ch in d.EvaluatedInclude)
                                                                        {
                                                                            if (Path.GetInvalidPathChars().Contains(ch))
                                                                            {
                                                                                return false;
                                                                            }
                                                                        }
                                                                        return Path.GetExtension(d.EvaluatedInclude) == AnalyzerResources.ExtensionObmeRixСonfig;
                                                                    })
                                                                    .Select(d => Path.Combine(_project.DirectoryPath, d.EvaluatedInclude));
        }

        /// <summary>
        /// Returns the path to the directory with over-sources
        /// </summary>
        /// <param name="projectBoxWithTasks">Here can be null.</param>
        /// <returns>Path. </returns>
        public string GetDependencyCachesRoot(IProjectBoxWithTasks projectBoxWithTasks)
        {
            // A value from the command line wins; otherwise the value is read from the merged
            // solution, project and command-line configs.
            return GetDependencyCacheSetting(projectBoxWithTasks,
                                             _analyzerArguments?.DependencyCachesRoot,
                                             pvsconfig => pvsconfig.GetDependencyCachesRoot());
        }

        public string GetDependencyCachesSourcesRoot(IProjectBoxWithTasks projectBoxWithTasks)
        {
            return GetDependencyCacheSetting(projectBoxWithTasks,
                                             _analyzerArguments?.DependencyCacheSourcesRoot,
                                             pvsconfig => pvsconfig.GetDependencyCachesSourceRoot());
        }

        /// <summary>
        /// Shared by both dependency-cache getters. The delegate picks which setting to read from
        /// the merged config, so both follow the same precedence.
        /// </summary>
        private string GetDependencyCacheSetting(IProjectBoxWithTasks projectBoxWithTasks,
                                                 string cliArgument,
                                                 Func<EVBENORRulesConfig, string> pvsConfigDelegate)
        {
            //If set via cli argument, then there is no difference with
            //what pvsconfig is used - use cli argument
            if(cliArgument != null) {
                return cliArgument;
            }

            // With no solution config, the command-line config alone can set the path. The
            // project placeholders, Configuration and Platform, are filled in before the
            // command-line config is merged on top.
            if(!EVBENORRulesConfig.PVSRulesConfigAggregator.TryCreateNewWithSolutionConfig(TargetPath, out var aggregatorWithPvsConfigFile)) {
                // When no solution config exists, starts from an empty aggregator so that only the
                // project placeholders and the command-line config contribute.
                aggregatorWithPvsConfigFile = EVBENORRulesConfig.PVSRulesConfigAggregator.CreateNew();
            }
            // A null project box gives a config with no placeholder values, so a path that uses
            // {$Configuration} is not filled in.
            var projectRulesConfig = GetEmptyRulesConfigWithProjectProperties(projectBoxWithTasks == null ? null : new ProjectPropertiesInfo(projectBoxWithTasks));
            // The merge uses a fresh aggregator, not this instance's layers, so configs added
            // earlier through AddNewRulesConfig do not affect this path.
            var resultPath = pvsConfigDelegate(aggregatorWithPvsConfigFile.AddNewRulesConfig(projectRulesConfig).GetAllMergedRulesConfigs(ConfigFromCliArgs));
            return PathUtils.NormalizePath(resultPath);
        }

        public TimeSpan GetFileAnalysisTimeoutWithUsePVSRulesConfig()
        {
            // The settings value is the fallback, and an undefined or infinite setting maps to an
            // infinite timeout.
            var timeoutTimeSpan = GetFileAnalysisTimeout(_fileAnalysisTimeoutFromSettingsXml);


            // When several configs set a timeout, the last one in the merged list wins.
            var fileAnalysisTimeout = GetAllMergedRulesConfigs().GetAnalysisTimeouts().LastOrDefault();
            var customTimeout = fileAnalysisTimeout ?. TimeoutInMiliseconds;

            // A timeout from the rules configs, when present, replaces the settings value.
            var res = customTimeout.HasValue ? TimeSpan.FromSeconds(customTimeout.Value) : timeoutTimeSpan;

            if (res == Timeout.InfiniteTimeSpan) {
                return Timeout.InfiniteTimeSpan;
            }

            // Infinite is handled above, since Timeout.InfiniteTimeSpan is negative and would
            // otherwise fall through to the 10-minute default.
            var comparisonResult = res.CompareTo(TimeSpan.Zero);

            if (comparisonResult > 0) {
                return res;
            }

            if (comparisonResult == 0) {
                // An explicit zero means no limit.
                return Timeout.InfiniteTimeSpan;
            }

            // Any other negative value falls back to 10 minutes.
            return GetFileAnalysisTimeout(AnalysisTimeout.Minutes10);
        }

        /// <summary>
        /// True when MISRA C++ 2023 is chosen in the arguments or in the settings. If the settings
        /// also disable AUTOSAR analysis, the result is true only when a merged config gives an
        /// activation state for the MisraAutosar group.
        /// </summary>
        public bool IsAutosarUseWithMisraCpp2023()
        {
            var analyzersGroupModes = GetAllMergedRulesConfigs().GetGroupActivationStates();

            if ((_analyzerArguments?.MisraCppVersion == MisraCppVersion.Version2023) || (_settings?.MisraCppVersion == MisraCppVersion.Version2023))
            {
                if (_settings?.DisableAUTOSARAnalysis == true)
                {
                    return analyzersGroupModes.Any(itemGroup => itemGroup.AnalyzerGroup == AnalyzerType.MisraAutosar);
                }
                return true;
            }
            return false;
        }

        public bool CheckIfNeedToExecuteCustomBuildCommands() {
            // The flag comes from the merged rules configs, including the command-line config.
            return GetAllMergedRulesConfigs().GetCustomBuildCommandsFlag();
        }

        public TimeSpan GetIncrementalAnalysisTimeout() {
            // Maps the settings value, with undefined or unknown values giving an infinite
            // timeout.
            return GetIncrementalAnalysisTimeout(_incrementalAnalysisTimeoutFromSettingsXml);
        }

        [Obsolete(UtilityExtension.AnnotationHasSideEffect)]
        private Version GetPVSVersionFromRuleConfig(out string pvsConfigFilePath)
        {
            pvsConfigFilePath = null;

            if (!EnvironmentUtils.IsTargetPathSolution(TargetPath))
            {
                return null;
            }

            // The solution is loaded with this instance's configuration and platform, which are
            // lower-cased on Windows.
            var solution = SolutionFile.GetSolution(TargetPath, TargetConfiguration, TargetPlatform, out _, out _);

            return WithSolutionPVSRulesConfigs(solution).GetAllMergedRulesConfigs()
                    .GetUseObmeRixInstalledVersion(out pvsConfigFilePath);
        }

        /// <summary>
        /// Both out values stay null in evaluation-only mode. Otherwise they come from the
        /// solution's rules configs. The returned path is the same in both branches.
        /// </summary>
        public string GetPVSInstallPath(out Version shortVersionFromPvsRuleConfig, out string pvsVersionPvsConfigFilePath)
        {
            shortVersionFromPvsRuleConfig = null;
            pvsVersionPvsConfigFilePath = null;

            if (EvaluationOnly)
            {
                // Actually, this is not used anywhere, they always get a module directory, ignoring the PVS version from activation.
                return EnvironmentUtilsSpecific.GetModuleDirectory(null);
            }

            shortVersionFromPvsRuleConfig = GetPVSVersionFromRuleConfig(out pvsVersionPvsConfigFilePath);

            // Actually, this is not used anywhere, they always get a module directory, ignoring the PVS version from activation.
            return EnvironmentUtilsSpecific.GetModuleDirectory(null);
        }

        /// <summary>
        /// Returns a new instance with every value of this one plus the extended aggregator. This
        /// instance keeps its own aggregator field.
        /// </summary>
        public AnalyzerOptions AddNewRulesConfig(EVBENORRulesConfig rulesConfig) {
            return new AnalyzerOptions(this) {
                _pvsRulesConfigAggregator = _pvsRulesConfigAggregator.AddNewRulesConfig(rulesConfig)
            };
        }

        private EVBENORRulesConfig _configFromCliArgs;
        /// <summary>
        /// Built on first read and reused afterwards. Copies take the cached value, so a config
        /// that has already been loaded is not read again.
        /// </summary>
        private EVBENORRulesConfig ConfigFromCliArgs
        {
            get {
                return _configFromCliArgs ?? (_configFromCliArgs = GetPVSRulesConfigFromCmdArguments());
            }
        }
        /// <summary>
        /// Builds the command-line layer from the config path argument, if any, and from the
        /// resolve-relative-paths flag, then merges these into one config.
        /// </summary>
        private EVBENORRulesConfig GetPVSRulesConfigFromCmdArguments()
        {
            var result = EVBENORRulesConfig.PVSRulesConfigAggregator.CreateNew();
            if (!String.IsNullOrWhiteSpace(_analyzerArguments?.EVBENORRulesConfigPath))
            {
                var path = PathUtils.NormalizePath(_analyzerArguments.EVBENORRulesConfigPath);
                if (path != null) {
                    // A directory path loads every .pvsconfig in it, sorted by name so the merge
                    // order is stable; a file path is read itself.
                    if (File.GetAttributes(path).HasFlag(FileAttributes.Directory))
                    {
                        var files = Directory.GetFiles(path, "*.pvsconfig").ToArray();
                        Array.Sort(files);
                        result = result.AddNewRulesConfig(EVBENORRulesConfig.GetRulesConfig(files, EVBENORRulesConfig.EVBENORConfigType.PassedViaCommandLine));
                    }
                    else
                        result = result.AddNewRulesConfig(EVBENORRulesConfig.GetRulesConfig(path, EVBENORRulesConfig.EVBENORConfigType.PassedViaCommandLine));
                }
            }

            // Added after any config files, so this switch ends up in the merged command-line
            // config whatever the files contain.
            if(_analyzerArguments?.ResolveRelativePathsToCfgFile ?? false) {
                result = result.AddNewRulesConfig(EVBENORRulesConfig.CreateResolveRelativePathsToCfgFileForCliArgument());
            }

            return result.GetAllMergedRulesConfigs();
        }

        /// <summary>
        /// Combines every layer added through AddNewRulesConfig with the command-line config. It is
        /// the source for the timeout, thread, AUTOSAR and build-command queries.
        /// </summary>
        public EVBENORRulesConfig GetAllMergedRulesConfigs()
        {
            var configFromCliArgs = ConfigFromCliArgs;
            return _pvsRulesConfigAggregator.GetAllMergedRulesConfigs(configFromCliArgs);
        }

        /// <summary>
        /// Reports, through the callback, a hash-only config without the false-alarms-with-hash
        /// option in either the config or the settings. It returns without reporting when no config
        /// is found for TargetPath.
        /// </summary>
        public void Verify(Action<string> callback) {
            var pvsConfig = EVBENORRulesConfigUtils.GetPvsConfig(TargetPath, ConfigFromCliArgs);
            if (pvsConfig == null) {
                return;
            }

            var appSettings = _settings;
            if (pvsConfig.IsHashOnly() && !pvsConfig.IsEnableFalseAlarmsWithHash() && !appSettings.EnableFalseAlarmsWithHash) {
                callback("'V_HASH_ONLY' option is enabled, but 'V_ENABLE_FALSE_ALARMS_WITH_HASH'" +
                                           " option is not set. Suppressing additional warnings" +
                                           " without setting 'V_ENABLE_FALSE_ALARMS_WITH_HASH'" +
                                           " will not be possible.");
            }
        }

        /// <summary>
        /// Same check, reported through the logger's unique-error call.
        /// </summary>
        public void Verify() {
            Verify(EVBENORLogger.LogUniqueError);
        }

        /// <summary>
        /// No settings and no arguments, so every option takes its default: Undefined timeouts,
        /// FileBenchmarking on, MISRA C++ 2008 and MISRA C 2012.
        /// </summary>
        public AnalyzerOptions() : this(null, null, null, false, false, null, null,
                                        false, false, false, false, false, false, false, false, null) {}

        /// <summary>
        /// A copy for AddNewRulesConfig: every value stays, and the caller sets the aggregator.
        /// </summary>
        private AnalyzerOptions(AnalyzerOptions other)
        {
            // Copies every field, including the cached command-line config. A new field must be
            // added here as well, or copies made by AddNewRulesConfig lose it.
            TargetConfiguration = other.TargetConfiguration;
            TargetPlatform = other.TargetPlatform;
            TargetPath = other.TargetPath;
            DisplayBenchmarks = other.DisplayBenchmarks;
            LogAnalyzerPerformance = other.LogAnalyzerPerformance;
            LogCompilerErrors = other.LogCompilerErrors;
            CreateBinaryLogs = other.CreateBinaryLogs;
            AnalyzeProjectReferences = other.AnalyzeProjectReferences;
            FileBenchmarking = other.FileBenchmarking;
            DisplayProgress = other.DisplayProgress;
            SonarQubeMode = other.SonarQubeMode;
            IntermodularAnalysisCpp = other.IntermodularAnalysisCpp;
            IncrementalAnalysis = other.IncrementalAnalysis;
            MSBuildProperties = other.MSBuildProperties;
            EvaluationOnly = other.EvaluationOnly;
            LicFilePath = other.LicFilePath;
            InitializedFromIPC = other.InitializedFromIPC;
            DefinesToExclude = other.DefinesToExclude;
            DefinesToAppend = other.DefinesToAppend;
            SelectedProjects = other.SelectedProjects;
            ExcludedProjects = other.ExcludedProjects;
            IgnoreGlobalSettings = other.IgnoreGlobalSettings;
            UseSolutionDirAsSourceTreeRoot = other.UseSolutionDirAsSourceTreeRoot;
            UseSolutionDirAsDepCacheSourceTreeRoot = other.UseSolutionDirAsDepCacheSourceTreeRoot;
            IgnoreSolutionDirectoryAsSourceTreeRoot = other.IgnoreSolutionDirectoryAsSourceTreeRoot;
            AnalyzeModifiedFiles = other.AnalyzeModifiedFiles;
            AnalyzeModifiedFilesMode = other.AnalyzeModifiedFilesMode;
            AppendHashToCache = other.AppendHashToCache;
            FilteredOutMessagesSavingMode = other.FilteredOutMessagesSavingMode;
            MisraCppVersion = other.MisraCppVersion;
            MisraCVersion = other.MisraCVersion;
            DisableLicenseExpirationCheck = other.DisableLicenseExpirationCheck;
            SecurityRelatedIssues = other.SecurityRelatedIssues;
            DumpIntermediateFiles = other.DumpIntermediateFiles;
            DisableSynchronizeSuppressFiles = other.DisableSynchronizeSuppressFiles;
            AnalyzerThreadsCount = other.AnalyzerThreadsCount;
            _fileAnalysisTimeoutFromSettingsXml = other._fileAnalysisTimeoutFromSettingsXml;
            _incrementalAnalysisTimeoutFromSettingsXml = other._incrementalAnalysisTimeoutFromSettingsXml;
            _pvsRulesConfigAggregator = other._pvsRulesConfigAggregator;
            _analyzerArguments = other._analyzerArguments;
            _settings = other._settings;
            _configFromCliArgs = other._configFromCliArgs;
        }

        internal AnalyzerOptions(
            string targetConfiguration,
            string targetPlatform,
            string targetPath,
            bool displayBenchmarks,
            bool logCompilerErrors,
            ApplicationSettings settings,
            string licFilePath,
            bool displayProgress,
            bool intermodularAnalysisCpp,
            bool analyzeModifiedFiles,
            bool evaluationOnly = false,
            bool initializedFromIPC = false,
            bool logAnalyzerPerformance = false,
            bool createBinaryLogs = false,
            bool analyzeProjectReferences = false,
            AnalyzerArguments analyzerArguments = null,
            List<string> msBuildProperties = null,
            FilteredOutMessagesSavingMode filteredOutMessagesSavingMode = FilteredOutMessagesSavingMode.None)
        {
            // Starts with no layers. Global, solution and project configs are added later through
            // the With... methods.
            _pvsRulesConfigAggregator = EVBENORRulesConfig.PVSRulesConfigAggregator.CreateNew();
            // Must be assigned before any read of ConfigFromCliArgs below, because that property
            // builds the command-line config from these arguments and caches the result.
            _analyzerArguments = analyzerArguments;
            _settings = settings;

            // settings may be null if it uses standard analysis settings
            _fileAnalysisTimeoutFromSettingsXml = settings?.AnalysisTimeout ?? AnalysisTimeout.AnalysisTimeoutUndefined;
            _incrementalAnalysisTimeoutFromSettingsXml = settings?.IncrementalAnalysisTimeout ?? IncrementalAnalysisTimeout.IncrementalAnalysisTimeoutUndefined;

            // Computed from RemoveIntermediateFiles before that setting may be changed further
            // down, so it reflects the value the caller passed in.
            FileBenchmarking = settings is null ? true : !settings.RemoveIntermediateFiles;

            TargetConfiguration = targetConfiguration;
            TargetPlatform = targetPlatform;
            // On Windows the configuration and platform are lower-cased, so for example "Release"
            // becomes "release".
            if(EnvironmentUtils.IsWindows) {
                TargetConfiguration = TargetConfiguration?.ToLower();
                TargetPlatform = TargetPlatform?.ToLower();
            }

            TargetPath = targetPath;

            DisplayBenchmarks = displayBenchmarks;
            LogAnalyzerPerformance = logAnalyzerPerformance;
            LogCompilerErrors = logCompilerErrors;
            CreateBinaryLogs = createBinaryLogs;
            AnalyzeProjectReferences = analyzeProjectReferences;
            IntermodularAnalysisCpp = intermodularAnalysisCpp;
            EvaluationOnly = evaluationOnly;
            LicFilePath = licFilePath;
            InitializedFromIPC = initializedFromIPC;
            DisplayProgress = displayProgress;
            // Each command-line value below falls back to false or an empty sequence when no
            // arguments were given.
            SonarQubeMode = analyzerArguments?.SonarQubeData ?? false;
            IgnoreGlobalSettings = analyzerArguments?.IgnoreGlobalEvbenorConfig ?? false;
            IncrementalAnalysis = analyzerArguments?.IncrementalAnalysisMode ?? CommonIncrementalAnalysisMode.NoIncrementalAnalysis;
            MSBuildProperties = msBuildProperties ?? analyzerArguments?.MSBuildProperties;
            DefinesToAppend = analyzerArguments?.AppendDefines ?? Enumerable.Empty<string>();
            DefinesToExclude = analyzerArguments?.ExcludeDefines ?? Enumerable.Empty<string>();
            SelectedProjects = analyzerArguments?.SelectedProjects ?? Enumerable.Empty<string>();
            ExcludedProjects = analyzerArguments?.ExcludedProjects ?? Enumerable.Empty<string>();
            AppendHashToCache = analyzerArguments?.AppendHashToCache ?? false;
            // Uses TargetPath, so it must be assigned after TargetPath is set.
            UseSolutionDirAsSourceTreeRoot = EVBENORRulesConfigUtils.GetUseSolutionDirAsSourceTreeRoot(TargetPath, ConfigFromCliArgs);
            UseSolutionDirAsDepCacheSourceTreeRoot = EVBENORRulesConfigUtils.GetUseSolutionDirAsDepCacheSourceTreeRoot(TargetPath, ConfigFromCliArgs);
            IgnoreSolutionDirectoryAsSourceTreeRoot = !string.IsNullOrEmpty(analyzerArguments?.SourceTreeRoot);

            // The command-line value, when present, wins over the constructor parameter.
            AnalyzeModifiedFiles = analyzerArguments?.AnalyzeModifiedFiles ?? analyzeModifiedFiles;
            // The mode is taken from the rules configs first; the settings and a default are tried
            // below.
            AnalyzeModifiedFilesMode = EVBENORRulesConfigUtils.GetModifiedFilesAnalysisMode(TargetPath, ConfigFromCliArgs);

            // A command-line version of 0 counts as not set. For example, an argument of 0 with
            // settings giving MISRA C++ 2023 yields 2023, and with no settings it yields 2008.
            MisraCppVersion = analyzerArguments?.MisraCppVersion is null or 0 ? settings?.MisraCppVersion ?? MisraCppVersion.Version2008 : analyzerArguments.MisraCppVersion;
            MisraCVersion = analyzerArguments?.MisraCVersion is null or 0 ? settings?.MisraCVersion ?? MisraCVersion.Version2012 : analyzerArguments.MisraCVersion;

            SecurityRelatedIssues = (analyzerArguments?.SecurityRelatedIssues ?? false, settings?.SecurityRelatedIssues ?? false);

            // The settings are used only when the rules configs leave the mode undefined.
            if (AnalyzeModifiedFilesMode == DependencyCacheTrackingMode.NotDefined)
            {
                AnalyzeModifiedFilesMode = settings?.DependencyCacheTrackingMode ?? DependencyCacheTrackingMode.NotDefined;
            }

            // When analysis of modified files is on and no source sets a mode, full preprocessed
            // include tracking is used.
            if (AnalyzeModifiedFiles && AnalyzeModifiedFilesMode == DependencyCacheTrackingMode.NotDefined)
            {
                AnalyzeModifiedFilesMode = DependencyCacheTrackingMode.TrackIncludesFullPreprocessedMode;
            }

            // A mode set on the command line wins over the one the caller passes.
            FilteredOutMessagesSavingMode = analyzerArguments is { SaveFilteredOutMessages: not FilteredOutMessagesSavingMode.None }
                ? analyzerArguments.SaveFilteredOutMessages : filteredOutMessagesSavingMode;

            // The logging system's keep-intermediate-files option also turns dumping on.
            DumpIntermediateFiles = (analyzerArguments?.DumpIntermediateFiles ?? false) || LoggingSystemManager.Get().Options.KeepIntermediateFiles;

            // Changes the caller's settings object, so anyone else holding the same settings also
            // sees intermediate files kept.
            if (DumpIntermediateFiles && settings != null) {
                settings.RemoveIntermediateFiles = false;
            }

            DisableLicenseExpirationCheck = analyzerArguments?.DisableLicenseExpirationCheck ?? false;
            // Uses the targetPath parameter, which has the same value as TargetPath.
            DisableSynchronizeSuppressFiles = EVBENORRulesConfigUtils.GetDisableSynchronizeSuppressFiles(targetPath, settings, ConfigFromCliArgs);
            // Called last, after the arguments and TargetPath are in place, because it reads the
            // command-line and solution configs.
            AnalyzerThreadsCount = GetAnalyzerThreadsCount(settings, analyzerArguments);
        }

        /// <summary>
        /// Precedence: the command-line thread count first, then the command-line config, then an
        /// explicitly given non-default settings file, then the global and solution configs, then
        /// the recommended count when there are no settings, and finally the settings' ThreadCount.
        /// </summary>
        private int GetAnalyzerThreadsCount(ApplicationSettings settings, AnalyzerArguments analyzerArguments) {
            // A null count compares false here, so only a given negative number throws.
            if (analyzerArguments?.AnalyzerThreads < 0) {
                var errorMessage = $"Invalid value '{analyzerArguments.AnalyzerThreads}'" +
                                 " of the --threads (-j)" +
                                 " argument. Specify a positive number of threads, or 0 to" +
                                 $" set the number of threads automatically.";

                throw new CommandlineArgumentException<AnalysisRunState>(errorMessage, AnalysisRunState.GeneralException);
            }

            if (analyzerArguments?.AnalyzerThreads == 0) {
                // Zero means automatic. The recommended count is raised to at least 1.
                return (int)Math.Max(1, EnvironmentUtilsSpecific.RecommendedThreadCount);
            }

            if (analyzerArguments?.AnalyzerThreads is { } analyzerThreads) {
                return analyzerThreads;
            }

            var lastItemCliArgument = GetLastAnalysisThreadsConfigItem(ConfigFromCliArgs);
            if (lastItemCliArgument != null) {
                // The config item turns its value into a count using the processor count.
                return lastItemCliArgument.GetThreadCount(Environment.ProcessorCount);
            }

            // A settings path that resolves to the default settings file counts as not given. For
            // example, passing the default path explicitly skips this branch, so the global and
            // solution configs are consulted before the settings.
            var hasSettingsArgument = !string.IsNullOrWhiteSpace(analyzerArguments?.SettingsPath)
                                      && !string.Equals(
                                          Path.GetFullPath(analyzerArguments.SettingsPath ?? string.Empty),
                                          Path.GetFullPath(EnvironmentUtilsSpecific.GetDefaultSettingsPath()),
                                          EnvironmentUtils.OSDependentPathComparisonOption
                                      );
            if (settings is not null && hasSettingsArgument) {
                return GetValidThreadCountFromSettings(settings, analyzerArguments);
            }

            var lastItemGlobalConfig = GetLastAnalysisThreadsConfigItem(GetGlobalAndSolutionMergedRulesConfig());
            if (lastItemGlobalConfig != null) {
                return lastItemGlobalConfig.GetThreadCount(Environment.ProcessorCount);
            }

            if (settings is null) {
                var threadCount = EnvironmentUtilsSpecific.RecommendedThreadCount;
                return (int)Math.Max(1, threadCount);
            }

            return GetValidThreadCountFromSettings(settings, analyzerArguments);
        }

        private static int GetValidThreadCountFromSettings(ApplicationSettings settings, AnalyzerArguments analyzerArguments) {
            // Zero or negative thread counts in the settings file stop the run, and the message
            // names the file that was read.
            if (settings.ThreadCount <= 0) {
                var settingsPath = analyzerArguments?.SettingsPath ?? EnvironmentUtilsSpecific.GetDefaultSettingsPath();
                var errorMessage = $"Invalid value '{settings.ThreadCount}' of the ThreadCount setting in the '{settingsPath}' settings file. The number of threads must be greater than 0.";
                throw new CommandlineArgumentException<AnalysisRunState>(errorMessage, AnalysisRunState.GeneralException);
            }

            return settings.ThreadCount;
        }

        private EVBENORRulesConfig GetGlobalAndSolutionMergedRulesConfig()
        {
            // Starts from the global config unless global settings are ignored, then layers the
            // solution config on top when one exists for TargetPath.
            var pvsRulesConfigAggregator = IgnoreGlobalSettings
                ? EVBENORRulesConfig.PVSRulesConfigAggregator.CreateNew()
                : EVBENORRulesConfig.PVSRulesConfigAggregator.CreateNewWithGlobalConfig();
            if (EVBENORRulesConfig.PVSRulesConfigAggregator.TryCreateNewWithSolutionConfig(TargetPath, out var aggregatorWithSolution)) {
                pvsRulesConfigAggregator = pvsRulesConfigAggregator.AddNewRulesConfig(aggregatorWithSolution.GetAllMergedRulesConfigs());
            }

            return pvsRulesConfigAggregator.GetAllMergedRulesConfigs();
        }

        private static AnalysisThreadsItem GetLastAnalysisThreadsConfigItem(EVBENORRulesConfig rulesConfig)
        {
            // Only the last item counts, so a later config overrides earlier thread settings.
            var item = rulesConfig.GetAnalysisThreads().LastOrDefault();

            // An item that carries a parse error stops the run with that message instead of being
            // skipped.
            if (item?.ErrorMessage is { } errorMessage)
            {
                throw new CommandlineArgumentException<AnalysisRunState>(errorMessage, AnalysisRunState.GeneralException);
            }

            return item;
        }

        internal AnalyzerOptions WithGlobalPVSRulesConfigs()
        {
            // Adds an empty layer when global settings are ignored, so the result is still a new
            // copy.
            return AddNewRulesConfig(IgnoreGlobalSettings ? EVBENORRulesConfig.Empty : EVBENORRulesConfig.GetGlobalRulesConfig());
        }

        internal AnalyzerOptions WithSolutionPVSRulesConfigs(SolutionFile solutionFile)
        {
            return AddNewRulesConfig(EVBENORRulesConfig.GetRulesConfig(solutionFile, EVBENORRulesConfig.EVBENORConfigType.SolutionLevel));
        }

        private static TimeSpan GetFileAnalysisTimeout(AnalysisTimeout timeout)
        {
            // Maps the settings choice to a TimeSpan. Undefined, infinite and any other value give
            // an infinite timeout.
            return timeout switch
            {
                AnalysisTimeout.Minutes10 => TimeSpan.FromMinutes(10),
                AnalysisTimeout.Minutes30 => TimeSpan.FromMinutes(30),
                AnalysisTimeout.Hour1     => TimeSpan.FromMinutes(60),

                // This is the default case, also for the InfiniteAnalysis value
                _ => Timeout.InfiniteTimeSpan
            };
        }

        private static TimeSpan GetIncrementalAnalysisTimeout(IncrementalAnalysisTimeout timeout){
            // The incremental timeouts map in the same way, from 1 minute up to 10 minutes.
            return timeout switch
            {
                IncrementalAnalysisTimeout.Seconds60  => TimeSpan.FromMinutes(1),
                IncrementalAnalysisTimeout.Seconds120 => TimeSpan.FromMinutes(2),
                IncrementalAnalysisTimeout.Seconds300 => TimeSpan.FromMinutes(5),
                IncrementalAnalysisTimeout.Seconds600 => TimeSpan.FromMinutes(10),

                // This is the default case, also for the InfiniteAnalysis value
                _ => Timeout.InfiniteTimeSpan
            };
        }

        internal AnalyzerOptions WithProjectPVSRulesConfigs(IProjectBoxWithTasks projectBoxWithTasksForAnalysis)
        {
            // Only .NET project boxes are supported. Any other project box type throws
            // NotImplementedException.
            ProjectPropertiesInfo projectPropertiesInfo = projectBoxWithTasksForAnalysis switch {
                DotNetProjectBox csprojBoxWithTasks => new CsProjectPvsConfigsInfo(csprojBoxWithTasks),
                _ => throw new NotImplementedException(),

            };
            // Adds the project's config files as a project-level layer, with its Configuration and
            // Platform values available as placeholders.
            return AddNewRulesConfig(EVBENORRulesConfig.GetRulesConfig(
                projectPropertiesInfo.PvsConfigPaths,
                projectPropertiesInfo.EVBENORConfigType,
                projectPropertiesInfo.PlacheholdersToValues));
        }

        /// <summary>
        /// Collects the {$Configuration} and {$Platform} placeholder values for a project. The base
        /// class lists no config files, so on its own it contributes only these placeholders.
        /// </summary>
        private class ProjectPropertiesInfo {
            private readonly Dictionary<string, string> _placheholdersToValues = new Dictionary<string, string>();
            private const string ConfigurationPropertyName = "Configuration";
            private const string PlatformPropertyName = "Platform";
            /// <summary>
            /// Two distinct names, so the Add call in the constructor never meets a duplicate key.
            /// </summary>
            private static readonly IEnumerable<string> ProjectPropertiesForReplaceOnProjectPropertyValue = new HashSet<string> {
                ConfigurationPropertyName,
                PlatformPropertyName
            };

            internal EVBENORRulesConfig.EVBENORConfigType EVBENORConfigType => EVBENORRulesConfig.EVBENORConfigType.ProjectLevel;

            internal virtual IEnumerable<string> PvsConfigPaths { get; } = Enumerable.Empty<string>();
            internal IEnumerable<KeyValuePair<string, string>> PlacheholdersToValues => _placheholdersToValues;

            internal ProjectPropertiesInfo(IProjectBoxWithTasks projectBox) {
                foreach (var propertyName in ProjectPropertiesForReplaceOnProjectPropertyValue) {
                    // A value from the project box's properties wins, then the evaluated project
                    // property, then an empty string. For example, Configuration=Debug gives the
                    // pair "{$Configuration}" → "Debug".
                    var propertyValue = projectBox.Properties.ContainsKey(propertyName)
                        ? projectBox.Properties[propertyName]
                        : projectBox.EvalProject.AllEvaluatedProperties.FirstOrDefault(p => p.Name.Equals(propertyName))?.EvaluatedValue ?? string.Empty;
                    var properyPattern = "{$" + propertyName + "}";
                    _placheholdersToValues.Add(properyPattern, propertyValue);
                }
            }
        }
    }
}
