/*
 * Turns an analysis target into loaded project boxes and a registry of project paths, each with an
 * analyze flag and MSBuild global properties. The target can be a solution file (.sln, .slnx,
 * .slnf), a single project, or, with no target, a map of projects to files. ParseSolution picks
 * the route by extension. Solutions go through OpenSolution, which selects, filters and records
 * every buildable project, then OpenProjectsFromSolution runs the chosen parser. Project-only
 * routes go through ParseProjectsWithoutSolutionInternal. Every route writes into the shared
 * ProjectBoxes list and the registry, and nothing here clears either one. Parsers run on
 * limited-concurrency schedulers, and their result states are merged by bitwise OR.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Build.Exceptions;
using Microsoft.Build.Construction;
using System.IO;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using SolutionFile = BelraVex.ObmeRix.Analyzer.SolutionFile;

namespace BelraVex.ObmeRix;

class SolutionParser: IDisposable
{
    private readonly ApplicationSettings Settings;
    public AnalyzerOptions AnalyzerOptions { get; private set; }
    public CancellationToken CancellationToken { get; }
    /// <summary>
    /// Set by ParseSolution to whether a non-blank target path was given.
    /// </summary>
    public bool HasTarget { get; private set; }
    private ProgressReporter ProgressReporter { get; }
    private LicenseInfo LicenseStatus { get; }
    public Microsoft.Build.Evaluation.ProjectCollection ProjectCollection { get; }

    /// <summary>
    /// Keyed by project path using the OS-dependent path comparer. Each value pairs the analyze
    /// flag with the project's global properties. In the solution route it also holds buildable
    /// projects that the filters dropped, flagged false. Entries are added with Add, so a path
    /// recorded twice throws.
    /// </summary>
    public readonly Dictionary<string, (bool, IDictionary<string, string>)> _allProjectsToNeedAnalyzeAndProperties = new Dictionary<string, (bool, IDictionary<string, string>)>(EnvironmentUtils.OSDependentPathComparer);
    public IReadOnlyDictionary<string, (bool, IDictionary<string, string>)> AllProjectsToNeedAnalyzeAndProperties => _allProjectsToNeedAnalyzeAndProperties;
    /// <summary>
    /// ParseSolution hands this same list out as projectBoxes, and every route appends to it.
    /// </summary>
    private readonly List<IProjectBox> ProjectBoxes = new List<IProjectBox>();
    /// <summary>
    /// Filled only from the evaluation parser in the solution route.
    /// </summary>
    public List<string> PathsToProjectsOfSolution { get; } = new List<string>();

    private readonly IErrorLogger _evaluationLogger;
    /// <summary>
    /// When true, .NET projects are not opened in this process. AddSingleProject only records the
    /// path. The solution route creates no .NET parser, and the no-target route creates one only
    /// for related projects with a C# analysis group enabled.
    /// </summary>
    private readonly bool _needLaunchObmeRixCmdExeSubprocessFromPVS_VERSION;

    public SolutionParser([NotNull] ApplicationSettings settings, [NotNull] AnalyzerOptions analyzerOptions, CancellationToken cancellationToken,
        [NotNull] ProgressReporter progressReporter, [NotNull] LicenseInfo licenseStatus, [NotNull] Microsoft.Build.Evaluation.ProjectCollection projectCollection,
        bool needLaunchObmeRixCmdExeSubprocessFromPVS_VERSION, IErrorLogger? evaluationLogger = null)
    {
        this.Settings = settings;
        this.AnalyzerOptions = analyzerOptions;
        this.CancellationToken = cancellationToken;
        this.ProgressReporter = progressReporter;
        this.LicenseStatus = licenseStatus;
        this.ProjectCollection = projectCollection;
        this._needLaunchObmeRixCmdExeSubprocessFromPVS_VERSION = needLaunchObmeRixCmdExeSubprocessFromPVS_VERSION;

        // With no logger supplied, one is created here. Dispose disposes whichever logger is held,
        // including a caller-supplied one.
        this._evaluationLogger = evaluationLogger ?? new ErrorLoggerToTempDirectory(
            "PVS_EvaluationError",
            Resources.EvaluationErrorMessageWithoutAdditionalInfo);
    }

    /// <summary>
    /// Dispatches on the target's extension and returns the combined run state. toolsVersion stays
    /// empty unless the chosen route reports one.
    /// </summary>
    internal AnalysisRunState ParseSolution(string targetPath, out IReadOnlyCollection<IProjectBox> projectBoxes, out string toolsVersion,
        IDictionary<string, IEnumerable<string>>? projectsToFilesMap = null)
    {
        // The live list is assigned before parsing, so the caller sees boxes added by the steps
        // below.
        projectBoxes = ProjectBoxes;
        toolsVersion = String.Empty;
        AnalysisRunState resultState = AnalysisRunState.Success;
        // Opens a single project with the given parser and records only its first box. It returns
        // that box's tools version, or an empty string when nothing was opened.
        string AddSingleProject(IProjectParser parser)
        {
            const bool needAnalyze = true;

            if (_needLaunchObmeRixCmdExeSubprocessFromPVS_VERSION && parser is DotNetProjectParser)
            {
                var projectPathNormalized = PathUtils.NormalizePath(targetPath);
                if (projectPathNormalized != null)
                {
                    _allProjectsToNeedAnalyzeAndProperties.Add(projectPathNormalized, (needAnalyze, new Dictionary<string, string>()));
                }

                // then this sln or csproj will be analyzed in a subprocess (we duplicate an analysis), thus we will need analyze this csproj(s), if it will be merged with another csproj(s)
                return string.Empty;
            }

            // OR keeps any failure flags that were already set on resultState.
            resultState |= parser.OpenProject(targetPath, projectsToFilesMap);

            if (parser.ProjectsBoxes.Count == 0)
                return string.Empty;

            var projectBox = parser.ProjectsBoxes.First();
            string result = projectBox.EvalProject.ToolsVersion;
            // Add throws if this path is already in the registry.
            _allProjectsToNeedAnalyzeAndProperties.Add(projectBox.Path, (needAnalyze, projectBox.Properties));
            ProjectBoxes.Add(projectBox);

            var wellKnownProperties = new[] { "SolutionDir", "SolutionName" };
            // Checks whether SolutionDir and SolutionName are unset while the project still
            // references them. A lone project has no solution to supply them.
            var missedProperties = GetMissedMSBuildProperties(projectBox.EvalProject, AnalyzerOptions, wellKnownProperties);
            var missedPropertiesAsString = string.Join(", ", missedProperties);
            // Joining an empty sequence gives an empty string, so the hint is logged only when
            // something is missing. It names --msBuildProperties as the way to pass the values.
            if (!string.IsNullOrWhiteSpace(missedPropertiesAsString))
            {
                EVBENORLogger.LogInfo(AnalyzerResources.WellKnownMSBuildPropertiesMissed,
                    MSBuildUtils.GetProjectName(projectBox.EvalProject), missedPropertiesAsString, "--msBuildProperties");
            }

            return result;
        }

        // Used for .csproj targets when project references are to be analyzed. resultState is
        // overwritten here, not ORed. The tools version is read from the passed parser only if it
        // holds a box.
        string AddSingleProjectAndRelatedProjects(IProjectParser parser)
        {
            var projectPathNormalized = PathUtils.NormalizePath(targetPath);
            resultState = ParseProjectsWithRelatedProjects(projectPathNormalized);
            var projectBox = parser.ProjectsBoxes.FirstOrDefault();
            string result = string.Empty;
            if (projectBox != null)
            {
                result = projectBox.EvalProject.ToolsVersion;
            }
            return result;
        }

        HasTarget = !string.IsNullOrWhiteSpace(targetPath);

        // With no target and a files map, the map alone drives parsing. Without a map, execution
        // falls through to the extension check, where a null path gives a null extension and
        // GeneralException.
        if (!HasTarget)
        {
            if (projectsToFilesMap != null)
                return ParseProjectsWithoutSolution(projectsToFilesMap);
        }

        var ext = Path.GetExtension(targetPath);
        if (ext == null)
            return AnalysisRunState.GeneralException;

        switch (ext.ToLower())
        {
            case ".sln":
            case ".slnx":
            case ".slnf":
            {
                return OpenSolution(targetPath, out toolsVersion, projectsToFilesMap);
            }

            // ToLower never returns null, so only the when clause matters. With EvaluationOnly,
            // any non-solution extension, .csproj included, opens through the evaluation parser.
            // For example, ".vcxproj" with EvaluationOnly is evaluated, and without it the error
            // below is logged.
            case not null when AnalyzerOptions.EvaluationOnly:
            {
                var cppParser = new EvaluationProjectParser(AnalyzerOptions, Settings, CancellationToken, ProgressReporter, ProjectCollection, _evaluationLogger);
                toolsVersion = AddSingleProject(cppParser);
                return resultState;
            }
            case ".csproj":
            {
                var parser = new DotNetProjectParser(AnalyzerOptions, Settings, CancellationToken, ProgressReporter, LicenseStatus, ProjectCollection, _evaluationLogger);
                if (AnalyzerOptions.AnalyzeProjectReferences)
                {
                    toolsVersion = AddSingleProjectAndRelatedProjects(parser);
                }
                else
                {
                    toolsVersion = AddSingleProject(parser);
                }
                return resultState;
            }
        }

        EVBENORLogger.LogError(Resources.ErrorMessageUnsupportedFileExtension, ext);
        return AnalysisRunState.GeneralException;

    }

    /// <summary>
    /// Loads the solution for the requested configuration and platform, and chooses the projects to
    /// analyze. It registers every buildable project with its global properties, then opens the
    /// chosen ones. Only InvalidProjectFileException from loading is turned into GeneralException,
    /// and other exceptions propagate.
    /// </summary>
    private AnalysisRunState OpenSolution(string targetPath, out string toolsVersion,
        IDictionary<string, IEnumerable<string>>? projectsToFilesMap = null)
    {
        // Check configs
        SolutionConfigurationInSolution? solutionConfigurationInSolution = null;
        SolutionFile? solutionFile = null;
        toolsVersion = string.Empty;
        try
        {
            solutionFile = SolutionFile.GetSolution(targetPath, AnalyzerOptions.TargetConfiguration, AnalyzerOptions.TargetPlatform,
                out solutionConfigurationInSolution, out toolsVersion);
        }
        catch (InvalidProjectFileException e)
        {
            EVBENORLogger.LogError(AnalyzerResources.ErrorMessageErrorOpeningSolution, targetPath, e.Message);
            return AnalysisRunState.GeneralException;
        }
        // A null configuration means the requested configuration and platform pair matched nothing
        // in the solution.
        if (solutionConfigurationInSolution == null)
        {
            EVBENORLogger.LogError(Resources.ErrorMessageIncorrectConfiguration, AnalyzerOptions.TargetConfiguration, AnalyzerOptions.TargetPlatform);
            return AnalysisRunState.GeneralException;
        }

        // When either value is blank, the configuration actually picked is reported so the user
        // knows what was analyzed.
        if (string.IsNullOrWhiteSpace(AnalyzerOptions.TargetConfiguration) || string.IsNullOrWhiteSpace(AnalyzerOptions.TargetPlatform))
            EVBENORLogger.LogInfo(AnalyzerResources.InfoUsingConfiguration, solutionConfigurationInSolution.ConfigurationName, solutionConfigurationInSolution.PlatformName);

        var projectsAndFilesToAnalyze = new Dictionary<string, Tuple<ProjectInSolution, IEnumerable<string>>>(EnvironmentUtils.OSDependentPathComparer);

        // A files map restricts analysis to its projects. Map keys are matched against normalized
        // solution paths, unmatched keys are skipped, and the first entry per absolute path wins.
        // Without a map, every solution project is taken with a null file list.
        if (projectsToFilesMap != null)
        {
            foreach (var pair in Utils.FilterProjectsToFilesMap(projectsToFilesMap, ""))
            {
                var project = GetProjectInSolution(solutionFile, pair.Key);
                if (project != null && !projectsAndFilesToAnalyze.ContainsKey(project.AbsolutePath))
                    projectsAndFilesToAnalyze.Add(project.AbsolutePath, new Tuple<ProjectInSolution, IEnumerable<string>>(project, pair.Value));
            }
        }
        else
        {
            foreach (var project in solutionFile!.ProjectsInOrder)
            {
                if (!projectsAndFilesToAnalyze.ContainsKey(project.AbsolutePath))
                    projectsAndFilesToAnalyze.Add(project.AbsolutePath, new Tuple<ProjectInSolution, IEnumerable<string>>(project, null));
            }
        }

        var pvsConfig = EVBENORRulesConfigUtils.GetPvsConfig(targetPath);

        // Apply filters
        AnalyzerOptions.ExcludedProjects = AnalyzerOptions.ExcludedProjects.Concat(pvsConfig.GetExcludeProjects().Select(x => x.ExcludeProject));
        var filteredProjectsPaths = BelraVex.ObmeRix.Core.Utils.ProjectParserUtils.ApplyProjectsFilters(projectsAndFilesToAnalyze.Keys.ToList(), AnalyzerOptions.SelectedProjects, AnalyzerOptions.ExcludedProjects);

        // The original comparer is passed again, so lookups stay OS-dependent after rebuilding.
        projectsAndFilesToAnalyze = projectsAndFilesToAnalyze
            .Where(project => filteredProjectsPaths.Contains(project.Key, EnvironmentUtils.OSDependentPathComparer))
            .ToDictionary(pair => pair.Key, pair => pair.Value, projectsAndFilesToAnalyze.Comparer);

        // Walks all solution projects, not only the filtered ones. Each existing file with a
        // checkable extension that the solution configuration includes in the build is recorded
        // once. Its flag is true only if it survived the filters.
        foreach (var project in solutionFile.ProjectsInOrder)
        {
            var projectPathForEmbedded = project.AbsolutePath;
            if (File.Exists(projectPathForEmbedded) &&
                EnvironmentUtils.CheckableProjectExtensions.Contains(Path.GetExtension(projectPathForEmbedded))
                && !AllProjectsToNeedAnalyzeAndProperties.ContainsKey(projectPathForEmbedded)
               )
            {
                // The match against the solution configuration's full name is exact and
                // case-sensitive. With no match Value is null, so the project is skipped.
                var projectConfiguration = project.ProjectConfigurations.FirstOrDefault(t => t.Key == solutionConfigurationInSolution.FullName).Value;
                if (projectConfiguration?.IncludeInBuild == true)
                {
                    var globalProps = Utils.GetGlobalProperties(
                        projectConfiguration.ConfigurationName,
                        projectConfiguration.PlatformName,
                        solutionFile.PathSolutionPath,
                        solutionFile.SolutionName,
                        ""
                        , AnalyzerOptions.MSBuildProperties
                       );

                    bool needAnalyze = projectsAndFilesToAnalyze.ContainsKey(projectPathForEmbedded);
                    _allProjectsToNeedAnalyzeAndProperties.Add(projectPathForEmbedded, (needAnalyze, globalProps));
                }
            }
        }

        // Options are replaced before the parsers are built, so the parsers receive the global and
        // solution rule configs.
        AnalyzerOptions = AnalyzerOptions.WithGlobalPVSRulesConfigs().WithSolutionPVSRulesConfigs(solutionFile);
        return OpenProjectsFromSolution(solutionConfigurationInSolution, projectsAndFilesToAnalyze, solutionFile, targetPath);
    }

    /// <summary>
    /// Two scheduler levels are used: up to two parser tasks at once, and up to ProcessorCount
    /// per-project tasks handed to each parser. In the related-projects case the parser runs
    /// synchronously on this thread and reports which projects to record. Otherwise every map key
    /// is recorded.
    /// </summary>
    private AnalysisRunState ParseProjectsWithoutSolutionInternal(IDictionary<string, IEnumerable<string>> projectsToFilesMap, bool relatedProjectsCase)
    {
        TaskFactory taskFactoryAnalysis = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(2));
        List<Task> parseProjectTasks = new List<Task>();
        var projectsTaskFactory = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(Environment.ProcessorCount));
        List<IProjectParser> parsers = new List<IProjectParser>();

        // Outside subprocess mode a .NET parser is always added. In subprocess mode it is added
        // only for related projects and only if a C# analysis group is enabled.
        if (!_needLaunchObmeRixCmdExeSubprocessFromPVS_VERSION || (relatedProjectsCase && IsNecessaryToParseCsProject()))
        {
            parsers.Add(new DotNetProjectParser(AnalyzerOptions, Settings, CancellationToken,
                ProgressReporter, LicenseStatus, ProjectCollection, _evaluationLogger));
        }

        ConcurrentBag<AnalysisRunState> parserRunStates = new();

        IEnumerable<string> projectsForEmbeddedProcessing = new List<string>();
        if (!relatedProjectsCase)
        {
            parsers.ForEach(parser => parseProjectTasks.Add(taskFactoryAnalysis.StartNew(
                    () => parserRunStates.Add(parser.OpenProjectsWithoutSolution(projectsToFilesMap, projectsTaskFactory))
                )));
        }
        else
        {
            // This branch adds no task, so the WaitAll below returns at once. With no parser,
            // nothing is recorded and the result is Success.
            if (parsers.Count == 1)
            {
                if (parsers[0] is DotNetProjectParser dotNetParser)
                {
                    parserRunStates.Add(dotNetParser.OpenProjectsWithRelatedProjects(projectsToFilesMap, projectsTaskFactory, out projectsForEmbeddedProcessing));
                }
            }
        }

        Task.WaitAll(parseProjectTasks.ToArray());

        // Boxes are collected only after all parser tasks finish, because the parsers fill their
        // lists concurrently.
        parsers.ForEach(parser => ProjectBoxes.AddRange(parser.ProjectsBoxes));

        if (!relatedProjectsCase)
        {
            projectsForEmbeddedProcessing = projectsToFilesMap.Keys;
        }

        foreach (var projectFilePath in projectsForEmbeddedProcessing)
        {
            // A project with no loaded box is still recorded, with empty properties. Add throws if
            // the path is already present.
            var properties = ProjectBoxes.FirstOrDefault(p => p.Path.Equals(projectFilePath, EnvironmentUtils.OSDependentPathComparisonOption))?.Properties ?? new Dictionary<string, string>();
            bool needAnalyze = true;
            _allProjectsToNeedAnalyzeAndProperties.Add(projectFilePath, (needAnalyze, properties));
        }

        // Starts from Success and ORs each state in, so an empty bag yields Success.
        return parserRunStates.Aggregate(AnalysisRunState.Success, (accumulated, next) => accumulated | next);
    }

    private AnalysisRunState ParseProjectsWithoutSolution(IDictionary<string, IEnumerable<string>> projectsToFilesMap)
    {
        return ParseProjectsWithoutSolutionInternal(projectsToFilesMap, false);
    }

    /// <summary>
    /// Wraps the single project in a map with an empty file list, then takes the related-projects
    /// route.
    /// </summary>
    private AnalysisRunState ParseProjectsWithRelatedProjects(string projectPath)
    {
        Dictionary<string, IEnumerable<string>> projectWithFilesDict = new (){
            { projectPath, [] }
        };
        return ParseProjectsWithoutSolutionInternal(projectWithFilesDict, true);
    }

    /// <summary>
    /// Runs at most one parser over the selected projects. The evaluation parser gets double the
    /// processor count for its inner scheduler. The .NET parser is used only outside subprocess
    /// mode with a C# group enabled. With neither, no work runs and the result is Success.
    /// </summary>
    private AnalysisRunState OpenProjectsFromSolution(SolutionConfigurationInSolution solutionConfigurationInSolution,
                                Dictionary<string, Tuple<ProjectInSolution, IEnumerable<string>>> projectsAndFilesToAnalyze,
                                SolutionFile solutionFile, string solutionPath)
    {
        // Cancellation before starting returns Success with no boxes added.
        if (CancellationToken.IsCancellationRequested)
            return AnalysisRunState.Success;

        TaskFactory taskFactoryAnalysis = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(2));
        List<Task> parseProjectTasks = new List<Task>();
        var coresUsePVS = AnalyzerOptions.EvaluationOnly ? Environment.ProcessorCount * 2 : Environment.ProcessorCount;
        var projectsTaskFactory = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(coresUsePVS));
        List<IProjectParser> parsers = new List<IProjectParser>();
        if (AnalyzerOptions.EvaluationOnly)
        {
            parsers.Add(new EvaluationProjectParser(AnalyzerOptions, Settings, CancellationToken, ProgressReporter, ProjectCollection, _evaluationLogger, solutionFile));
        }
        else if (!_needLaunchObmeRixCmdExeSubprocessFromPVS_VERSION && IsNecessaryToParseCsProject())
        {
            parsers.Add(new DotNetProjectParser(AnalyzerOptions, Settings, CancellationToken, ProgressReporter,
                LicenseStatus, ProjectCollection, _evaluationLogger, solutionFile));

        }

        ConcurrentBag<AnalysisRunState> parserRunStates = new();
        parsers.ForEach(parser => parseProjectTasks.Add(taskFactoryAnalysis.StartNew(
                () => parserRunStates.Add(parser.OpenProjectsFromSolution(solutionConfigurationInSolution, projectsAndFilesToAnalyze, solutionPath, projectsTaskFactory)))));
        try
        {
            // WaitAll throws AggregateException if any task faults or is cancelled. Only the
            // all-cancelled case is caught, and any other failure propagates.
            Task.WaitAll(parseProjectTasks.ToArray());
        }
        catch (AggregateException e) when (e.Flatten().InnerExceptions.All(inner => inner is OperationCanceledException))
        {
            // wait for all tasks to complete before moving on because
            // ProjectBoxes needs to be filled correctly before it is used below
            Task.WhenAll(parseProjectTasks).ContinueWith(_ => { }).Wait();
        }

        parsers.ForEach(parser =>
        {
            ProjectBoxes.AddRange(parser.ProjectsBoxes);
            if (parser is EvaluationProjectParser evalParser)
                PathsToProjectsOfSolution.AddRange(evalParser.PathsToProjectsOfSolution);
        });

        return parserRunStates.Aggregate(AnalysisRunState.Success, (aggregated, next) => next | aggregated);
    }

    /// <summary>
    /// fullPathToProject is compared as given against normalized solution paths, so callers must
    /// pass a normalized path. It returns the first match in solution order, or null.
    /// </summary>
    public static ProjectInSolution? GetProjectInSolution(SolutionFile solutionFile, string fullPathToProject)
    {
        var projectInSolutionWithPaths = solutionFile.ProjectsInOrder
            .Where(projInOrder => !string.IsNullOrWhiteSpace(projInOrder.AbsolutePath))
            .Select(projInOrder => new
            {
                projInOrder,
                normalizedPath = PathUtils.NormalizePath(projInOrder.AbsolutePath)
            });

        var projectInSolution = projectInSolutionWithPaths
            .Where(a =>
                !string.IsNullOrWhiteSpace(a.normalizedPath) &&
                string.Equals(a.normalizedPath, fullPathToProject, EnvironmentUtils.OSDependentPathComparisonOption))
            .Select(a => a.projInOrder)
            .FirstOrDefault();

        return projectInSolution;
    }

    /// <summary>
    /// True when at least one of the three C# analysis groups is not disabled.
    /// </summary>
    private bool IsNecessaryToParseCsProject()
    {
        return !Settings.DisableGAAnalysisCs
               || !Settings.DisableOWASPAnalysisCs
               || !Settings.DisableOPAnalysisCs;
    }

    /// <summary>
    /// Builds the "configuration|platform" key and matches it case-insensitively. For example,
    /// "Debug" and "x64" match a key of "debug|X64". It returns null when nothing matches, since
    /// the default pair has a null Value.
    /// </summary>
    public static ProjectConfigurationInSolution? GetProjectConfigurationFromSolutionConfiguration(ProjectInSolution project, string configuration, string platform)
        => project.ProjectConfigurations.FirstOrDefault(cfg => cfg.Key.Equals(configuration + "|" + platform, StringComparison.OrdinalIgnoreCase)).Value;

    public void Dispose()
    {
        _evaluationLogger?.Dispose();
    }

    /// <summary>
    /// Returns "$(Name)" tokens for properties that have no value yet are referenced in the
    /// project's own XML or its non-system imports. For example, if SolutionDir and SolutionName
    /// are both unset and only "$(SolutionDir)" appears in an import, the result is
    /// "$(SolutionDir)".
    /// </summary>
    private static IEnumerable<string> GetMissedMSBuildProperties(Microsoft.Build.Evaluation.Project project, AnalyzerOptions options, IEnumerable<string> properties)
    {
        var isNotSpecified = (string p) =>
            {
                var value = project.GetPropertyValue(p);
                // The literal "*Undefined*" counts as unset, just like a blank value.
                return string.IsNullOrWhiteSpace(value) || string.Equals(value, "*Undefined*", StringComparison.Ordinal);
            };

        // Evaluation-only runs and IPC-initialized options skip the check and report nothing.
        if (options.EvaluationOnly || options.InitializedFromIPC)
            return Enumerable.Empty<string>();

        // This query is deferred, so it is evaluated again by Any and by the final Except. Both
        // times it reads the same project.
        var propertiesForCheck = properties
            .Where(isNotSpecified)
            .Select(prop => $"$({prop})");
        if (!propertiesForCheck.Any())
            return Enumerable.Empty<string>();

        var systemFolders = new[]
            {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.Windows,
            }
            .Select(Environment.GetFolderPath);
        // Imports under Program Files, Program Files (x86) or the Windows folder are ignored. Only
        // the project and user-side imports are scanned.
        bool isSystemImport(Microsoft.Build.Evaluation.ResolvedImport import) => systemFolders.Any(sf => import.ImportedProject.FullPath.StartsWith(sf, EnvironmentUtils.OSDependentPathComparisonOption));

        var content = new[] { project.Xml }
            .Concat(project.Imports
                .Where(import => !isSystemImport(import))
                .Select(import => import.ImportedProject))
            .SelectMany(
                xml => xml.RawXml.Split([ '\n' ], StringSplitOptions.RemoveEmptyEntries));

        var unusedProperties = new HashSet<string>(propertiesForCheck, StringComparer.OrdinalIgnoreCase);
        // Each line removes every token it contains, found by a case-insensitive substring search.
        // The scan stops early once every token has been seen.
        foreach (var line in content)
        {
            unusedProperties
                .Where(prop => line.IndexOf(prop, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList()
                .ForEach(usedProp => unusedProperties.Remove(usedProp));
            if (unusedProperties.Count == 0)
                break;
        }

        // The tokens that were found are exactly those no longer left in unusedProperties.
        return propertiesForCheck.Except(unusedProperties);
    }
}
