/*
 * Loads MSBuild projects through a shared ProjectCollection into EvaluationProjectBox objects.
 * Projects come either from a solution, using each project's configuration mapping, or from bare
 * project paths with a default configuration and platform. Both entry points start one task per
 * project on the caller's TaskFactory, wait for all of them, and combine the per-project
 * AnalysisRunState values with bitwise OR, so a failure flag from any project survives. Solution
 * loading first gathers boxes in a concurrent dictionary and then copies them into the list behind
 * ProjectsBoxes in solution order. The path without a solution adds to that list directly under a
 * lock, and load failures are logged rather than thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Exceptions;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Cpp;
using BelraVex.ObmeRix.CommonTypes;
using System.Threading;
using System.Threading.Tasks;
using SolutionFile = BelraVex.ObmeRix.Analyzer.SolutionFile;

namespace BelraVex.ObmeRix
{
    internal class EvaluationProjectParser : IProjectParser
    {
        private ApplicationSettings Settings { get; }
        private AnalyzerOptions AnalyzerOptions { get; set; }
        private CancellationToken CancellationToken { get; }
        /// <summary>
        /// Returns the live list, not a snapshot.
        /// </summary>
        public IReadOnlyCollection<IProjectBox> ProjectsBoxes => _projects;
        private ProgressReporter ProgressReporter { get; }

        private ProjectCollection ProjectCollection { get; }
        
        /// <summary>
        /// Written concurrently by OpenProjectFromSolution and keyed by EvaluationProjectBox.Path
        /// with the default ordinal comparer; OpenProjectsFromSolution matches entries with
        /// PathUtils.ComparePaths instead of indexing by key.
        /// </summary>
        private readonly ConcurrentDictionary<string, IProjectBox> _projectsDictionary =
            new ConcurrentDictionary<string, IProjectBox>();
        private readonly List<IProjectBox> _projects =
            [];
        private readonly IErrorLogger _evaluationErrorLogger;

        /// <summary>
        /// Receives every non-folder .vcxproj or .csproj path from the solution, including projects
        /// that later fail to load or are excluded from the build.
        /// </summary>
        public List<string> PathsToProjectsOfSolution { get; } = [];
        private SolutionFile SolutionFile { get; }

        internal EvaluationProjectParser(
            AnalyzerOptions analyzerOptions,
            ApplicationSettings settings,
            CancellationToken cancellationToken,
            ProgressReporter progressReporter,
            ProjectCollection projectCollection,
            IErrorLogger evaluationErrorLogger,
            SolutionFile solutionFile = null)
        {
            Settings = settings;
            AnalyzerOptions = analyzerOptions;
            CancellationToken = cancellationToken;
            ProgressReporter = progressReporter;
            ProjectCollection = projectCollection;
            SolutionFile = solutionFile;
            _evaluationErrorLogger = evaluationErrorLogger;
        }

        /// <summary>
        /// Only the ProjectInSolution of each map value is used here; the file lists are ignored.
        /// </summary>
        public AnalysisRunState OpenProjectsFromSolution(SolutionConfigurationInSolution solutionConfigurationInSolution,
             Dictionary<string, Tuple<ProjectInSolution, IEnumerable<string>>> projectsAndFilesToAnalyze, string solutionPath, TaskFactory taskFactory) {

            AnalysisRunState analysisRunState = AnalysisRunState.Success;
            var projectsToAnalyze = projectsAndFilesToAnalyze.Select(s => s.Value.Item1).Where(p => {
                string fileExtention = Path.GetExtension(p.AbsolutePath);
                return fileExtention != null &&
                       (fileExtention.Equals(".vcxproj", StringComparison.OrdinalIgnoreCase) ||
                        fileExtention.Equals(".csproj", StringComparison.OrdinalIgnoreCase));
            }).ToList();
            
            // With nothing to open, the method returns Success and leaves
            // PathsToProjectsOfSolution unchanged.
            if (projectsToAnalyze.Count == 0) {
                return analysisRunState;
            }

            int i = 0;
            var projectsTobeAnalysed =
                projectsToAnalyze.Where(p => p.ProjectType != SolutionProjectType.SolutionFolder).ToList();
            Task[] taskArray = new Task[projectsTobeAnalysed.Count];
            ConcurrentBag<AnalysisRunState> projectRunStates = [];
            // Requires the constructor to have received a SolutionFile. The solution directory
            // gets a trailing separator, so C:\src\app.sln gives C:\src\. The states go into a
            // ConcurrentBag because the tasks finish in any order.
            foreach (var project in projectsTobeAnalysed) {
                PathsToProjectsOfSolution.Add(project.AbsolutePath);
                taskArray[i++] = taskFactory.StartNew(() =>
                    projectRunStates.Add(OpenProjectFromSolution(solutionConfigurationInSolution, project,
                        Path.GetDirectoryName(solutionPath) + Path.DirectorySeparatorChar, SolutionFile.SolutionName)));
            }

            try {
                Task.WaitAll(taskArray);
            } catch (AggregateException e) when (e.Flatten().InnerExceptions.All(inner => inner is OperationCanceledException)) {
                // The empty continuation lets every task settle without rethrowing. The states
                // gathered so far are then returned, and _projects is not filled. An exception
                // that is not a cancellation propagates to the caller.
                Task.WhenAll(taskArray).ContinueWith(_ => { }).Wait();
                return projectRunStates.Aggregate(AnalysisRunState.Success, (accumulated, next) => accumulated | next);
            }

            // Walks projectsTobeAnalysed so that _projects follows solution order. A project that
            // was skipped, excluded or failed has no dictionary entry and is left out, and each
            // lookup scans the whole dictionary.
            foreach (var projectBox in projectsTobeAnalysed.Select(project => _projectsDictionary.FirstOrDefault(p => PathUtils.ComparePaths(p.Key, project.AbsolutePath)).Value).Where(projectBox => projectBox != null)) {
                _projects.Add(projectBox);
            }

            return projectRunStates.Aggregate(AnalysisRunState.Success, (accumulated, next) => accumulated | next);
        }

        public AnalysisRunState OpenProjectsWithoutSolution(IDictionary<string, IEnumerable<string>> projectsToFilesMap, TaskFactory taskFactory) {
           
            // The map is replaced by the filtered result before taskArray is sized, so the array
            // length matches the number of tasks started.
            projectsToFilesMap = Utils.FilterProjectsToFilesMap(projectsToFilesMap, ".vcxproj");
            int k = 0;
            Task[] taskArray = new Task[projectsToFilesMap.Count];
            ConcurrentBag<AnalysisRunState> projectRunStates = [];
            foreach (var kvp in projectsToFilesMap) {
                // Only the project path is passed, and OpenProject adds the box to _projects
                // itself.
                taskArray[k++] = taskFactory.StartNew(() =>
                    projectRunStates.Add(OpenProject(kvp.Key)));  
            }
            
            // Unlike the solution path, an AggregateException here propagates even when it holds
            // only cancellations.
            Task.WaitAll(taskArray);
            // OpenProject adds to _projects under a lock, because these tasks run in parallel.
            return projectRunStates.Aggregate(AnalysisRunState.Success, (aggregated, next) => aggregated | next);
        }

        /// <summary>
        /// Without a solution, the configuration defaults to Debug and the platform to Win32 (AnyCPU
        /// for a .csproj); spaces are removed from the platform name.
        /// </summary>
        public AnalysisRunState OpenProject(string filePath, IDictionary<string, IEnumerable<string>> projectsToFilesMap = null) {
            AnalysisRunState analysisRunState = AnalysisRunState.Success;
            // When cancellation has been requested, the method returns Success without opening
            // anything.
            if (CancellationToken.IsCancellationRequested) {
                return analysisRunState;
            }
            // For example, with no TargetPlatform and the path app.csproj, the platform is AnyCPU,
            // and a TargetPlatform of "Any CPU" becomes "AnyCPU". The solution directory and
            // solution name are passed empty.
            var globalProperties = Utils.GetGlobalProperties(
                AnalyzerOptions.TargetConfiguration ?? "Debug",
                AnalyzerOptions.TargetPlatform?.Replace(" ", "") ?? (IsCSharpProject(filePath) ? "AnyCPU" : "Win32"),
                "",
                "",
                "",
                AnalyzerOptions.MSBuildProperties);

            // AnalyzerOptions is reassigned by tasks running in parallel, so this read and write
            // share the lock that guards _projects.
            lock (_projects) {
                AnalyzerOptions = AnalyzerOptions.WithGlobalPVSRulesConfigs();
            }
            try {      
                var evaluationProjectBox = CreateEvaluationProjectBox(filePath, globalProperties);
                lock (_projects) {
                    _projects.Add(evaluationProjectBox);
                }
            } catch (Exception ex) {
                // True for exception types other than the listed IO, project-file, VC targets
                // path, access and ObmeRixException types; the logger receives it.
                bool hasCommonSDKString = ex is not (IOException or InvalidProjectFileException or InvalidVCTargetsPathException or UnauthorizedAccessException or ObmeRixException);
                // Exceptions recognized as an unsupported SDK are not logged but still produce
                // GeneralException.
                if (!NETCoreEvaluationEnvironment.IsUnsupportedSDKEvaluationException(ex, out string msg)) {
                    _evaluationErrorLogger.LogErrorToTempDirectory(ex, hasCommonSDKString, string.Format(CppAnalyzerResources.ErrorMessageOpeningProject, filePath));
                }
                analysisRunState = AnalysisRunState.GeneralException;
            }

            return analysisRunState;
        }

        private AnalysisRunState OpenProjectFromSolution(SolutionConfigurationInSolution solutionConfigurationInSolution,
            ProjectInSolution project, string solutionDirectory, string solutionName = "") {
           
            // A null box (cancelled, missing file, unmatched configuration, excluded from build or
            // failed load) is not stored, but its run state is still returned.
            var evaluationProjectBox = ParseProjectInSolution(project, solutionConfigurationInSolution,
                solutionDirectory, out var analysisRunState, solutionName);
            if (evaluationProjectBox != null) {
                // Indexer assignment overwrites, so two entries that resolve to the same Path keep
                // whichever finishes last.
                _projectsDictionary[evaluationProjectBox.Path] = evaluationProjectBox;
            }
            return analysisRunState;
        }

        private EvaluationProjectBox ParseProjectInSolution(ProjectInSolution projectInSolution, SolutionConfigurationInSolution solutionConfigurationInSolution,
            string solutionDirectory, out AnalysisRunState runState, string solutionName = "") {
            
            runState = AnalysisRunState.Success;
            if (CancellationToken.IsCancellationRequested) {
                return null;
            }
            // The normalized path is used only for the existence check and the log message;
            // project creation below receives the raw AbsolutePath.
            string projectPath = PathUtils.NormalizePath(projectInSolution.AbsolutePath);
            // A missing file is logged but returns Success, not GeneralException.
            if (String.IsNullOrWhiteSpace(projectPath) || !File.Exists(projectPath)) {
                _evaluationErrorLogger.LogError(CppAnalyzerResources.CannotOpenProject, [projectPath]);
                return null;
            }
            // The configuration key must equal the solution configuration's FullName exactly and
            // case-sensitively, for example "Debug|x64".
            var rightProject = projectInSolution.ProjectConfigurations
                .FirstOrDefault(t => t.Key == solutionConfigurationInSolution.FullName).Value;
            if (rightProject is null) {
                _evaluationErrorLogger.LogError(CppAnalyzerResources.PlatformConfigNotFoundInSolution,
                    [solutionConfigurationInSolution.FullName, projectInSolution.ProjectName]);
                return null;
            }
            // A project excluded from the build in this configuration returns null with Success
            // and is not logged.
            if (!rightProject.IncludeInBuild) {
                return null;
            }
            // The project's own mapped configuration and platform are used, which can differ from
            // the solution's names.
            var globalProperties = Utils.GetGlobalProperties(rightProject.ConfigurationName, rightProject.PlatformName, solutionDirectory,
                solutionName, "", AnalyzerOptions.MSBuildProperties);
            try {
                return CreateEvaluationProjectBox(projectInSolution.AbsolutePath, globalProperties);
            } catch (Exception ex) {
                bool hasCommonSDKString = ex is not (IOException or InvalidProjectFileException or InvalidVCTargetsPathException or UnauthorizedAccessException or ObmeRixException);
                // The message names the project by RelativePath, or by ProjectName when
                // RelativePath is blank.
                _evaluationErrorLogger.LogErrorToTempDirectory(ex, hasCommonSDKString, string.Format(CppAnalyzerResources.ErrorMessageOpeningProject,
                    string.IsNullOrWhiteSpace(projectInSolution.RelativePath) ? projectInSolution.ProjectName : projectInSolution.RelativePath));
                runState = AnalysisRunState.GeneralException;
                
                return null;
            }
            finally {
                // This runs after both a successful load and a failed one, but not after the early
                // returns above, so progress counts only projects that reached creation.
                ProgressReporter.OnProjectOpened();
            }
        }

        private static bool IsCSharpProject(string filePath) =>
            string.Equals(Path.GetExtension(filePath), ".csproj", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Creates the project in the shared ProjectCollection and keeps the same global properties
        /// with the box.
        /// </summary>
        private EvaluationProjectBox CreateEvaluationProjectBox(string projectPath,
            Dictionary<string, string> globalProperties) {

            return new EvaluationProjectBox(
                MSBuildUtils.CreateProject(
                    projectPath,
                    globalProperties,
                    ProjectCollection),
                globalProperties);
        }
    }
}
