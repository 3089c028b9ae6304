/*
 * Turns C# project files, whether opened alone, listed in a solution, or reached through project
 * references, into analysis-ready project boxes. Each box wraps a Roslyn Project and a list of
 * per-document analysis units. Projects are loaded through MSBuildWorkspace instances cached per
 * global-property set, then checked against the installed SDK, given extra references,
 * XAML-generated files and adjusted options. The multi-project paths parse in parallel into a
 * shared path-keyed map, rebuild everything as ProjectInfo in one fresh solution, then compile and
 * link semantic-model caches. ProjectToFilesMap, reset by each Open method, limits which documents
 * get units.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Core.Utils;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Exceptions;
using Microsoft.Build.Logging;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.MSBuild;
using Microsoft.CodeAnalysis.Text;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using LoggingSystem;
using BelraVex.ObmeRix.CommonTypes.SpecificCompilation;
using BinaryLogger = Microsoft.Build.Logging.BinaryLogger;
using Task = System.Threading.Tasks.Task;
using Project = Microsoft.CodeAnalysis.Project;
using SolutionFile = BelraVex.ObmeRix.Analyzer.SolutionFile;
using AnalyzerOptions = BelraVex.ObmeRix.Analyzer.Core.AnalyzerOptions;

namespace BelraVex.ObmeRix
{
    /// <summary>
    /// Public entry points are the four Open methods; each one leaves its result in ProjectsBoxes
    /// and returns an AnalysisRunState built by OR-ing the states of every project step, so one
    /// failing project marks the whole run while the others are still prepared.
    /// </summary>
    internal class DotNetProjectParser : IProjectParser
    {
        /// <summary>
        /// Receives every error raised while evaluating, opening or compiling projects, including
        /// the unique-message SDK errors and the detailed entries written to the temp directory.
        /// </summary>
        private readonly IErrorLogger _evaluationErrorLogger;

        /// <summary>
        /// Result list behind ProjectsBoxes; PrepareProjectBoxes and OpenProject clear it before
        /// refilling, so it only ever holds the boxes of the most recent Open call.
        /// </summary>
        private readonly List<IProjectBox> _projects = new();

        /// <summary>
        /// Maps a project path to the files to analyze in it. PrepareProjectBox looks a project up
        /// here; when the project is absent the lookup yields null and every document of that
        /// project is analyzed. Each Open method replaces the whole map.
        /// </summary>
        private IDictionary<string, IEnumerable<string>> ProjectToFilesMap { get; set; } =
            new Dictionary<string, IEnumerable<string>>(EnvironmentUtils.OSDependentPathComparer);

        /// <summary>
        /// Settable because OpenProject replaces it with a copy that carries the global rule
        /// configs before the project is prepared.
        /// </summary>
        private AnalyzerOptions AnalyzerOptions { get; set; }

        private CancellationToken CancellationToken { get; }

        public IReadOnlyCollection<IProjectBox> ProjectsBoxes => _projects;

        /// <summary>
        /// Built once in the constructor from every rule type and shared by all CSharpAnalysisUnit
        /// instances this parser creates.
        /// </summary>
        private RulesContainer RulesContainer { get; }

        private ApplicationSettings Settings { get; }

        private ProgressReporter ProgressReporter { get; }

        private LicenseInfo LicenseStatus { get; }

        /// <summary>
        /// Optional; when null, GetVcxProjectReferences returns no native outputs.
        /// </summary>
        private SolutionFile SolutionFile { get; }

        /// <summary>
        /// MSBuild collection used for every evaluation in this parser and handed to each
        /// DotNetProjectBox.
        /// </summary>
        private ProjectCollection ProjectCollection { get; }

        /// <summary>
        /// One workspace per distinct global-property set, keyed by content through
        /// DictionaryContentComparer, so two separate dictionaries with the same pairs reuse one
        /// workspace and its already loaded projects. The cache is also walked to log workspace
        /// diagnostics after parallel loading.
        /// </summary>
        private ConcurrentDictionary<IDictionary<string, string>, MSBuildWorkspace> WorkspacesCache { get; } =
            new(new DictionaryContentComparer());

        /// <summary>
        /// Annotation file paths already loaded; ProcessUserAnnotations locks on this set because
        /// projects are prepared on parallel tasks.
        /// </summary>
        private HashSet<string> _processedUserConfigurationAnnotationFiles = new();
        private readonly ErrorLoggerToTempDirectory _errorLoggerToTempDirectory = new("SchemaValidationErrors", "");

        /// <summary>
        /// Core types every compilation must resolve; UnableToLoadBasicTypes checks each key and
        /// matches the string value against CS0518 diagnostic messages.
        /// </summary>
        private static Dictionary<SpecialType, string> _basicTypes = new()
        {
            { SpecialType.System_Object, "System.Object" },
            { SpecialType.System_Void, "System.Void" },
            { SpecialType.System_String, "System.String" },
            { SpecialType.System_Boolean, "System.Boolean" },
            { SpecialType.System_Int32, "System.Int32" },
            { SpecialType.System_ValueType, "System.ValueType" }
        };

        /// <summary>
        /// Receives the metadata-reference listings written by CreateMetadataReferencesInfo; the
        /// directory comes from a delegate, so it is read when the log is written.
        /// </summary>
        public static LoggerToFile _loggerToFile =
            new(() => EVBENORLogger.TempDirForBinaryLogs, "Roslyn");

        /// <summary>
        /// File logger in the system temp path for compilation error lists; LogDiagnostics locks on
        /// it because diagnostics are logged from parallel tasks.
        /// </summary>
        private static LoggerToFile _compilationErrorsLogger =
            new(Path.GetTempPath, "PVS_ProjectCompilationErrors");

        /// <summary>
        /// Tried in this order by FindAssemblyLocation, so a .winmd file wins over a .dll or .exe
        /// with the same base name.
        /// </summary>
        private readonly string[] _assemblyExtensions = { ".winmd", ".dll", ".exe" };

        internal DotNetProjectParser(
            AnalyzerOptions analyzerOptions,
            ApplicationSettings settings,
            CancellationToken cancellationToken,
            ProgressReporter progressReporter,
            LicenseInfo licenseStatus,
            ProjectCollection projectCollection,
            IErrorLogger evaluationErrorLogger,
            SolutionFile? solutionFile = null)
        {
            Settings = settings;
            AnalyzerOptions = analyzerOptions;
            CancellationToken = cancellationToken;
            ProgressReporter = progressReporter;
            LicenseStatus = licenseStatus;
            SolutionFile = solutionFile;
            ProjectCollection = projectCollection;
            // CreateAllRules returns an empty list if reflection over the rule assembly fails, so
            // the container is still built, just without rules.
            RulesContainer = new RulesContainer(CreateAllRules(), false, true);
            _evaluationErrorLogger = evaluationErrorLogger;
        }

        /// <summary>
        /// Keeps only .csproj entries. The files map receives only projects whose file list is
        /// non-empty, so a project listed with a null or empty list is still parsed but all its
        /// documents are analyzed. Returns Success at once when no C# project remains.
        /// </summary>
        public AnalysisRunState OpenProjectsFromSolution(
            SolutionConfigurationInSolution solutionConfigurationInSolution,
            Dictionary<string, Tuple<ProjectInSolution, IEnumerable<string>>> projectsAndFilesToAnalyze,
            string solutionPath, TaskFactory taskFactory)
        {
            // A concurrent map, since PrepareProjectBox reads it from parallel tasks.
            ProjectToFilesMap = new ConcurrentDictionary<string, IEnumerable<string>>(
                EnvironmentUtils.OSDependentPathComparer);

            foreach (var kvp in projectsAndFilesToAnalyze
                         .Where(kvp => Path.GetExtension(kvp.Key)
                                           .Equals(".csproj", StringComparison.OrdinalIgnoreCase) &&
                                       kvp.Value.Item2?.Any() == true))
                ProjectToFilesMap.Add(kvp.Key.NormalizePath(), kvp.Value.Item2);

            // Selected independently of the files map: a .csproj with no files is still opened
            // here.
            var projectsInSolution = projectsAndFilesToAnalyze
                .Select(s => s.Value.Item1)
                .Where(p => Path.GetExtension(p.AbsolutePath)?
                    .Equals(".csproj", StringComparison.OrdinalIgnoreCase) == true)
                .ToList();

            if (projectsInSolution.Count == 0)
                return AnalysisRunState.Success;

            return ParseProjectsInSolution(projectsInSolution, solutionConfigurationInSolution, solutionPath,
                taskFactory);
        }

        /// <summary>
        /// Opens projects one by one in the calling thread, choosing one target framework per
        /// project, then prepares all boxes in parallel. A project that fails the SDK check stops
        /// the loop and returns GeneralException, so the projects opened before it are not
        /// prepared.
        /// </summary>
        public AnalysisRunState OpenProjectsWithoutSolution(
            IDictionary<string, IEnumerable<string>> projectsToFilesMap, TaskFactory taskFactory)
        {
            // After filtering only .csproj keys remain; the map again keeps only projects with at
            // least one file, so the others get all their documents analyzed.
            projectsToFilesMap = projectsToFilesMap.FilterProjectsToFilesMap(".csproj");

            ProjectToFilesMap = new ConcurrentDictionary<string, IEnumerable<string>>(
                projectsToFilesMap
                    .Where(pair => pair.Value.Any()),
                EnvironmentUtils.OSDependentPathComparer);

            // Global properties from the analyzer options only; no solution directory, name or
            // path is passed.
            var globalPropertiesMap =
                CreatePropertiesMap(AnalyzerOptions.TargetConfiguration, AnalyzerOptions.TargetPlatform,
                    null, null, null, AnalyzerOptions.MSBuildProperties);

            // Cancellation before any project is opened still reports Success and leaves
            // ProjectsBoxes unchanged.
            if (CancellationToken.IsCancellationRequested)
                return AnalysisRunState.Success;

            var projectsForAnalysis = new List<Project>();
            var projectToProperties = new Dictionary<string, IDictionary<string, string>>(EnvironmentUtils
                .OSDependentPathComparer);

            foreach (var project in projectsToFilesMap)
            {
                var projFileName = string.Empty;
                
                try
                {
                    // A per-project copy, stored later in projectToProperties, so each prepared
                    // box gets its own properties map.
                    var properties = new Dictionary<string, string>(globalPropertiesMap);
                    var workspace = GetWorkspace(properties);
                    
                    // Set after GetWorkspace, so an exception from workspace creation is logged
                    // with an empty project name.
                    projFileName = Path.GetFileNameWithoutExtension(project.Key);

                    Project projectForAnalysis = null;
                    // Evaluates the project with MSBuild to check its target frameworks against
                    // the installed SDK before the workspace loads it.
                    if (CannotOpenProject(project.Key, properties, out var projectMSBuild))
                    {
                        EVBENORLogger.LogUniqueError(
                            $"To analyze the '{project.Key}' project, the .NET 10 SDK must be installed." );
                        return AnalysisRunState.GeneralException;
                    }
                    
                    // A multi-targeted project yields one Project per target framework for the
                    // same path.
                    var projectsFromWorkspace = GetProjectsFromWorkspace(workspace,project.Key, AnalyzerOptions.CreateBinaryLogs);
                    if (projectsFromWorkspace.Count() == 1)
                        projectForAnalysis = projectsFromWorkspace.First();
                    else
                    {
                        // TargetFrameworkResolver picks one framework; First throws if no instance
                        // carries exactly that framework, which the catch below logs as an opening
                        // error.
                        var projectsWithTF = projectsFromWorkspace.Select(proj => (Project: proj, TF: TargetFrameworkInfo.Create(proj)));
                        var resolvedTF = TargetFrameworkResolver.ResolveTargetFramework(projectsWithTF.Select(projToTF => projToTF.TF));
                        projectForAnalysis = projectsWithTF.First(projToTF => projToTF.TF.Equals(resolvedTF)).Project;
                    }

                    // Applies the define adjustments from ModifyParseOptions; compilation options
                    // are left as loaded on this path.
                    projectForAnalysis = projectForAnalysis.WithParseOptions(ModifyParseOptions(projectForAnalysis.ParseOptions));
                    projectsForAnalysis.Add(projectForAnalysis);

                    // Two entries resolving to the same project path keep the properties of the
                    // first one.
                    if (!projectToProperties.ContainsKey(projectForAnalysis.FilePath))
                        projectToProperties.Add(projectForAnalysis.FilePath, properties);
                }
                catch (Exception ex)
                {
                    _evaluationErrorLogger.LogErrorToTempDirectory(ex, true, string.Format(AnalyzerResources.ErrorMessageOpeningProject, projFileName));
                }
                finally
                {
                    // In the finally block, so progress advances once per project whether it
                    // opened or failed.
                    ProgressReporter.OnProjectOpened();
                }
            }

            // Preparation runs in parallel on the given factory; without solution projects,
            // references to projects not in this list get no dependent cache.
            return PrepareProjectBoxes(projectsForAnalysis, projectToProperties, taskFactory);
        }

        /// <summary>
        /// Opens a single project synchronously and prepares it without the shared cache
        /// dictionary, so no dependent caches are linked. The optional map replaces
        /// ProjectToFilesMap only when given; otherwise the map from an earlier call stays in
        /// effect.
        /// </summary>
        public AnalysisRunState OpenProject(
            string projectFilePath,
            IDictionary<string, IEnumerable<string>> projectsToFilesMap = null)
        {
            if (projectsToFilesMap != null)
            {
                projectsToFilesMap = projectsToFilesMap.FilterProjectsToFilesMap(".csproj");

                ProjectToFilesMap = new ConcurrentDictionary<string, IEnumerable<string>>(
                    projectsToFilesMap
                        .Where(pair => pair.Value.Any()),
                    EnvironmentUtils.OSDependentPathComparer);
            }

            // Spaces are removed from the platform here only, for example "Any CPU" becomes
            // "AnyCPU"; the other Open methods pass the platform unchanged.
            var properties = CreatePropertiesMap(AnalyzerOptions.TargetConfiguration,
                AnalyzerOptions.TargetPlatform?.Replace(" ", ""),
                null, null, null, AnalyzerOptions.MSBuildProperties);

            AnalysisRunState analysisState;

            try
            {
                var workspace = GetWorkspace(properties);

                // Done before the SDK check, so the replaced options stay in place even when the
                // method returns early.
                AnalyzerOptions = AnalyzerOptions.WithGlobalPVSRulesConfigs();

                if (CannotOpenProject(projectFilePath, properties, out var projectMSBuild))
                {
                    EVBENORLogger.LogUniqueError(
                        $"To analyze the '{projectFilePath}' project, the .NET 10 SDK must be installed.");
                    return AnalysisRunState.GeneralException;
                }

                // One box per target framework, created with the analysis flag false; the resolver
                // then picks a single box with no preferred framework.
                var projectBox = SelectProjectBoxForAnalysisByTF(GetProjectsFromWorkspace(workspace,projectFilePath, AnalyzerOptions.CreateBinaryLogs)
                    .Select(codeAnalysisProj => new DotNetProjectBox(codeAnalysisProj, ProjectCollection,
                        AnalyzerOptions, false, properties)));
                // Order matters: the box is marked and checked for an unsupported SDK first,
                // references and XAML files are added next, and only then are options rewritten,
                // since ModifyCompilationOptions reads the box Properties and Project.
                projectBox.MarkForAnalysis();
                WarnNETSdkIsNotSupportedIfNecessary(projectBox);
                AppendAdditionalRefsAndDocs(projectBox);
                // Workspace diagnostics are logged without a project name, so they never raise
                // V051.
                LogProjectErrors(AnalyzerOptions, workspace.Diagnostics);
                projectBox.Project = projectBox.Project
                    .WithCompilationOptions(ModifyCompilationOptions(projectBox.Project.CompilationOptions, projectBox))
                    .WithParseOptions(ModifyParseOptions(projectBox.Project.ParseOptions));
                // Cleared before preparation, so ProjectsBoxes is empty if preparation returns
                // null.
                _projects.Clear();
                var projectBoxForAnalysis = PrepareProjectBox(projectBox.Project, CancellationToken, properties, out analysisState);

                if (projectBoxForAnalysis != null)
                    _projects.Add(projectBoxForAnalysis);
            }
            catch(Exception ex)
            {
                // Only the file name is used in the message; for example a path ending in
                // "App/App.csproj" is reported as "App.csproj" on a system whose separator is '/'.
                var pathParts = projectFilePath.Split(Path.DirectorySeparatorChar);
                analysisState = CommonExceptionHandler(ex, pathParts.Last());
            }

            return analysisState;
        }
        
        /// <summary>
        /// Returns true when the path cannot be normalized or when any listed target framework is
        /// of type NETCore, NETStandard or NET while the latest installed SDK is below 9.0. If
        /// every framework is Unknown the project is allowed. The evaluated MSBuild project is
        /// returned either way so callers can reuse it.
        /// </summary>
        private bool CannotOpenProject(string projectFilePath, Dictionary<string, string> properties, out Microsoft.Build.Evaluation.Project projectMSBuild)
        {
            var normalizedProjectFilePath = projectFilePath.NormalizePath();
            
            projectMSBuild = null;
            if (normalizedProjectFilePath != null)
            {
                projectMSBuild = MSBuildUtils.CreateProject(normalizedProjectFilePath, properties, ProjectCollection, AnalyzerOptions.CreateBinaryLogs);
                // TargetFrameworks is expanded and split on ';', and empty entries are skipped, so
                // "a;b;" gives two entries.
                var tfms = projectMSBuild.GetPropertyValue("TargetFrameworks");

                var tfsList = new List<TargetFrameworkInfo>();
                foreach (var tf in MSBuildUtils.ExpandValue(tfms, projectMSBuild).Split(';'))
                {
                    if (!string.IsNullOrEmpty(tf))
                        tfsList.Add(TargetFrameworkInfo.Create(tf));
                }

                // A single-target project has no TargetFrameworks value, so the framework is read
                // from the evaluated project as a whole.
                if (tfsList.Count == 0)
                    tfsList.Add(TargetFrameworkInfo.Create(projectMSBuild));

                if (tfsList.All(tf => tf.Type == TargetFrameworkType.Unknown))
                    return false;

                // Example: a project targeting two frameworks where one is of type NET, with the
                // latest SDK at 8.x, returns true; a project whose only known type is neither of
                // the three never fails this check.
                if (tfsList.Any(tf =>
                    (tf.Type is TargetFrameworkType.NETCore or TargetFrameworkType.NETStandard or TargetFrameworkType.NET) &&
                    NETCoreEvaluationEnvironment.LatestInstalledSdkVersion < new Version(9, 0)))
                    return true;

                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Prepares every project on its own task, then links each prepared project's
        /// semantic-model cache to the caches of the projects it references, and finally stores the
        /// boxes in the order of the input sequence. Exceptions escaping the tasks surface through
        /// Task.WaitAll and are logged by the catch, which returns GeneralException.
        /// </summary>
        private AnalysisRunState PrepareProjectBoxes(
            IEnumerable<Project> projectsForAnalysis,
            Dictionary<string, IDictionary<string, string>> projectToProperties,
            TaskFactory taskFactory,
            IEnumerable<Project>? allSolutionProjects = null)
        {
            try
            {
                var index = 0;
                var projectsCount = projectsForAnalysis.Count();

                // Disposed when the method exits; it is only used as a concurrent collection,
                // never for blocking takes.
                using var projectBoxes = new BlockingCollection<DotNetProjectBox>();

                // Filled by PrepareProjectBox with each project's cache; keyed by Project, so
                // references are matched by ProjectId below.
                var projectCaches =
                    new ConcurrentDictionary<Project, SemanticModelCachesContainer>();

                var tasks = new Task[projectsCount];

                var projectRunStates = new ConcurrentBag<AnalysisRunState>();

                foreach (var project in projectsForAnalysis)
                {
                    tasks[index++] = taskFactory.StartNew(() =>
                    {
                        // The properties are found by comparing paths with the OS-dependent
                        // option; First throws if a project has no entry, and that exception
                        // reaches the catch below through Task.WaitAll.
                        var projectBox = PrepareProjectBox(project, CancellationToken, projectToProperties
                            .First(tp => string.Equals(tp.Key, project.FilePath,
                                EnvironmentUtils.OSDependentPathComparisonOption)).Value, out var state, projectCaches);
                        if (projectBox != null)
                            projectBoxes.Add(projectBox);
                        projectRunStates.Add(state);
                    });
                }

                Task.WaitAll(tasks);

                // Runs only after all tasks finish, so every prepared project's cache exists
                // before linking starts.
                foreach (var projectCachePair in projectCaches)
                {
                    var dependentCaches = new Dictionary<string, Lazy<SemanticModelCachesContainer>>();

                    foreach (var projectReference in projectCachePair.Key.ProjectReferences)
                    {
                        // A referenced project that was also prepared here shares its existing
                        // cache; the Lazy only wraps an already built object.
                        var analyzedProject =
                            projectCaches.Keys.FirstOrDefault(proj => proj.Id == projectReference.ProjectId);

                        if (analyzedProject is not null)
                        {
                            var analyzedProjectCache = projectCaches[analyzedProject];
                            dependentCaches.Add(analyzedProject.FilePath,
                                new Lazy<SemanticModelCachesContainer>(() => analyzedProjectCache));
                        }
                        else
                        {
                            // A referenced project that was not prepared but is in the supplied
                            // solution projects gets a cache that compiles the project on first
                            // use only.
                            var solutionProject = allSolutionProjects?.FirstOrDefault(proj =>
                                proj.Id == projectReference.ProjectId);
                            if (solutionProject != null)
                            {
                                dependentCaches.Add(solutionProject.FilePath,
                                    new Lazy<SemanticModelCachesContainer>(() =>
                                    {
                                        try
                                        {
                                            // Compilation inside the Lazy: an
                                            // InvalidProjectFileException is logged and null
                                            // returned, while other exceptions propagate to
                                            // whoever reads Value.
                                            var compilation = GetProjectCompilation(solutionProject, CancellationToken);
                                            if (compilation != null)
                                            {
                                                return new SemanticModelCachesContainer(compilation,
                                                    solutionProject.Documents, CancellationToken);
                                            }
                                        }
                                        catch (InvalidProjectFileException ex)
                                        {
                                            _evaluationErrorLogger.LogErrorToTempDirectory(ex, false);
                                        }

                                        return null;
                                    }));
                            }
                        }
                    }

                    // Dependent caches are keyed by the referenced project's file path; references
                    // matching neither source are left out.
                    projectCachePair.Value.InitDependentCaches(dependentCaches);
                }

                // Clearing the map does not free the caches; boxes and dependent links still hold
                // them.
                projectCaches.Clear();

                var projectOrderedBoxes = new List<IProjectBox>();

                // Restores input order; FirstOrDefault gives null for projects whose preparation
                // returned null, and those are dropped below.
                foreach (var project in projectsForAnalysis)
                    projectOrderedBoxes.Add(projectBoxes.FirstOrDefault(p =>
                        p.Project.FilePath.Equals(project.FilePath,
                            EnvironmentUtils.OSDependentPathComparisonOption)));

                _projects.Clear();
                _projects.AddRange(projectOrderedBoxes.Where(project => project != null));

                // Flags are OR-combined with Success as the seed, so one GeneralException from any
                // task is kept in the result.
                return projectRunStates.Aggregate(AnalysisRunState.Success,
                    (accumulated, next) => accumulated | next);
            }
            catch (Exception ex)
            {
                _evaluationErrorLogger.LogError(ex);
                return ex is InvalidProjectFileException
                    ? AnalysisRunState.GeneralException
                    : AnalysisRunState.GeneralException;
            }
        }

        /// <summary>
        /// Blocks on GetCompilationAsync and turns known AggregateException causes into an
        /// InvalidProjectFileException with a readable message. Returns null when the wait was
        /// cancelled by the token; any other failure is rethrown unchanged.
        /// </summary>
        private Compilation? GetProjectCompilation(Project project, CancellationToken cancellationToken)
        {
            // Recognizes one duplicate-key failure raised while Roslyn finalizes a compilation:
            // the inner exception must be an ArgumentException with that message prefix, and the
            // first five stack frames must match the listed frames exactly after trimming.
            bool IsAutomaticallyGeneratedFilesError(AggregateException aex)
            {
                if (!(aex.InnerException is ArgumentException && aex.InnerException.Message.StartsWith(
                        "An element with the same key but a different value already exists")))
                {
                    return false;
                }

                var stackTraceLines = aex.InnerException.StackTrace.Split('\n');
                return stackTraceLines.Length > 4
                       && stackTraceLines[0].Trim() ==
                       "at System.Collections.Immutable.ImmutableSortedDictionary`2.FillFromEmpty(IEnumerable`1 items, Boolean overwriteOnCollision)"
                       && stackTraceLines[1].Trim() ==
                       "at System.Collections.Immutable.ImmutableSortedDictionary`2.AddRange(IEnumerable`1 items, Boolean overwriteOnCollision, Boolean avoidToSortedMap)"
                       && stackTraceLines[2].Trim() ==
                       "at System.Collections.Immutable.ImmutableSortedDictionary.ToImmutableSortedDictionary[TSource,TKey,TValue](IEnumerable`1 source, Func`2 keySelector, Func`2 elementSelector, IComparer`1 keyComparer)"
                       && stackTraceLines[3].Trim() ==
                       "at Microsoft.CodeAnalysis.TextDocumentStates`1..ctor(IEnumerable`1 states)"
                       && stackTraceLines[4].Trim() ==
                       "at Microsoft.CodeAnalysis.SolutionState.CompilationTracker.<FinalizeCompilationAsync>d__40.MoveNext()";
            }

            Compilation? projectCompilation = null;
            try
            {
                projectCompilation = project.GetCompilationAsync(cancellationToken).Result;
            }
            catch (AggregateException aex)
            {
                // A TaskCanceledException counts as cancellation only if the token itself was
                // cancelled; otherwise it falls through to the message selection.
                if (aex.InnerException is TaskCanceledException && cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

                // Checked in this order: unsupported platform, the duplicate-key case, any other
                // ArgumentException (its own message), then a NullReferenceException whose Source
                // equals the VisualBasicCompilation namespace. The first match supplies the
                // message; when none matches, the message is null.
                string? message =
                    aex.InnerException is PlatformNotSupportedException ? 
                        AnalyzerResources.AnalysisOfProjectNotSupportedOnCurrentPlatform :
                    IsAutomaticallyGeneratedFilesError(aex) ? 
                        AnalyzerResources.AutomaticallyGeneratedFilesError :
                    aex.InnerException is ArgumentException ?
                        aex.InnerException.Message :
                    aex.FirstInnerException<NullReferenceException>(p =>
                        string.Equals(p.Source, typeof(Microsoft.CodeAnalysis.VisualBasic.VisualBasicCompilation).Namespace))?.Message;
                    

                if (!string.IsNullOrWhiteSpace(message))
                    throw new InvalidProjectFileException(
                        string.Format(AnalyzerResources.GetCompilationError, project.Name, message));

                // Rethrows the original AggregateException, keeping its stack trace.
                throw;
            }

            return projectCompilation;
        }

        /// <summary>
        /// Builds the box for one project and one CSharpAnalysisUnit per eligible document. Returns
        /// null on cancellation, a non-C# language, a null compilation, missing core types or any
        /// exception; returns the box with an empty task list when every C# rule is disabled in the
        /// merged config. The optional cache dictionary is filled only on the parallel paths.
        /// </summary>
        private DotNetProjectBox PrepareProjectBox(Project project, CancellationToken cancellationToken,
            IDictionary<string, string> properties, out AnalysisRunState runState,
            ConcurrentDictionary<Project, SemanticModelCachesContainer> projectCaches = null)
        {
            runState = AnalysisRunState.Success;

            try
            {
                if (cancellationToken.IsCancellationRequested)
                    return null;

                // Created before the language check, so a non-C# project still costs an
                // MSBuild-backed box before being dropped.
                var projectBox = new DotNetProjectBox(project, ProjectCollection, AnalyzerOptions, true, properties);

                if (project.Language != LanguageNames.CSharp)
                    return null;

                var projectName = project.Name;

                // Outputs of referenced native projects are added as metadata references before
                // compiling, so types from them can resolve.
                foreach (var vcxProject in GetVcxProjectReferences(projectBox))
                    project = project.AddMetadataReference(MetadataReference.CreateFromFile(vcxProject));

                projectBox.Project = project;
                var projectCompilation = GetProjectCompilation(project, cancellationToken);

                if (projectCompilation == null)
                    return null;

                // The lookup uses the project path as loaded; a miss leaves the list null, which
                // the document filter below treats as "analyze all documents".
                ProjectToFilesMap.TryGetValue(project.FilePath, out var filesForProjectAnalysis);

                var tasks = new List<BaseAnalysisUnit>();

                // Assigned before the list is filled, so an early return still gives the box a
                // valid, empty task list.
                projectBox.Tasks = tasks;

                var analyzerOptions = AnalyzerOptions.WithProjectPVSRulesConfigs(projectBox);

                var mergedConfig = analyzerOptions.GetAllMergedRulesConfigs();

                // User annotations are loaded even when all C# rules are disabled, since this call
                // comes before that check.
                ProcessUserAnnotations(mergedConfig, project);
                
                if (mergedConfig.IsAllRulesOfLanguageDisabledInConfig(AnalyzerLanguage.Cs))
                    return projectBox;

                var compilationDiagnostics = projectCompilation.GetDiagnostics();
                // Core types count as missing only when CS0518 also names them; in that case V051
                // is not raised for this project.
                var basicTypesAvailable = !UnableToLoadBasicTypes(projectCompilation, compilationDiagnostics);
                LogCompilationErrors(analyzerOptions, compilationDiagnostics, projectName, basicTypesAvailable);

                if (!basicTypesAvailable)
                {
                    // Reports V053 for the project and sets GeneralException; the box is
                    // discarded, so no documents of this project are analyzed.
                    AnalysisResults.AppendSolutionError(
                        3u,
                        "V053",
                        string.Format(AnalyzerResources.V053Message, projectName, "V053"),
                        projectName,
                        "",
                        AnalyzerType.StaticAnalysis);

                    runState = AnalysisRunState.GeneralException;

                    return null;
                }

                // Built after the compilation succeeded; the target framework is passed so the
                // cache matches the instance chosen for analysis.
                var projectCache = new SemanticModelCachesContainer(projectCompilation, project.Documents, cancellationToken, projectBox.TargetFramework);
                projectCaches?.TryAdd(project, projectCache);

                // Path masks from the settings plus every exclude path in the merged rule configs;
                // a file matching any mask still gets a unit built and logged, but the unit is not
                // queued.
                var masks = Settings.PathMasks.Concat(analyzerOptions.GetAllMergedRulesConfigs().GetExcludePaths()
                        .Select(ep => ep.ExcludePath))
                    .ToArray();

                // Built on first need, so projects with no selected document never evaluate their
                // Compile items.
                ISet<string> userFilesHash = null;

                foreach (var document in project.Documents)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    var documentFilePath = document.FilePath;
                    // A document is selected when there is no file list for the project, when it
                    // has no path, or when its full path is in the list under the OS-dependent
                    // comparer.
                    if (filesForProjectAnalysis == null ||
                        documentFilePath == null ||
                        filesForProjectAnalysis.Contains(
                            new FileInfo(documentFilePath).FullName,
                            EnvironmentUtils.OSDependentPathComparer))
                    {
                        userFilesHash ??= CreateAutogenCompileItemsCache(projectBox);

                        // Documents whose path starts with the system temp directory are skipped
                        // without a log entry.
                        if (documentFilePath == null || !documentFilePath.StartsWith(Path.GetTempPath(),
                                EnvironmentUtils.OSDependentPathComparisonOption))
                        {
                            if (!IsAutoGenerated(document, userFilesHash))
                            {
                                // A selected document whose file is missing on disk, including one
                                // with a null path, is logged and gets no unit.
                                if (!File.Exists(documentFilePath))
                                {
                                    _evaluationErrorLogger.LogError(
                                        AnalyzerResources.ErrorMessageCouldNotFindFile,
                                        document.FilePath);
                                    continue;
                                }

                                var task = new CSharpAnalysisUnit(analyzerOptions, projectBox,
                                    projectCompilation, document, Settings, projectCache, RulesContainer, LicenseStatus);

                                // The event carries ids from LoggingSystemUuidManager for the
                                // evaluated project and the unit, tying the file to its project in
                                // the log.
                                var projectFileEvent = new LogEventBuilder<ProjectFileEvent>(() => new ProjectFileEvent
                                {
                                    projectId = LoggingSystemUuidManager.GetUuidFor(projectBox.EvalProject),
                                    fileId = LoggingSystemUuidManager.GetUuidFor(task),
                                    filePath = task.SourceFilePath
                                });
                                LoggingSystemManager.Get().Log(ref projectFileEvent);

                                if (!PathUtilsSpecific.ExcludeFileFromAnalysis(documentFilePath, Settings.FileMasks, masks))
                                {
                                    // Units are queued only for a CSharpCompilation; the event
                                    // above is logged in every case.
                                    if (projectCompilation is CSharpCompilation)
                                        tasks.Add(task);
                                }
                                else
                                {
                                    var skippedEvent = new LogEventBuilder<CsSkippedEvent>(() => new CsSkippedEvent
                                    {
                                        fileId = LoggingSystemUuidManager.GetUuidFor(task),
                                        skipReason = CsSkippedEvent.SkipReason.FileOrPathMask.ToString()
                                    });
                                    LoggingSystemManager.Get().Log(ref skippedEvent);
                                }
                            }
                        }
                    }
                }

                return projectBox;
            }
            catch (Exception exception)
            {
                // An unsupported-SDK exception is logged once per message and leaves runState at
                // Success; the two other branches set GeneralException. Every branch returns null.
                if (NETCoreEvaluationEnvironment.IsUnsupportedSDKEvaluationException(exception, out var detectedSdkVersion))
                {
                    _evaluationErrorLogger.LogUniqueError(string.Format(AnalyzerResources.DontSupportNETSDK_Verbose,
                        project.Name,
                        detectedSdkVersion,
                        10));
                }
                else if (exception is InvalidProjectFileException)
                {
                    _evaluationErrorLogger.LogErrorToTempDirectory(exception, false);
                    runState = AnalysisRunState.GeneralException;
                }
                else
                {
                    _evaluationErrorLogger.LogErrorToTempDirectory(exception, true,
                        string.Format(AnalyzerResources.ErrorMessageOpeningProject, project.FilePath));
                    runState = AnalysisRunState.GeneralException;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns true only when at least one of the core types resolves to an error type and an
        /// error-level CS0518 diagnostic mentions one of those failing names. Example: if
        /// System.Object is an error type and a CS0518 message contains "System.Object", the result
        /// is true; an error type without such a diagnostic gives false.
        /// </summary>
        private bool UnableToLoadBasicTypes(Compilation projectCompilation, IEnumerable<Diagnostic> diagnostics)
        {
            bool ContainsInvalidSpecialType(Compilation compilation, SpecialType type) =>
                compilation.GetSpecialType(type).TypeKind == TypeKind.Error;

            bool ContainsExpectedCompilationError(IEnumerable<Diagnostic> diagnostics, IEnumerable<string> typeNames)
            {
                return diagnostics.Any(diag =>
                    diag.Severity == DiagnosticSeverity.Error && diag.Id == "CS0518" &&
                    DiagnosticSelector(diag, typeNames));
            }

            var invalidTypes = new List<string>();

            foreach (var sType in _basicTypes)
            {
                if (ContainsInvalidSpecialType(projectCompilation, sType.Key))
                    invalidTypes.Add(sType.Value);
            }

            if (invalidTypes.Count == 0)
                return false;

            return ContainsExpectedCompilationError(diagnostics, invalidTypes);
        }

        /// <summary>
        /// Loads user annotation files named in the merged config into the shared annotation lists.
        /// A non-global file is loaded once per parser; a global one is parsed again for every
        /// project with that project passed in. An entry with an error message appends V019 and is
        /// not recorded as processed, so it is reported again for later projects.
        /// </summary>
        private void ProcessUserAnnotations(EVBENORRulesConfig config, Project project)
        {
            var annotationsAndConfigs = config.GetUserAnnotationsPathsWithConfigType();
            foreach (var annotationAndConfig in annotationsAndConfigs)
            {
                // Holds the lock for the whole item, so the processed-set check, the parse and the
                // static list appends happen for one file at a time.
                lock (_processedUserConfigurationAnnotationFiles)
                {
                    if (_processedUserConfigurationAnnotationFiles.Contains(annotationAndConfig.PathToUserAnnotations) && annotationAndConfig.TypeConfig !=
                        EVBENORRulesConfig.EVBENORConfigType.Global) continue;

                    if (annotationAndConfig.ErrorMessage != null)
                    {
                        AnalysisResults.AppendSolutionError(0u, "V019",
                            annotationAndConfig.ErrorMessage, "", "", AnalyzerType.StaticAnalysis);
                        continue;
                    }

                    if (annotationAndConfig.PathToUserAnnotations == null)
                        continue;

                    var userParser =
                        new UserAnnotationsParser(annotationAndConfig.PathToUserAnnotations, _errorLoggerToTempDirectory);
                    if (userParser.TryGetAllUserAnnotations(out var userMethodAnnotationList,
                            out var userObjectCreationAnnotationList, out var userPropertyAnnotationList,
                            annotationAndConfig.TypeConfig ==
                            EVBENORRulesConfig.EVBENORConfigType.Global
                                ? project
                                : null))
                    {
                        // Appends to static lists, so annotations loaded for one project are
                        // visible to every later analysis in the process.
                        CSharpMethodAnnotationList.Methods.AddRange(userMethodAnnotationList);
                        CSharpObjectCreationAnnotationList.ObjectCreations.AddRange(userObjectCreationAnnotationList);
                        CSharpPropertyAnnotationList.Properties.AddRange(userPropertyAnnotationList);
                    }

                    _processedUserConfigurationAnnotationFiles.Add(annotationAndConfig.PathToUserAnnotations);
                }
            }
        }

        /// <summary>
        /// Returns output files of .vcxproj references that exist on disk. Each reference is
        /// matched to a solution project by its Project GUID metadata, evaluated in the project
        /// configuration mapped from the target solution configuration and platform, and its
        /// TargetPath is kept only if that file exists. Without a SolutionFile the list is empty.
        /// </summary>
        private List<string> GetVcxProjectReferences(DotNetProjectBox projectBox)
        {
            if (SolutionFile == null)
                return new List<string>();

            var projectReferences = projectBox.EvalProject.AllEvaluatedItems.Where(item => item.ItemType == "ProjectReference");

            var projectReferenceTargetPaths = new List<string>();

            foreach (var projectReference in projectReferences)
            {
                if (string.Equals(Path.GetExtension(projectReference.EvaluatedInclude), ".vcxproj",
                        StringComparison.OrdinalIgnoreCase))
                {
                    // A relative Include is resolved against the referencing project's directory.
                    var vcxprojPath = Path.IsPathRooted(projectReference.EvaluatedInclude) ? projectReference.EvaluatedInclude : Path.Combine(Path.GetDirectoryName(projectBox.Path), projectReference.EvaluatedInclude);

                    if (File.Exists(vcxprojPath))
                    {
                        var guidItem = projectReference.Metadata.FirstOrDefault(item =>
                            item.Name.Equals("Project", StringComparison.OrdinalIgnoreCase));

                        if (guidItem != null)
                        {
                            var vcxprojInSolution = SolutionFile.ProjectsInOrder.FirstOrDefault(prj =>
                                prj.ProjectGuid.Equals(guidItem.ExpandValue(projectBox.EvalProject),
                                    StringComparison.OrdinalIgnoreCase));

                            if (vcxprojInSolution != null)
                            {
                                var vcxprojConfInSln =
                                    SolutionParser.GetProjectConfigurationFromSolutionConfiguration(vcxprojInSolution,
                                        AnalyzerOptions.TargetConfiguration, AnalyzerOptions.TargetPlatform);

                                if (vcxprojConfInSln != null)
                                {
                                    // The empty strings and null are passed for the remaining
                                    // global-property arguments, with the solution path taken from
                                    // SolutionFile.
                                    var properties = Utils.GetGlobalProperties(vcxprojConfInSln.ConfigurationName,
                                        vcxprojConfInSln.PlatformName, SolutionFile.PathSolutionPath, "", "", null);

                                    var vcxprojProperties =
                                        MSBuildUtils.CreateProject(vcxprojPath, properties, ProjectCollection).Properties;
                                    var outputPath = vcxprojProperties.FirstOrDefault(p =>
                                        p.Name.Equals("TargetPath", StringComparison.OrdinalIgnoreCase));

                                    if (outputPath != null)
                                    {
                                        var value = outputPath.ExpandValue(projectBox.EvalProject);
                                        if (File.Exists(value))
                                            projectReferenceTargetPaths.Add(value);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return projectReferenceTargetPaths;
        }

        /// <summary>
        /// A document counts as generated when its path ends, ignoring case, in ".g.cs", ".g.i.cs"
        /// or ".designer.cs", or when its normalized path is in the AutoGen Compile-item set.
        /// Example: "Views/Main.designer.cs" matches the third suffix.
        /// </summary>
        private bool IsAutoGenerated(Document document, ISet<string> autogenItemsCache)
        {
            var filePath = document.FilePath;

            const string defaultXamlGeneratedExtension = ".g.cs";
            const string defaultVisualStudio2017GeneratedExtension = ".g.i.cs";
            const string defaultDesignerExtension = ".designer.cs";

            if (filePath.EndsWith(defaultXamlGeneratedExtension, StringComparison.OrdinalIgnoreCase) ||
                filePath.EndsWith(defaultVisualStudio2017GeneratedExtension, StringComparison.OrdinalIgnoreCase) ||
                filePath.EndsWith(defaultDesignerExtension, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return autogenItemsCache.Contains(PathUtils.NormalizePath(filePath));
        }

        /// <summary>
        /// Parses every listed project in parallel without solution data, follows all project
        /// references, and rebuilds everything as ProjectInfo in one new solution. The projects
        /// marked for analysis are then filtered by the selected and excluded project options and
        /// prepared. resultProjectPath receives the paths before that filtering.
        /// </summary>
        public AnalysisRunState OpenProjectsWithRelatedProjects(
            IDictionary<string, IEnumerable<string>> projectsToFilesMap,
            TaskFactory taskFactory,
            out IEnumerable<string> resultProjectPath)
        {
            resultProjectPath = new List<string>();

            var projectsInSolutionPaths = projectsToFilesMap.Keys;
            // Shared by all parse calls so MSBuildWorkspace loading runs on one thread at a time.
            var workspaceLocker = new object();
            var tasks = new Task[projectsInSolutionPaths.Count];
            var index = 0;
            var projectRunStates = new ConcurrentBag<AnalysisRunState>();
            var projectInfoTasks = new ConcurrentBag<Task>();
            var projectsForProcessing = new ConcurrentDictionary<string, IEnumerable<DotNetProjectBox>>(
                EnvironmentUtils.OSDependentPathComparer);
            var projectIdentitiesToProjectInfos = new ConcurrentDictionary<ProjectInfoIdentity, ProjectInfo>(
                new ProjectInfoIdentityEqualityComparer());

            foreach (var projPath in projectsInSolutionPaths)
            {
                tasks[index++] = taskFactory.StartNew(() =>
                    {
                        // Configuration and platform come from the analyzer options; Single
                        // expects exactly one instance marked for analysis, which
                        // SetProjectForAnalysis provides.
                        var projectBox = ParseProjectWithoutSolution(
                                projPath,
                                Path.GetFileNameWithoutExtension(projPath),
                                null,
                                projectsForProcessing,
                                workspaceLocker,
                                out var runState,
                                false, true,
                                false,
                                AnalyzerOptions.TargetConfiguration,
                                AnalyzerOptions.TargetPlatform)?.Single();
                        if (projectBox == null)
                        {
                            projectRunStates.Add(runState);
                            return;
                        }

                        // Returns this box first, followed by the boxes of every transitively
                        // referenced project.
                        var projectBoxes =
                            AppendReferencedProjects(projectBox, null, projectsForProcessing, null,
                                workspaceLocker, out var refProjectRunState,
                                false, true);

                        projectRunStates.Add(runState | refProjectRunState);

                        foreach (var pBox in projectBoxes)
                        {
                            if (CancellationToken.IsCancellationRequested) break;

                            // ProjectInfo creation reads document text, so it runs on separate
                            // tasks while the outer tasks keep walking.
                            projectInfoTasks.Add(taskFactory.StartNew(() =>
                            {
                                if (CancellationToken.IsCancellationRequested) return;

                                var projectInfoIdentity = new ProjectInfoIdentity(pBox.Project.FilePath, pBox.TargetFramework);
                                // TryAdd with a null placeholder claims the path and framework
                                // pair, so only one task builds the ProjectInfo for a given
                                // instance; AddOrUpdate then replaces the placeholder.
                                if (projectIdentitiesToProjectInfos.TryAdd(projectInfoIdentity, null))
                                {
                                    var projectInfo = CreateProjectInfo(pBox, projectsForProcessing);

                                    projectIdentitiesToProjectInfos.AddOrUpdate(projectInfoIdentity, projectInfo, (k,v) => projectInfo);
                                }
                            }));
                        }

                        ProgressReporter.OnProjectOpened();

                    }, TaskCreationOptions.HideScheduler);
            }

            // Outer tasks are awaited first because they are what add the inner tasks to the bag;
            // only then is the bag complete.
            Task.WaitAll(tasks);
            Task.WaitAll(projectInfoTasks.ToArray());

            foreach (var workspace in WorkspacesCache)
                LogProjectErrors(AnalyzerOptions, workspace.Value.Diagnostics);

            // A fresh workspace's empty solution; the ProjectInfos keep their original ProjectIds,
            // which makes the rewritten references resolve inside it.
            var solution = MSBuildWorkspace.Create().CurrentSolution;

            foreach (var projectInfo in projectIdentitiesToProjectInfos.Values)
                solution = solution.AddProject(projectInfo);

            // Only instances whose Id matches a box marked for analysis are kept; referenced-only
            // projects stay in the solution for compilation.
            var projectList = solution.Projects.Where(p => projectsForProcessing.Values.Any(
                projProcessingList =>
                    projProcessingList.Any(pBox => (pBox.Project.Id.Id == p.Id.Id) && pBox.IsProjectForAnalysis)));

            var projectToFilesMap = new Dictionary<string, IEnumerable<string>>();

            foreach (var proj in projectList)
            {
                projectToFilesMap.Add(proj.FilePath, proj.Documents.Select(x => x.FilePath));
            }

            resultProjectPath = projectToFilesMap.Keys;
            // Selected and excluded projects are applied to the paths; the filtered map then
            // becomes ProjectToFilesMap, listing every document of each kept project.
            var filteredProjectsPaths =
                ProjectParserUtils.ApplyProjectsFilters(projectToFilesMap.Keys.ToList(), AnalyzerOptions.SelectedProjects, AnalyzerOptions.ExcludedProjects);
            projectToFilesMap = projectToFilesMap
                .Where(project => filteredProjectsPaths.Contains(project.Key, EnvironmentUtils.OSDependentPathComparer))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
            ProjectToFilesMap = projectToFilesMap;

            var preparedProejctsPath = ProjectToFilesMap.Keys.ToList();

            // Properties are keyed by the file path of the single marked instance per project; all
            // .csproj projects of the new solution are passed so referenced-only projects can get
            // lazily compiled caches.
            projectRunStates.Add(PrepareProjectBoxes(
                preparedProejctsPath.Select(path =>
                        projectList.FirstOrDefault(p => p.FilePath.ComparePaths(path)))
                    .Where(p => p != null),
                projectsForProcessing
                    .Where(p =>
                        p.Value.Any(q => q.IsProjectForAnalysis))
                    .ToDictionary(
                        p => p.Value.Single(pBox => pBox.IsProjectForAnalysis).Project.FilePath, 
                        p => p.Value.Single(pBox => pBox.IsProjectForAnalysis).Properties,
                        EnvironmentUtils.OSDependentPathComparer),
                taskFactory, solution.Projects
                    .Where(p => Path.GetExtension(p.FilePath)
                        .Equals(".csproj", StringComparison.OrdinalIgnoreCase))));

            return projectRunStates.Aggregate(AnalysisRunState.Success,
                (accumulated, next) => accumulated | next);
        }

        /// <summary>
        /// Same flow as OpenProjectsWithRelatedProjects, but each project is parsed with its
        /// configuration from the solution, referenced projects are looked up in the SolutionFile,
        /// no project filters are applied, and boxes keep the solution's project order.
        /// </summary>
        private AnalysisRunState ParseProjectsInSolution(
            List<ProjectInSolution> projectsInSolution,
            SolutionConfigurationInSolution solutionConfigurationInSolution,
            string solutionPath, TaskFactory taskFactory)
        {
            var workspaceLocker = new object();
            var tasks = new Task[projectsInSolution.Count];
            var index = 0;
            var projectRunStates = new ConcurrentBag<AnalysisRunState>();
            var projectInfoTasks = new ConcurrentBag<Task>();
            var projectsForProcessing = new ConcurrentDictionary<string, IEnumerable<DotNetProjectBox>>(
                EnvironmentUtils.OSDependentPathComparer);
            var projectIdentitiesToProjectInfos = new ConcurrentDictionary<ProjectInfoIdentity, ProjectInfo>(
                new ProjectInfoIdentityEqualityComparer());

            foreach (var projectInSolution in projectsInSolution)
            {
                tasks[index++] = taskFactory.StartNew(() =>
                {
                    // Returns null for projects not built in this solution configuration, which
                    // simply add their run state.
                    var projectBox =
                        ParseProjectInSolution(projectInSolution, solutionConfigurationInSolution, solutionPath,
                            projectsForProcessing,
                            workspaceLocker, out var runState, false, true)?.Single();

                    if (projectBox == null)
                    {
                        projectRunStates.Add(runState);
                        return;
                    }

                    var projectBoxes = AppendReferencedProjects(projectBox, solutionConfigurationInSolution,
                        projectsForProcessing,
                        solutionPath, workspaceLocker, out var refProjectRunState);

                    projectRunStates.Add(runState | refProjectRunState);

                    foreach (var pBox in projectBoxes)
                    {
                        if (CancellationToken.IsCancellationRequested) break;

                        projectInfoTasks.Add(taskFactory.StartNew(() =>
                        {
                            if (CancellationToken.IsCancellationRequested) return;

                            var projectInfoIdentity = new ProjectInfoIdentity(pBox.Project.FilePath, pBox.TargetFramework);
                            if (projectIdentitiesToProjectInfos.TryAdd(projectInfoIdentity, null))
                            {
                                var projectInfo = CreateProjectInfo(pBox, projectsForProcessing);

                                projectIdentitiesToProjectInfos.AddOrUpdate(projectInfoIdentity, projectInfo,
                                    (k, v) => projectInfo);
                            }
                        }));
                    }

                    ProgressReporter.OnProjectOpened();
                }, TaskCreationOptions.HideScheduler);
            }

            Task.WaitAll(tasks);
            Task.WaitAll(projectInfoTasks.ToArray());

            foreach (var workspace in WorkspacesCache)
                LogProjectErrors(AnalyzerOptions, workspace.Value.Diagnostics);

            var solution = MSBuildWorkspace.Create().CurrentSolution;

            foreach (var projectInfo in projectIdentitiesToProjectInfos.Values)
                solution = solution.AddProject(projectInfo);

            var projectList = solution.Projects.Where(p => projectsForProcessing.Values.Any(
                projProcessingList =>
                    projProcessingList.Any(pBox => (pBox.Project.Id.Id == p.Id.Id) && pBox.IsProjectForAnalysis)));

            projectRunStates.Add(PrepareProjectBoxes(
                projectsInSolution.Select(projectInSolution =>
                        projectList.FirstOrDefault(p => p.FilePath.ComparePaths(projectInSolution.AbsolutePath)))
                    .Where(p => p != null),
                projectsForProcessing
                    .Where(p =>
                        p.Value.Any(q => q.IsProjectForAnalysis))
                    .ToDictionary(p => p.Value.Single(pBox => pBox.IsProjectForAnalysis).Project.FilePath,
                        p => p.Value.Single(pBox => pBox.IsProjectForAnalysis).Properties,
                        EnvironmentUtils.OSDependentPathComparer),
                taskFactory, solution.Projects.Where(p => Path.GetExtension(p.FilePath)
                    .Equals(".csproj", StringComparison.OrdinalIgnoreCase))));

            return projectRunStates.Aggregate(AnalysisRunState.Success,
                (accumulated, next) => accumulated | next);
        }

        /// <summary>
        /// Copies a loaded project into a ProjectInfo for the new solution. Document text and
        /// version are read now, blocking, so the new solution does not depend on the original
        /// workspace. Project references are rewritten to the Id of the referenced project's
        /// instance chosen by target framework, preferring this box's framework; references that
        /// cannot be resolved are dropped.
        /// </summary>
        private ProjectInfo CreateProjectInfo(DotNetProjectBox projectBox,
            ConcurrentDictionary<string, IEnumerable<DotNetProjectBox>> projectsForProcessing)
        {
            var project = projectBox.Project;
            var docs = project.Documents.Select(document =>
                {
                    var loader = TextLoader.From(
                        TextAndVersion.Create(document.GetTextAsync().Result, document.GetTextVersionAsync().Result,
                            document.FilePath));

                    // Every document is marked as not generated; generated files are filtered
                    // later by IsAutoGenerated instead.
                    return DocumentInfo.Create(document.Id, document.Name,
                        folders: document.Folders,
                        sourceCodeKind: document.SourceCodeKind,
                        loader: loader,
                        filePath: document.FilePath,
                        isGenerated: false);
                })
                .ToList();

            var projectReferences = project.ProjectReferences
                .Select(pr =>
                {
                    var refProj = project.Solution.GetProject(pr.ProjectId);

                    var normalizeProjectReference = refProj.FilePath.NormalizePath() ?? string.Empty;
                    if (string.IsNullOrEmpty(normalizeProjectReference))
                        return null;

                    ProjectId resolvedProjectId = null;

                    // Finds the cached instance list for the referenced path; among several target
                    // frameworks, the one selected for this project's framework supplies the Id.
                    var resolvedProjectInstances = projectsForProcessing.Values.FirstOrDefault(list =>
                        list.Any(pBox => string.Equals(pBox.Project.FilePath.NormalizePath(),
                            normalizeProjectReference, EnvironmentUtils.OSDependentPathComparisonOption)));
                    if (resolvedProjectInstances != null)
                        resolvedProjectId =
                            SelectProjectBoxForAnalysisByTF(resolvedProjectInstances, projectBox.TargetFramework).Project.Id;

                    if (resolvedProjectId == null)
                        return null;

                    return new ProjectReference(resolvedProjectId, pr.Aliases, false);
                })
                .Where(pr => pr != null)
                .Distinct()
                .ToList();

            var refs = project.MetadataReferences;
            var analyzers = project.AnalyzerReferences;

            var docsAdditional = project.AdditionalDocuments.Select(document =>
                {
                    var loader = TextLoader.From(
                        TextAndVersion.Create(document.GetTextAsync().Result, document.GetTextVersionAsync().Result,
                            document.FilePath));

                    return DocumentInfo.Create(document.Id, document.Name,
                        folders: document.Folders,
                        sourceCodeKind: SourceCodeKind.Regular,
                        loader: loader,
                        filePath: document.FilePath,
                        isGenerated: false);
                })
                .ToList();

            // Compilation and parse options are rewritten here, so every project in the rebuilt
            // solution carries the extra key-file search path and the adjusted defines.
            var projectInfo = ProjectInfo.Create(
                project.Id,
                project.Version,
                project.Name,
                project.AssemblyName,
                project.Language,
                project.FilePath,
                project.OutputFilePath,
                ModifyCompilationOptions(project.CompilationOptions, projectBox),
                ModifyParseOptions(project.ParseOptions),
                docs,
                projectReferences,
                refs,
                analyzers,
                docsAdditional);

            return projectInfo;
        }

        /// <summary>
        /// Resolves the project's configuration and platform from the active solution configuration
        /// and parses the project with solution-level global properties.
        /// </summary>
        private IEnumerable<DotNetProjectBox> ParseProjectInSolution(ProjectInSolution projectInSolution,
            SolutionConfigurationInSolution solutionConfigurationInSolution, string solutionPath,
            ConcurrentDictionary<string, IEnumerable<DotNetProjectBox>> projectsForProcessing,
            object workspaceLocker, out AnalysisRunState runState, bool allowVbProjects = false,
            bool isProjectForAnalysis = false)
        {
            runState = AnalysisRunState.Success;
            // A project with no entry for the solution configuration is treated the same as one
            // excluded from build.
            var activeProjectConfiguration =
                projectInSolution.ProjectConfigurations.FirstOrDefault(t => t.Key == solutionConfigurationInSolution.FullName)
                    .Value;

            //Filter out all items not marked for project compilation in current Solution\project configuration.
            if (activeProjectConfiguration is not {IncludeInBuild: true})
            {
                return null;
            }

            var pConfiguration = activeProjectConfiguration.ConfigurationName;
            var pPlatform = activeProjectConfiguration.PlatformName;
            // Example: for "C:\Src\App.sln" the solution directory is "C:\Src\" with the trailing
            // separator and the solution name is "App".
            var properties = CreatePropertiesMap(pConfiguration, pPlatform, Path.GetDirectoryName(solutionPath) + Path.DirectorySeparatorChar, Path.GetFileNameWithoutExtension(solutionPath), solutionPath, AnalyzerOptions.MSBuildProperties);
            
            return ParseProject(projectInSolution.AbsolutePath,
                projectInSolution.ProjectName,
                properties,
                projectsForProcessing,
                workspaceLocker,
                out runState,
                projectInSolution.RelativePath,
                allowVbProjects,
                isProjectForAnalysis);
        }

        /// <summary>
        /// Parses a project outside any solution entry; with needUseSlnInfo the given solution path
        /// still feeds the solution-directory properties, otherwise those properties are left null.
        /// </summary>
        private IEnumerable<DotNetProjectBox> ParseProjectWithoutSolution(
            string projectFilePath,
            string projectName,
            string solutionPath,
            ConcurrentDictionary<string, IEnumerable<DotNetProjectBox>> projectsForProcessing, 
            object workspaceLocker,
            out AnalysisRunState runState,
            bool allowVbProjects = false,
            bool isProjectForAnalysis = false,
            bool needUseSlnInfo = true,
            string targetConfiguration = null,
            string targetPlatform = null)
        {
            // With needUseSlnInfo true and a null solutionPath, GetDirectoryName returns null and
            // the directory value becomes just the separator.
            Dictionary<string, string> properties = null;
            if (needUseSlnInfo)
                properties = CreatePropertiesMap(targetConfiguration, 
                    targetPlatform,
                    Path.GetDirectoryName(solutionPath) + Path.DirectorySeparatorChar,
                    Path.GetFileNameWithoutExtension(solutionPath), solutionPath, 
                    AnalyzerOptions.MSBuildProperties);
            else
                properties = CreatePropertiesMap(targetConfiguration, 
                    targetPlatform,
                    null,
                    null,
                    null, 
                    AnalyzerOptions.MSBuildProperties);
            return ParseProject(projectFilePath, projectName, properties, projectsForProcessing, workspaceLocker, out runState, null, allowVbProjects, isProjectForAnalysis);
        }

        /// <summary>
        /// Returns every target-framework instance of a project, or only the instance marked for
        /// analysis when isProjectForAnalysis is set. Instances are cached per normalized path in
        /// projectsForProcessing, so each project is loaded once per run even when many projects
        /// reference it.
        /// </summary>
        private IEnumerable<DotNetProjectBox> ParseProject(string absoluteProjectPath, string projectName, Dictionary<string, string> properties,
            ConcurrentDictionary<string, IEnumerable<DotNetProjectBox>> projectsForProcessing, object workspaceLocker, out AnalysisRunState runState, string relativeProjectPath = null,
            bool allowVbProjects = false, bool isProjectForAnalysis = false)
        {
            runState = AnalysisRunState.Success;
            
            if (CancellationToken.IsCancellationRequested)
                return null;

            var normalizedProjectPath = PathUtils.NormalizePath(absoluteProjectPath);
            // The extension check is case-sensitive, so "App.CSPROJ" is rejected unless
            // allowVbProjects is set; that flag also admits any other existing project file.
            if (string.IsNullOrWhiteSpace(normalizedProjectPath) ||
                !File.Exists(normalizedProjectPath) ||
                !allowVbProjects && !Path.GetExtension(normalizedProjectPath).Equals(".csproj"))
                return null;

            // A cached project that is now requested for analysis but has no marked instance gets
            // one marked here.
            if (projectsForProcessing.TryGetValue(normalizedProjectPath, out var projectBoxProcessingInfoList))
            {
                if (isProjectForAnalysis &&
                    projectBoxProcessingInfoList.All(pBox => pBox.IsProjectForAnalysis == false))
                {
                    projectBoxProcessingInfoList = SetProjectForAnalysisInCache(projectsForProcessing,
                        normalizedProjectPath, projectBoxProcessingInfoList, isProjectForAnalysis);
                }

                return isProjectForAnalysis
                    ? projectBoxProcessingInfoList.Where(pBox => pBox.IsProjectForAnalysis)
                    : projectBoxProcessingInfoList;
            }
            
            try
            {
                lock (workspaceLocker) //aimed to single-thread assess MSBuildWorkspace
                {
                    var workspace = GetWorkspace(properties);

                    // The evaluated MSBuild project from this check is handed to every box created
                    // below.
                    if (CannotOpenProject(absoluteProjectPath, properties, out var projectMSBuild))
                    {
                        EVBENORLogger.LogUniqueError(
                            $"To analyze the '{absoluteProjectPath}' project, the .NET 10 SDK must be installed.");

                        runState = AnalysisRunState.GeneralException;
                        return null;
                    }

                    var result = new List<DotNetProjectBox>();
                    foreach (var codeAnalysisProj in GetProjectsFromWorkspace(workspace, absoluteProjectPath, AnalyzerOptions.CreateBinaryLogs))
                    {
                        var projectBox = new DotNetProjectBox(codeAnalysisProj, ProjectCollection, AnalyzerOptions, false, properties, projectMSBuild);

                        // Duplicates are removed before references are appended, working on each
                        // box's own Project.
                        RemoveAnalyzerReferencesDuplicates(projectBox);
                        AppendAdditionalRefsAndDocs(projectBox);

                        result.Add(projectBox);
                    }

                    projectBoxProcessingInfoList = result;
                }

                // AddOrUpdate keeps an existing cached list when another task stored one first;
                // that list is then marked and returned instead of the new one.
                projectBoxProcessingInfoList = SetProjectForAnalysisInCache(projectsForProcessing,
                    normalizedProjectPath, projectBoxProcessingInfoList, isProjectForAnalysis);

                return isProjectForAnalysis
                    ? projectBoxProcessingInfoList.Where(pBox => pBox.IsProjectForAnalysis)
                    : projectBoxProcessingInfoList;
            }
            catch (Exception ex)
            {
                // The relative solution path is preferred in messages when known.
                runState = CommonExceptionHandler(ex, projectName, relativeProjectPath ?? absoluteProjectPath);

                return null;
            }

            // Keeps the first analyzer reference for each Display value and removes the rest; two
            // references with the same Display but different paths are treated as duplicates.
            void RemoveAnalyzerReferencesDuplicates(DotNetProjectBox projectBox)
            {
                // remove all analyzer reference duplicates
                var analyzersToRemove = new List<AnalyzerReference>();
                foreach (var gr in projectBox.Project.AnalyzerReferences.GroupBy(reference => 
                             reference.Display))
                {
                    if (gr.CountGreaterThan(1))
                        analyzersToRemove.AddRange(gr.Skip(1));
                }
                foreach (var analyzerRef in analyzersToRemove)
                    projectBox.Project = projectBox.Project.RemoveAnalyzerReference(analyzerRef);
            }

            // The add and update factories both run SetProjectForAnalysis, so a project added or
            // found in the cache is marked in the same step.
            IEnumerable<DotNetProjectBox> SetProjectForAnalysisInCache(ConcurrentDictionary<string, IEnumerable<DotNetProjectBox>> projectsForProcessing, string normalizedProjectPath, IEnumerable<DotNetProjectBox> projectBoxProcessingInfoList, bool isProjectForAnalysis)
            {
                return projectsForProcessing.AddOrUpdate(normalizedProjectPath,
                    key => SetProjectForAnalysis(projectBoxProcessingInfoList, isProjectForAnalysis),
                    (key, value) => SetProjectForAnalysis(value, isProjectForAnalysis));
            }
        }

        /// <summary>
        /// When asked, marks exactly one instance: the only one, or the first whose framework
        /// equals the resolver's choice, and warns if that framework's SDK is too new. The same
        /// sequence is returned either way.
        /// </summary>
        private IEnumerable<DotNetProjectBox> SetProjectForAnalysis(IEnumerable<DotNetProjectBox> projectInstances,
            bool needToSelectProjectForAnalysis)
        {
            if (needToSelectProjectForAnalysis)
            {
                DotNetProjectBox targetProjectBox;

                if (projectInstances.Count() == 1)
                {
                    targetProjectBox = projectInstances.Single();
                }
                else
                {
                    var projectInstancesTf = projectInstances.Select(pBox => pBox.TargetFramework);
                    var resolvedTF = TargetFrameworkResolver.ResolveTargetFramework(projectInstancesTf);

                    targetProjectBox = projectInstances.Where(pBox => pBox.TargetFramework.Equals(resolvedTF)).First();
                }

                targetProjectBox.MarkForAnalysis();
                WarnNETSdkIsNotSupportedIfNecessary(targetProjectBox);
            }

            return projectInstances;
        }

        /// <summary>
        /// Returns the cached workspace for the property set, creating it on first use. A value
        /// that is an existing directory ending in a single backslash gets a second one, for
        /// example "C:\Src\" becomes "C:\Src\\", while "C:\Src\\" is left alone; the adjusted map
        /// is both the cache key and the workspace's properties.
        /// </summary>
        private MSBuildWorkspace GetWorkspace(IDictionary<string, string> properties)
        {
            var updatedProperties = new Dictionary<string, string>();
            foreach (var kv in properties)
            {
                if (Directory.Exists(kv.Value) && kv.Value.Length > 1 && kv.Value.Last() == '\\' &&
                    kv.Value[kv.Value.Length - 2] != '\\')
                {
                    updatedProperties.Add(kv.Key, kv.Value + "\\");
                }
                else
                {
                    updatedProperties.Add(kv.Key, kv.Value);
                }
            }

            properties = updatedProperties;

            if (!WorkspacesCache.TryGetValue(properties, out var workspace))
            {
                workspace = MSBuildWorkspace.Create(properties);
                WorkspacesCache.TryAdd(properties, workspace);
            }

            return workspace;
        }

        /// <summary>
        /// Logs a project-opening failure and returns GeneralException: every branch of the first
        /// check sets that state. The second check picks the message: a null-contract failure in
        /// project references, a missing SDK from global.json, an unsupported SDK, a missing .NET
        /// Core SDK, or otherwise a generic opening error.
        /// </summary>
        private AnalysisRunState CommonExceptionHandler(Exception ex, string projectName,
            string? projectPath = null)
        {
            AnalysisRunState runState = AnalysisRunState.Success;
            var needToLogProject = true;

            if (ex is InvalidProjectFileException || ex.AnyOfInnerExceptions<InternalLoggerException>())
            {
                runState = AnalysisRunState.GeneralException;
                
                var inner = ex;
                while (inner.InnerException != null)
                    inner = inner.InnerException;

                // The project is named in the log only when the deepest inner exception is an
                // ArgumentNullException for "fileName".
                needToLogProject = inner is ArgumentNullException { ParamName: "fileName" };
            }
            else if (ex is AggregateException aex)
            {
                // A transitive-reference failure found inside the aggregate replaces the logged
                // exception and is logged without the project.
                var invalidOperationException = aex.FirstInnerException<InvalidOperationException>(invEx =>
                    string.Equals(invEx.TargetSite?.Name, "CheckNotContainsTransitiveReference"));
                if (invalidOperationException is not null)
                {
                    ex = invalidOperationException;
                    runState = AnalysisRunState.GeneralException;
                    needToLogProject = false;
                }
                else
                {
                    runState = AnalysisRunState.GeneralException;
                }
            }
            else
            {
                runState = AnalysisRunState.GeneralException;
            }

            // Identifies Roslyn's internal contract failure by source assembly, declaring type,
            // method name and message prefix.
            if (ex is AggregateException { InnerException: InvalidOperationException innerEx1 } &&
                innerEx1.Source == "Microsoft.CodeAnalysis.Workspaces" &&
                innerEx1.TargetSite?.DeclaringType.FullName == "Roslyn.Utilities.Contract" &&
                innerEx1.TargetSite.Name == "Fail" &&
                innerEx1.Message.StartsWith("Unexpected null"))
            {
                runState = AnalysisRunState.GeneralException;
                _evaluationErrorLogger.LogError(
                    string.Format(AnalyzerResources.ErrorMessageFailedToProcessProjectReferences, projectName));
            }
            else if (ex is AggregateException { InnerException.Message: { } } && ex.InnerException.Message.Contains("hostfxr_resolve_sdk2"))
            {
                runState = AnalysisRunState.GeneralException;
                _evaluationErrorLogger.LogErrorToTempDirectory(ex.InnerException, true,
                    string.Format(
                        AnalyzerResources.ErrorMessageOpeningProject +
                        " Check that the SDK version specified in 'global.json' related to the project is installed.",
                        string.IsNullOrWhiteSpace(projectPath) ? projectName : projectPath));
            }
            else if (NETCoreEvaluationEnvironment.IsUnsupportedSDKEvaluationException(ex, out string detectedSdkVersion))
            {
                _evaluationErrorLogger.LogUniqueError(string.Format(AnalyzerResources.DontSupportNETSDK_Verbose,
                    projectName,
                    detectedSdkVersion,
                    10));
            }
            else if (NETCoreEvaluationEnvironment.IsNetCoreSdkNotFoundException(ex))
            {
                _evaluationErrorLogger.LogUniqueError(AnalyzerResources.ErrorMessageCouldNotFindNetCoreSdk);
            }
            else
            {
                _evaluationErrorLogger.LogErrorToTempDirectory(ex, needToLogProject,
                    string.Format(AnalyzerResources.ErrorMessageOpeningProject,
                        string.IsNullOrWhiteSpace(projectPath) ? projectName : projectPath));
            }

            return runState;
        }

        /// <summary>
        /// Returns every workspace project whose normalized path equals the requested one, usually
        /// one per target framework. The project is opened only when the workspace does not already
        /// contain it, which is how cached workspaces avoid reloading. The result is lazy, so each
        /// enumeration re-reads the workspace's current solution.
        /// </summary>
        private static IEnumerable<Project> GetProjectsFromWorkspace(MSBuildWorkspace workspace, string projectPath,
            bool createBinLogAndMetadataReferences = false)
        {
            static IEnumerable<Project> getTargetProjsFromWorkspace(Workspace workspace, string projectPath) =>
                workspace.CurrentSolution?.Projects.Where(proj =>
                        string.Equals(PathUtils.NormalizePath(proj.FilePath), projectPath, EnvironmentUtils.OSDependentPathComparisonOption)) 
                    ?? Enumerable.Empty<Project>();

            projectPath = PathUtils.NormalizePath(projectPath);
            var projects = getTargetProjsFromWorkspace(workspace, projectPath);
            
            if (!projects.Any())
            {
                if (createBinLogAndMetadataReferences)
                {
                    var binLogger = new BinaryLogger()
                    {
                        CollectProjectImports = BinaryLogger.ProjectImportsCollectionMode.Embed,
                        Parameters = EVBENORLogger.GetBinaryLogPathForProject(projectPath, true)
                    };

                    // Blocking wait; a load failure comes back wrapped in an AggregateException
                    // for the caller's handler.
                    workspace.OpenProjectAsync(projectPath, binLogger).Wait();
                    // Shut down after loading so the binary log file is complete.
                    binLogger.Shutdown();
                }
                else
                {
                    workspace.OpenProjectAsync(projectPath).Wait();
                }

                projects = getTargetProjsFromWorkspace(workspace, projectPath);
            }

            if (createBinLogAndMetadataReferences)
            {
                // Runs whenever the flag is set, also for projects that were already loaded.
                CreateMetadataReferencesInfo(projects, projectPath);
            }
            
            return projects;
        }

        /// <summary>
        /// Writes the project path and the Display of every metadata reference of one instance to
        /// the Roslyn log file. With several target frameworks the resolver's choice is used; a
        /// failed write is ignored.
        /// </summary>
        private static void CreateMetadataReferencesInfo(IEnumerable<Project> projects, string projectPath)
        {
            if (!projects.Any())
                return;
            
            var sb = new StringBuilder();
            Project? targetProj = null;

            if (projects.Count() == 1)
                targetProj = projects.First();
            else
            {
                var projectsWithTF = projects.Select(proj => (Project: proj, TF: TargetFrameworkInfo.Create(proj)));
                var resolvedTF = TargetFrameworkResolver.ResolveTargetFramework(projectsWithTF.Select(projToTF => projToTF.TF));
                targetProj = projectsWithTF.First(projToTF => projToTF.TF.Equals(resolvedTF)).Project;
            }
            
            sb.AppendLine($"Project: '{projectPath}'");
            if (targetProj is not null)
            {
                foreach (var metaRef in targetProj.MetadataReferences)
                    sb.AppendLine(metaRef.Display);
            }
            else
            {
                sb.AppendLine("Failed to get MetadataReferences.");
            }

            // Blank lines separate one project's block from the next in the shared file.
            sb.AppendLine("\n\n");

            _loggerToFile.TryLogMessageToFile(sb.ToString(), out _);
        }

        private Dictionary<string, string> CreatePropertiesMap(string targetConfiguration = null,
            string targetPlatform = null, string solutionDir = null, string solutionName = null, string solutionPath = null, 
            List<string>? msBuildProperties = null)
        {
            return Utils.GetGlobalProperties(targetConfiguration, targetPlatform, solutionDir, solutionName, solutionPath, msBuildProperties);
        }


        /// <summary>
        /// References go first; XAML-generated files are added only when the box's properties
        /// contain a Configuration, since that names the obj subfolder.
        /// </summary>
        private void AppendAdditionalRefsAndDocs(DotNetProjectBox projBox)
        {
            RestoreProjectReferences(projBox);

            if (projBox.Properties.TryGetValue("Configuration", out var configuration))
            {
                AppendXamlGeneratedFiles(projBox, configuration);
            }
        }

        /// <summary>
        /// Adds references from MSBuild Reference, COMReference and _ExplicitReference items. Items
        /// with a path or HintPath become file paths relative to the project directory; existing
        /// files are loaded, honoring EmbedInteropTypes. Existing PE references with the same file
        /// name inherit that flag, and new ones are added only if no existing PE reference shares
        /// their file name.
        /// </summary>
        private void RestoreProjectReferences(DotNetProjectBox projectBox)
        {
            var project = projectBox.Project;
            var projFilePath = project.FilePath;
            if (!File.Exists(projFilePath))
                return;

            var projPath = Path.GetDirectoryName(projFilePath);

            var fileReferences = projectBox.EvalProject.Items.Where(item =>
                item.ItemType == "Reference" || item.ItemType == "COMReference" || item.ItemType == "_ExplicitReference");

            var filePaths = new List<Tuple<string, ProjectItem>>();
            var resolvedAssemblyNames = new List<string>();
            
            foreach (var item in fileReferences)
            {
                // Example: Include "..\lib\Foo.dll" contains a separator and is used directly;
                // Include "Foo" with HintPath "lib\Foo.dll" uses the HintPath; both are expanded
                // against the evaluated project.
                var hasPathInString = item.EvaluatedInclude.Any(ch => ch.Equals('\\') || ch.Equals('/'));

                var hintPath = item.Metadata.Where(metaItem => metaItem.Name == "HintPath");

                if (hintPath.Any() || hasPathInString)
                {
                    var setPath = MSBuildUtils.ExpandValue(hasPathInString
                        ? item.EvaluatedInclude
                        : hintPath.First().EvaluatedValue, projectBox.EvalProject);

                    filePaths.Add(new Tuple<string, ProjectItem>(
                        Path.IsPathRooted(setPath) ? setPath : Path.Combine(projPath, setPath),
                        item));

                    continue;
                }

                var assemblyReference = string.Empty;
                
                if (string.IsNullOrWhiteSpace(assemblyReference))
                    assemblyReference = FindAssemblyLocation(item.EvaluatedInclude, resolvedAssemblyNames);

                if (!string.IsNullOrWhiteSpace(assemblyReference))
                    filePaths.Add(new Tuple<string, ProjectItem>(assemblyReference, item));
            }

            var evalReferences = new List<PortableExecutableReference>();
            foreach (var pair in filePaths.Where(pair => File.Exists(pair.Item1)))
            {
                try
                {
                    // Any failure to load a file as a reference is swallowed and that file is
                    // skipped.
                    var reference = MetadataReference.CreateFromFile(new FileInfo(pair.Item1).FullName);
                    if (MSBuildUtils.ConvertParameterValue(pair.Item2?.Metadata
                            .FirstOrDefault(mtd => mtd.Name == "EmbedInteropTypes")
                            .ExpandValue(projectBox.EvalProject)))
                    {
                        reference = reference.WithEmbedInteropTypes(true);
                    }

                    evalReferences.Add(reference);
                }
                catch (Exception)
                {
                }
            }

            var mfrefs = project.MetadataReferences.ToList();
            var currentPeReferences = mfrefs
                .Where(currentReference => currentReference is PortableExecutableReference)
                .Select(currentReference => currentReference as PortableExecutableReference);
            // Matching is by file name only, so "C:\a\Foo.dll" and "D:\b\Foo.dll" count as the
            // same reference here.
            mfrefs = mfrefs.Select(curRef =>
            {
                if (curRef is PortableExecutableReference)
                {
                    var evalRef = evalReferences.FirstOrDefault(eval => string.Equals(Path.GetFileName(eval.FilePath),
                        Path.GetFileName(((PortableExecutableReference) curRef).FilePath),
                        EnvironmentUtils.OSDependentPathComparisonOption));
                    if (evalRef != null)
                    {
                        if (evalRef.Properties.EmbedInteropTypes)
                            curRef = curRef.WithEmbedInteropTypes(true);
                    }
                }
                return curRef;
            }).ToList();

            // Final order is resolved .NET Core project references, then the existing references,
            // then new ones; Distinct removes repeats before the list replaces the project's
            // references.
            var resolvedNETCoreProjectReferences = NETCoreProjectReferencesResolver.GetResolvedReferences(projectBox);
            var newMetadataReferences = new List<MetadataReference>();
            newMetadataReferences.AddRange(resolvedNETCoreProjectReferences);
            newMetadataReferences.AddRange(mfrefs);
            newMetadataReferences.AddRange(evalReferences.Where(evalReference => !currentPeReferences.Any(currentPeReference => string.Equals(Path.GetFileName(currentPeReference.FilePath), Path.GetFileName(evalReference.FilePath),
                                              EnvironmentUtils.OSDependentPathComparisonOption))));
            projectBox.Project = project.WithMetadataReferences(newMetadataReferences.Distinct());
        }

        private string FindAssemblyLocation(string partialName,
            IEnumerable<string> foldersToFindAssembly)
        {
            // optimization: early exit
            if (partialName == null || foldersToFindAssembly == null || !foldersToFindAssembly.Any())
                return null;

            AssemblyName parsedName;

            try
            {
                parsedName = new AssemblyName(partialName);
            }
            catch (Exception)
            {
                return null;
            }

            // optimization: early exit
            if (string.IsNullOrEmpty(parsedName.Name))
                return null;

            foreach (var folder in foldersToFindAssembly)
            {
                foreach (var extension in _assemblyExtensions)
                {
                    var path = Path.Combine(folder, parsedName.Name) + extension;
                    if (File.Exists(path))
                    {
                        try
                        {
                            // A file that cannot be read as an assembly is skipped and the search
                            // goes on.
                            var asmName = AssemblyName.GetAssemblyName(path);
                            if (asmName.Version == null || parsedName.Version == null || asmName.Version >= parsedName.Version)
                            {
                                return path;
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Adds generated XAML code-behind files from obj\&lt;Configuration&gt; that the project
        /// does not already contain. A file is added only when its base name without composite
        /// extension matches some project document and no project document is equivalent under the
        /// XAML comparer. Distinct keeps the first file per base name, and ".g.cs" files are listed
        /// before ".g.i.cs" ones.
        /// </summary>
        private void AppendXamlGeneratedFiles(DotNetProjectBox projectBox, string configuration)
        {
            var project = projectBox.Project;
            var projFilePath = project.FilePath;
            
            var projPath = Path.Combine(Path.GetDirectoryName(projFilePath), "obj", configuration);
            if (!File.Exists(projFilePath) || !Directory.Exists(projPath))
                return;

            var projectDocs = project.Documents.Where(doc => doc.FilePath != null).Select(doc => doc.FilePath);

            try
            {
                var xamlGeneratedFiles = new List<string>();
                xamlGeneratedFiles.AddRange(Directory.GetFiles(projPath, "*.g.cs", SearchOption.AllDirectories));
                xamlGeneratedFiles.AddRange(Directory.GetFiles(projPath, "*.g.i.cs", SearchOption.AllDirectories));
                var comparer = new XamlGeneratedFileNamesComparer();

                foreach (var generated in xamlGeneratedFiles.Distinct(comparer).Where(generated =>
                             !projectDocs.Any(doc =>
                                 string.Equals(generated.NormalizePath(), doc.NormalizePath(),
                                     EnvironmentUtils.OSDependentPathComparisonOption)) &&
                             projectDocs.Any(doc =>
                                 string.Equals(doc.GetFilenameWithoutCompositeExtension(),
                                     generated.GetFilenameWithoutCompositeExtension(),
                                     EnvironmentUtils.OSDependentPathComparisonOption)) &&
                             !projectDocs.Any(doc => comparer.Equals(doc, generated))))
                {
                    var newXamlSource = File.ReadAllText(generated);
                    // AddDocument returns a new document in a new project, so the local project is
                    // advanced each time and stored on the box at the end.
                    var newDoc = project.AddDocument(Path.GetFileName(generated), newXamlSource, null, generated);
                    if (newDoc != null)
                        project = newDoc.Project;
                }

                projectBox.Project = project;
            }
            catch (IOException)
            {
                projectBox.Project = project;
            }
        }

        /// <summary>
        /// Two paths are equal when their base names without composite extension match and both
        /// end, case-sensitively, in ".g.cs" or ".g.i.cs". The hash uses only the base name, which
        /// stays consistent with Equals.
        /// </summary>
        private class XamlGeneratedFileNamesComparer : IEqualityComparer<string>
        {
            public bool Equals(string x, string y)
            {
                return x.GetFilenameWithoutCompositeExtension() == y.GetFilenameWithoutCompositeExtension() &&
                       (x.EndsWith(".g.cs") || x.EndsWith(".g.i.cs")) &&
                       (y.EndsWith(".g.cs") || y.EndsWith(".g.i.cs"));
            }

            public int GetHashCode(string obj)
            {
                return obj.GetFilenameWithoutCompositeExtension().GetHashCode();
            }
        }

        /// <summary>
        /// Adds the project's obj\&lt;Configuration&gt; directory to the key-file search paths of a
        /// desktop strong-name provider. The current paths are read through the private
        /// "_keyFileSearchPaths" field; the options come back unchanged when the provider is of
        /// another type, Configuration is missing, or the field is absent or not an ImmutableArray
        /// of strings.
        /// </summary>
        private CompilationOptions ModifyCompilationOptions(CompilationOptions compilationOptions,
            DotNetProjectBox box)
        {
            if (!(compilationOptions.StrongNameProvider is DesktopStrongNameProvider))
                return compilationOptions;

            if (!box.Properties.TryGetValue("Configuration", out var configuration))
            {
                return compilationOptions;
            }

            var keyFileSearchPathsField = typeof(DesktopStrongNameProvider).GetField("_keyFileSearchPaths",
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField);
            if (keyFileSearchPathsField == null)
                return compilationOptions;

            var value = keyFileSearchPathsField.GetValue(compilationOptions.StrongNameProvider);
            if (!(value is ImmutableArray<string>))
                return compilationOptions;

            var keyFileSearchPaths = ((ImmutableArray<string>) value).ToList();
            keyFileSearchPaths.Add(Path.Combine(Path.GetDirectoryName(box.Project.FilePath), "obj", configuration));

            return compilationOptions.WithStrongNameProvider(new DesktopStrongNameProvider(
                ImmutableArray.ToImmutableArray(keyFileSearchPaths)));
        }

        /// <summary>
        /// Rebuilds C# parse options with excluded defines removed, extra defines appended and one
        /// fixed symbol added. Only language version, documentation mode, kind and symbols are
        /// carried into the new options; non-C# options pass through unchanged.
        /// </summary>
        private Microsoft.CodeAnalysis.ParseOptions ModifyParseOptions(Microsoft.CodeAnalysis.ParseOptions parseOptions)
        {
            if (parseOptions is not Microsoft.CodeAnalysis.CSharp.CSharpParseOptions options)
                return parseOptions;

            var builder = ImmutableArray.CreateBuilder<string>();
            builder.AddRange(options.PreprocessorSymbolNames.Except(AnalyzerOptions.DefinesToExclude)
                .Concat(AnalyzerOptions.DefinesToAppend));
            builder.Add("PVS_STUDIO");

            return new Microsoft.CodeAnalysis.CSharp.CSharpParseOptions(options.LanguageVersion,
                options.DocumentationMode, options.Kind, builder.ToImmutable());
        }

        /// <summary>
        /// Collects every class type in the assembly of IRule that implements it; a reflection
        /// failure is logged and yields an empty list.
        /// </summary>
        private IEnumerable<Type> CreateAllRules()
        {
            try
            {
                return typeof(IRule).Assembly.GetTypes().Where(t => t.IsClass && typeof(IRule).IsAssignableFrom(t));
            }
            catch (Exception ex)
            {
                _evaluationErrorLogger.LogError(ex);
            }

            return new List<Type>();
        }

        /// <summary>
        /// Selects errors that are not warnings promoted to errors. A NullReferenceException raised
        /// while diagnostics are enumerated, wrapped in an AggregateException, is logged instead of
        /// propagating.
        /// </summary>
        private void LogCompilationErrors(AnalyzerOptions options, IEnumerable<Diagnostic> diagnostics,
            string projectName, bool displayV051 = true)
        {
            try{
                LogDiagnostics(options, diagnostics, diag => diag.ToString(),
                    diag => diag.Severity == DiagnosticSeverity.Error && !diag.IsWarningAsError, projectName,
                    displayV051);
            } catch (AggregateException ex) when (ex.AnyOfInnerExceptions<NullReferenceException>())
            {
                _evaluationErrorLogger.LogErrorToTempDirectory(ex, true, $"Compilation errors could not be obtained from the compilation object for the '{projectName}' project.");
            }
        }

        /// <summary>
        /// Selects workspace Failure diagnostics; the null project name and the non-Diagnostic type
        /// keep V051 from being raised here.
        /// </summary>
        private void LogProjectErrors(AnalyzerOptions options, IEnumerable<WorkspaceDiagnostic> workspaceDiags)
        {
            LogDiagnostics(options, workspaceDiags, diag => diag.Message,
                diag => diag.Kind == WorkspaceDiagnosticKind.Failure, null);
        }

        /// <summary>
        /// Does nothing when V051 is inactive in the merged config or nothing is selected.
        /// Otherwise V051 is raised when allowed, a project name is given, the items are Roslyn
        /// diagnostics, at least one lies outside Razor and axaml.cs files, and not all are
        /// suppressed. With LogCompilerErrors set, the messages are also written to the error file
        /// or, if that fails, to the log.
        /// </summary>
        private void LogDiagnostics<T>(AnalyzerOptions options, IEnumerable<T> diagnostics,
            Func<T, string> msgCreator,
            Func<T, bool> selector, string projectName, bool displayV051 = true)
        {
            var config = options.GetAllMergedRulesConfigs();

            var isV051RuleDisabled = config.GetRulesActivationStates().Where(asi => !asi.IsActive)
                .Any(asi => asi.RuleCode == "V051");

            var errors = diagnostics.Where(selector);

            if (!isV051RuleDisabled && errors.Any())
            {
                // The cast yields null for workspace diagnostics, which skips the V051 branch.
                var codeAnalysisCompilationDiagnostics = errors as IEnumerable<Diagnostic>;

                if ((displayV051 && !string.IsNullOrWhiteSpace(projectName)) &&
                    codeAnalysisCompilationDiagnostics != null &&
                    codeAnalysisCompilationDiagnostics.Any(diag => !PathUtils.IsRazorFile(diag.Location.SourceTree?.FilePath) && 
                                                                   diag.Location.SourceTree?.FilePath.EndsWith("axaml.cs") != true) &&
                    !AreAllCompilationErrorsSuppressed(errors as IEnumerable<Diagnostic>, config, projectName))
                {
                    AnalysisResults.AppendSolutionError(
                        3u,
                        "V051",
                        string.Format(AnalyzerResources.V051Message, projectName),
                        projectName,
                        "",
                        AnalyzerType.StaticAnalysis);
                }

                if (options.LogCompilerErrors)
                {
                    var projNameStrBeginning = string.IsNullOrEmpty(projectName)
                        ? "Compilation errors for workspace"
                        : "Compilation errors for project: " + projectName;

                    // Example: three errors for project "App" give the header "Compilation errors
                    // for project: App (3)", the three messages and a trailing newline entry; the
                    // count is taken before the header is inserted.
                    var callingExceptionsList = errors.Select(diag => msgCreator.Invoke(diag)).ToList();
                    callingExceptionsList.Insert(0,
                        $"{projNameStrBeginning} ({callingExceptionsList.Count})");
                    callingExceptionsList.Add(Environment.NewLine);

                    lock (_compilationErrorsLogger)
                    {
                        if (_compilationErrorsLogger.TryLogMessageToFile(String.Join(Environment.NewLine, callingExceptionsList), out _))
                            EVBENORLogger.LogUniqueError("Projects compilation errors is saved to file: '" + _compilationErrorsLogger.GetLogFilePath() + "'");
                        else
                            EVBENORLogger.LogErrors(callingExceptionsList);
                    }
                }
            }
        }

        /// <summary>
        /// True when the diagnostic message contains any of the given names, for example a message
        /// containing "System.Int32" with that name in the list; an empty or whitespace message
        /// never matches.
        /// </summary>
        internal static bool DiagnosticSelector(Diagnostic diagnostic, IEnumerable<string> typeNames)
        {
            var message = diagnostic.GetMessage();

            if (string.IsNullOrWhiteSpace(message)) return false;

            return typeNames.Any(message.Contains);
        }

        /// <summary>
        /// Only suppression items for V051 are considered; every diagnostic must be matched by at
        /// least one of them.
        /// </summary>
        private bool AreAllCompilationErrorsSuppressed(IEnumerable<Diagnostic> compilationDiagnostics, EVBENORRulesConfig config, string projectName)
        {
            var suppressedCompilationErrorsItems = config.GetSuppressedCompilationErrorsItems().Where(item => 
                item.RuleCode == "V051");
            return compilationDiagnostics.All(diagnostic => SuppressionWasApplied(diagnostic, suppressedCompilationErrorsItems, projectName));
        }

        /// <summary>
        /// Warns once per message when the chosen framework is of type NET at version 11.0 or
        /// above.
        /// </summary>
        private void WarnNETSdkIsNotSupportedIfNecessary(DotNetProjectBox pBox)
        {
            if (pBox.TargetFramework.Type == TargetFrameworkType.NET &&
                pBox.TargetFramework.Version >= TargetFrameworkVersion.Parse(TargetFrameworkType.NET, "11.0"))
            {
                _evaluationErrorLogger.LogUniqueError(string.Format(AnalyzerResources.NetSdkVersionNotSupportedMessage,
                    pBox.Name, pBox.TargetFramework.Raw));
            }
        }

        /// <summary>
        /// Returns true when some suppression item matches the diagnostic. A missing ProjectName,
        /// ErrorCode or Message key matches anything; a present one must equal the project name,
        /// the diagnostic Id, or the message exactly or as a wildcard mask. Example: an item
        /// holding only ErrorCode "CS0246" suppresses every CS0246 in every project.
        /// </summary>
        internal static bool SuppressionWasApplied(Diagnostic diagnostic, IEnumerable<SuppressedParsingErrorsItem> suppressedCompilationErrorsItems, string projectName)
        {
            foreach (var item in suppressedCompilationErrorsItems)
            {
                bool projectIsProvided = false;
                bool diagnosticCodeIsProvided = false;
                bool messageIsProvided = false;
                
                if (!item.SuppressionInfo.TryGetValue("ProjectName", out var projNameInfo))
                    projectIsProvided = true;

                if (!item.SuppressionInfo.TryGetValue("ErrorCode", out var diagnosticCode))
                    diagnosticCodeIsProvided = true;

                if (!item.SuppressionInfo.TryGetValue("Message", out var message))
                    messageIsProvided = true;

                if (!projectIsProvided && projNameInfo == projectName)
                    projectIsProvided = true;

                if (!diagnosticCodeIsProvided && diagnosticCode == diagnostic.Id)
                    diagnosticCodeIsProvided = true;

                if (!messageIsProvided)
                {
                    var mes = diagnostic.GetMessage();

                    if (message == mes || WildcardMatch(mes, message))
                        messageIsProvided = true;
                }

                if (projectIsProvided && diagnosticCodeIsProvided && messageIsProvided)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Escapes the mask, then turns "*" into any run and "?" into one character, anchored at
        /// both ends; for example "Type * missing" matches "Type Foo missing". The match is
        /// case-sensitive.
        /// </summary>
        internal static bool WildcardMatch(string input, string mask)
        {
            var tempRegex = "^" + Regex.Escape(mask).Replace("\\*", ".*").Replace("\\?", ".") + "$";

            return Regex.IsMatch(input, tempRegex);
        }

        /// <summary>
        /// Walks project references breadth-first: the list grows while the index loop runs, so
        /// references of newly added boxes are visited too. Each path is visited once per call, and
        /// ParseProject's cache prevents reloading across calls. Referenced projects may be of any
        /// project type, and their run states are OR-combined into runState.
        /// </summary>
        private IEnumerable<DotNetProjectBox> AppendReferencedProjects(DotNetProjectBox project,
            SolutionConfigurationInSolution solutionConfigurationInSolution,
            ConcurrentDictionary<string, IEnumerable<DotNetProjectBox>> projectsForProcessing, string solutionPath,
            object locker, out AnalysisRunState runState, bool needUseSlnInfo = true,
            bool isProjectForAnalysis = false)
        {
            var projectBoxList = new List<DotNetProjectBox>
            {
                project
            };

            var separateState = new List<AnalysisRunState>();

            var walkedProject = new HashSet<string>(EnvironmentUtils.OSDependentPathComparer);

            for (var i = 0; i < projectBoxList.Count; ++i)
            {
                var projBox = projectBoxList[i];
                foreach (ProjectReference item in projBox.Project.ProjectReferences)
                {
                    if (item != null)
                    {
                        var refProj = projBox.Project.Solution.GetProject(item.ProjectId);
                        // References whose project has no path are skipped.
                        var normalizeProjectReference = PathUtils.NormalizePath(refProj.FilePath) ?? string.Empty;
                        
                        if (!string.IsNullOrEmpty(normalizeProjectReference) && walkedProject.Add(normalizeProjectReference))
                        {
                            IEnumerable<DotNetProjectBox> result;
                            AnalysisRunState resState;
                            ProjectInSolution currProjInSol = null;

                            if (needUseSlnInfo)
                            {
                                currProjInSol = SolutionParser.GetProjectInSolution(SolutionFile, refProj.FilePath);
                            }

                            // When the referenced project is not in the solution, or solution data
                            // is not used, it is parsed on its own; configuration and platform
                            // come from the options only when solution data is not used.
                            if (currProjInSol is null)
                            {
                                // project not in solution
                                string targetConfiguration = null;
                                string targetPlatform = null;
                                if (!needUseSlnInfo)
                                {
                                    targetConfiguration = AnalyzerOptions.TargetConfiguration;
                                    targetPlatform = AnalyzerOptions.TargetPlatform;
                                }
                                result = ParseProjectWithoutSolution(refProj.FilePath, refProj.Name, solutionPath,
                                    projectsForProcessing, locker, out resState, true, isProjectForAnalysis, needUseSlnInfo, targetConfiguration, targetPlatform);
                            }
                            else
                                result = ParseProjectInSolution(currProjInSol, solutionConfigurationInSolution,
                                    solutionPath,
                                    projectsForProcessing, locker, out resState, true, isProjectForAnalysis);

                            separateState.Add(resState);
                            if (result != null)
                                projectBoxList.AddRange(result);
                        }
                    }
                }
            }

            runState = separateState.Aggregate(AnalysisRunState.Success,
                (accumulated, next) => accumulated | next);

            return projectBoxList;
        }

        /// <summary>
        /// Returns the box whose framework equals the resolver's choice, preferring the given
        /// framework when one is passed; First throws if no box carries exactly that framework.
        /// </summary>
        private static DotNetProjectBox SelectProjectBoxForAnalysisByTF(
            IEnumerable<DotNetProjectBox> pBoxes,
            TargetFrameworkInfo? preferredTF = null)
        {
            var resolvedTF = TargetFrameworkResolver.ResolveTargetFramework(pBoxes.Select(pBox => pBox.TargetFramework), preferredTF);

            return pBoxes.First(pBox => pBox.TargetFramework.Equals(resolvedTF));
        }

        /// <summary>
        /// Holds normalized full paths of Compile items whose AutoGen metadata expands to exactly
        /// "True"; relative includes are resolved against the item's own project directory.
        /// </summary>
        private static ISet<string> CreateAutogenCompileItemsCache(DotNetProjectBox projectBox)
        {
            return new HashSet<string>(
                projectBox.CompileItems
                .Where(item => item.Metadata.Any(md => md.Name.Equals("AutoGen") && md.ExpandValue(projectBox.EvalProject).Equals("True")))
                .Select(item => Path.IsPathRooted(item.EvaluatedInclude) ? item.EvaluatedInclude : Path.Combine(item.Project.DirectoryPath, item.EvaluatedInclude))
                .Select(path => PathUtils.NormalizePath(path)), EnvironmentUtils.OSDependentPathComparer);
        }

        /// <summary>
        /// Compares dictionaries by content. The hash XORs the hash of each key and value joined,
        /// so insertion order does not change it; for example {A=1, B=2} and {B=2, A=1} hash alike.
        /// </summary>
        private class DictionaryContentComparer : IEqualityComparer<IDictionary<string, string>>
        {
            public bool Equals(IDictionary<string, string> x, IDictionary<string, string> y)
            {
                return x.EqualsByContent(y);
            }

            public int GetHashCode(IDictionary<string, string> obj)
            {
                var result = 0;
                foreach(var pair in obj)
                {
                    result ^= (pair.Key + pair.Value).GetHashCode();
                }
                return result;
            }
        }

        /// <summary>
        /// Identifies one loaded instance by project path, compared with the OS-dependent rule, and
        /// target framework, so a multi-targeted project gets one ProjectInfo per framework.
        /// </summary>
        private sealed class ProjectInfoIdentity
        {
            public string Path { get; }
            public TargetFrameworkInfo TargetFramework { get; }
            public ProjectInfoIdentity(string path, TargetFrameworkInfo tf)
            {
                Path = path;
                TargetFramework = tf;
            }

            public override bool Equals(object obj) => Equals(obj as ProjectInfoIdentity);
            public bool Equals(ProjectInfoIdentity obj)
            {
                if (obj == null ) return false;
                if (ReferenceEquals(this, obj)) return true;

                return string.Equals(Path, obj.Path, EnvironmentUtils.OSDependentPathComparisonOption) &&
                    TargetFramework.Equals(obj.TargetFramework);
            }
            public override int GetHashCode() => EnvironmentUtils.OSDependentPathComparer.GetHashCode(Path) ^ TargetFramework.GetHashCode();
        }
        private sealed class ProjectInfoIdentityEqualityComparer : IEqualityComparer<ProjectInfoIdentity>
        {
            /// <summary>
            /// A null first argument never equals anything, not even another null.
            /// </summary>
            public bool Equals(ProjectInfoIdentity x, ProjectInfoIdentity y) => x?.Equals(y) ?? false;
            public int GetHashCode(ProjectInfoIdentity obj)
            {
                if (obj == null) return 0;
                return obj.GetHashCode();
            }
        }
    }
}
