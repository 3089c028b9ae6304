/*
 * Runs the per-file analysis units of .NET projects on a scheduler that caps how many run at once,
 * optionally narrowing the work to changed files through a per-project dependency cache.
 * AnalyzeProjects creates one task per entry left in each project's Tasks list, and each task runs
 * ExecuteAnalysisUnit, which executes the unit, logs structured events, reports results and
 * records dependencies in the cache. The calling thread polls the tasks every second, pausing or
 * resuming the scheduler to follow the activity token, and writes per-file timings when
 * performance logging is on. Once every task has finished, project-level errors are appended,
 * caches are saved in parallel, and the run state gains GeneralException if any unit failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.CommonTypes.SpecificCompilation;
using LoggingSystem;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// Holds the options, license state and reporting services shared by every analysis task
    /// started from AnalyzeProjects; Dispose releases nothing.
    /// </summary>
    internal class DotNetAnalyzer : IDisposable
    {
        public AnalyzerOptions AnalyzerOptions { get; private set; }
        private string ToolsVersion { get; set; }
        private ApplicationSettings Settings { get; }
        private LicenseInfo LicenseStatus { get; }
        private bool ObfuscateResultsInTrial { get; }
        private ProgressReporter ProgressReporter { get; }
        private readonly IActivityStateToken? _activityStateToken;
        /// <summary>
        /// Selects the mode: ignore the cache, analyze only changed files, or regenerate the cache
        /// with or without running the analysis afterwards.
        /// </summary>
        DependencyCacheMode dependencyCacheMode;

        protected ConcurrentDictionary<string, List<BaseAnalysisUnit>> AnalysisUnitsProjectsMap { get; }

        CancellationToken CancellationToken { get; }

        public DotNetAnalyzer(
            ApplicationSettings settings,
            AnalyzerOptions optionsFromSolutionParser,
            CancellationToken cancellationToken,
            LicenseInfo licenseStatus,
            ProgressReporter progressReporter,
            bool obfuscateResults,
            IActivityStateToken? activityStateToken = null,
            DependencyCacheMode dependencyCacheMode = DependencyCacheMode.NotUseCache)
        {
            AnalyzerOptions = optionsFromSolutionParser;
            Settings = settings;
            CancellationToken = cancellationToken;
            AnalysisUnitsProjectsMap = new ();
            ObfuscateResultsInTrial = obfuscateResults;
            _activityStateToken = activityStateToken;
            this.dependencyCacheMode = dependencyCacheMode;
            ProgressReporter = progressReporter;
            LicenseStatus = licenseStatus;
        }

        /// <summary>
        /// Returns the incoming run state, adding GeneralException when a unit failed, or returns
        /// it unchanged if cancellation was already requested before any task was created.
        /// </summary>
        public AnalysisRunState AnalyzeProjects(IReadOnlyCollection<DotNetProjectBox> csProjectsBoxes, AnalysisRunState analysisRunState, LoggerToFile? analysisTimeAndMemoryLogger = null)
        {
            var language = "C#";
            // The same thread count is checked again at the end to decide whether a warning about
            // too many threads is logged.
            var maxCountOfThreads = AnalyzerOptions.AnalyzerThreadsCount;
            LimitedConcurrencyLevelTaskScheduler limitedConcurrencyLevelTaskScheduler = new (maxCountOfThreads, CancellationToken);
            var taskIndex = 0;
            var dependencyCacheController = new DependencyCacheController(AnalyzerOptions);

            // Sized for every task of every project before any are skipped, then trimmed to
            // taskIndex; for example, projects with 3 and 5 tasks give 8 slots, and if 2 are
            // skipped the array shrinks to 6.
            var analysisDocumentTasks = new Task[csProjectsBoxes.Sum(csProjectBox => csProjectBox.Tasks.Count)];

            if (CancellationToken.IsCancellationRequested)
            {
                return analysisRunState;
            }

            TaskFactory? taskFactory = null;

            // With performance logging on, taskFactory stays null, so every task is built as a
            // CsTimeAndMemoryTrackerTask, which is the only type DumpAnalysisTimeForFinishedTasks
            // reads timings from.
            if (!AnalyzerOptions.LogAnalyzerPerformance)
            {
                taskFactory = new TaskFactory(limitedConcurrencyLevelTaskScheduler);
            }

            // True only when the cache mode is NotUseCache and modified-file tracking is not Off;
            // the value is passed on when each project's cache is created.
            bool useIncrementalAnalysis = dependencyCacheMode == DependencyCacheMode.NotUseCache && AnalyzerOptions.AnalyzeModifiedFilesMode != DependencyCacheTrackingMode.Off;
            var regenarateDependencyCache = dependencyCacheMode == DependencyCacheMode.RegenerateDependencyCacheAndSkipAnalysis || dependencyCacheMode == DependencyCacheMode.RegenerateDependencyCacheAndRunAnalysis;

            ProgressReporter.OnParsingStarted(language);

            foreach (var projectBox in csProjectsBoxes)
            {
                // The cache may be null, which is why later calls on it use the null-conditional
                // operator.
                DependencyCache? dependencyCache = dependencyCacheController.AddDependencyCache(dependencyCacheMode, projectBox, useIncrementalAnalysis);
                List<string> projectWarningFiles = new ();
                // In changed-files mode the project's task list is narrowed to modified files,
                // files that still have warnings, and files the cache has never recorded.
                if (dependencyCacheMode == DependencyCacheMode.AnanlyzeChangedFiles)
                {
                    if (!dependencyCache.TryGetModifiedFiles(out var modifiedFiles, out var projectFilesWarnings))
                    {
                        EVBENORLogger.LogInfo(AnalyzerResources.WarningMessageCouldNotGetModifiedFiles, projectBox.Name);
                    }
                    else
                    {
                        List<string> tasksGuidToAnalysis = new ();
                        // The global path masks and the project's exclude paths from its rule
                        // configs are applied both to the modified files and to the files that
                        // have warnings.
                        var excludedPathMasks = Settings.PathMasks.Concat(AnalyzerOptions.WithProjectPVSRulesConfigs(projectBox)
                            .GetAllMergedRulesConfigs().GetExcludePaths().Select(ep => ep.ExcludePath)).ToArray();
                        var filteredModifiedFiles = modifiedFiles.Where(file => !PathUtilsSpecific.ExcludeFileFromAnalysis(PathUtils.NormalizePath(file), Settings.FileMasks, excludedPathMasks)).ToList();
                        // Kept outside this branch because every document below checks it to set
                        // its containsWarnings flag.
                        projectWarningFiles = projectFilesWarnings.Where(file => !PathUtilsSpecific.ExcludeFileFromAnalysis(PathUtils.NormalizePath(file), Settings.FileMasks, excludedPathMasks)).ToList();
                        tasksGuidToAnalysis.AddRange(filteredModifiedFiles);
                        tasksGuidToAnalysis.AddRange(projectWarningFiles);

                        // Skip events are written only when the logging system is initialized, one
                        // for each task whose path is not in the selected list.
                        if (LoggingSystemManager.Inited())
                        {
                            var filteredFilePaths = tasksGuidToAnalysis.ToHashSet();
                            foreach (var task in projectBox.Tasks)
                            {
                                if (!filteredFilePaths.Contains(task.SourceFilePath))
                                {
                                    LoggingSystemManager.Get().Log(new LogEventBuilder<CsSkippedEvent>(() => new CsSkippedEvent()
                                    {
                                        fileId = LoggingSystemUuidManager.GetUuidFor(task),
                                        skipReason = CsSkippedEvent.SkipReason.AnalyzeChangedFiles.ToString(),
                                    }));
                                }
                            }
                        }

                        var taskToAnalysis = new List<string>(tasksGuidToAnalysis);

                        // Files missing from the list that the cache has no record of are analyzed
                        // as well; for example, with tasks A, B and C, only A modified, and
                        // records for A and B, the list becomes A and C.
                        foreach (var t in projectBox.Tasks.Where(t => !taskToAnalysis.Contains(t.SourceFilePath, EnvironmentUtils.OSDependentPathComparer)))
                        {
                            if (!dependencyCache.HasRecordForFile(t.SourceFilePath))
                            {
                                taskToAnalysis.Add(t.SourceFilePath);
                            }
                        }

                        // Applied to this project alone, using the final list of paths to analyze.
                        SourceFilesFilters filter = new (taskToAnalysis);
                        filter.Filter(new List<DotNetProjectBox>() { projectBox });

                        ProgressReporter.OnMofiedFilesParsing(taskToAnalysis.Count, projectBox.Name, AnalyzerOptions.AnalyzeModifiedFilesMode == DependencyCacheTrackingMode.Strict);
                    }
                }

                foreach (var document in projectBox.Tasks)
                {
                    // In regenerate modes each file is recorded as depending only on itself with
                    // the flag set, then reported with an empty error list and exportOnly true.
                    if (regenarateDependencyCache)
                    {
                        dependencyCache?.AddDependenciesForFile(document.SourceFilePath, new List<string> { document.SourceFilePath }, true);

                        var configuration = projectBox.AnalysisConfiguration;
                        ProgressReporter.OnUnitExecuted(document.SourceFilePath, document.ProjectPath, document.ProjectName, new List<ErrorInfo>(), document.Properties, exportOnly: true, CppAnalysisRunMode.CppAnalysis, null, false, configuration);

                        // In the skip variant the skip is logged and continue leaves taskIndex
                        // unchanged, so no task is created for the file.
                        if (dependencyCacheMode == DependencyCacheMode.RegenerateDependencyCacheAndSkipAnalysis)
                        {
                            LoggingSystemManager.Get().Log(new LogEventBuilder<CsSkippedEvent>(() => new CsSkippedEvent()
                            {
                                fileId = LoggingSystemUuidManager.GetUuidFor(document),
                                skipReason = CsSkippedEvent.SkipReason.RegenerateDependencyCacheAndSkipAnalysis.ToString(),
                            }));

                            continue;
                        }
                    }

                    // Files that had warnings before are passed to the reporter as such.
                    bool containsWarnings = projectWarningFiles.Contains(document.SourceFilePath);

                    LoggingSystemManager.Get().Log(new LogEventBuilder<CsAnalysisBeginEvent>(() => new CsAnalysisBeginEvent()
                    {
                        fileId = LoggingSystemUuidManager.GetUuidFor(document),
                        artifacts = new CsAnalysisBeginEvent.Artifacts()
                        {
                            rawLog = LogginigSystemHelpers.GetSubloggerPathFrom(document)
                        }
                    }));
                    Task analysisDocumentTask;
                    // The factory path starts the task at once on the limited scheduler; the
                    // tracker path builds the task first and starts it on the same scheduler.
                    if (taskFactory != null)
                    {
                        analysisDocumentTask = taskFactory.StartNew(() => ExecuteAnalysisUnit(document, CancellationToken, dependencyCache, containsWarnings));
                    }
                    else
                    {
                        // Constructing the tracker task does not start it, so Start on the limited
                        // scheduler is called explicitly on the next line.
                        analysisDocumentTask = new ObmeRix.Core.CsTimeAndMemoryTrackerTask(() => ExecuteAnalysisUnit(document, CancellationToken, dependencyCache, containsWarnings), document.SourceFilePath, new ObmeRix.Core.InformationAboutAnalyzedFile());
                        analysisDocumentTask.Start(limitedConcurrencyLevelTaskScheduler);
                    }


                    analysisDocumentTasks[taskIndex++] = analysisDocumentTask;
                }
            }

            // Drops the unused trailing slots left by skipped files so that the waits below only
            // see tasks that were actually started.
            Array.Resize(ref analysisDocumentTasks, taskIndex);

            // When changed-files mode leaves nothing to analyze, the controller is notified with
            // the language name.
            if (analysisDocumentTasks.Length == 0 && dependencyCacheMode == DependencyCacheMode.AnanlyzeChangedFiles)
            {
                dependencyCacheController.NotifiyFound(language);
            }
            
            if (AnalyzerOptions.LogAnalyzerPerformance)
            {
                var completedTasks = new HashSet<Task>();
                // WaitAll with a 1000 ms timeout returns false while any task is still running, so
                // this loop wakes once a second until all are done.
                while (!Task.WaitAll(analysisDocumentTasks, 1000))
                {
                    if (_activityStateToken != null)
                    {
                        // A mismatch exists when IsActive equals IsPaused: active but paused leads
                        // to Continue, inactive but running leads to Pause.
                        if (_activityStateToken.IsActive == limitedConcurrencyLevelTaskScheduler.IsPaused)
                        {
                            if (_activityStateToken.IsActive)
                            {
                                limitedConcurrencyLevelTaskScheduler.Continue();
                            }
                            else
                            {
                                limitedConcurrencyLevelTaskScheduler.Pause();
                            }
                        }
                    }
                    // Each pass writes timings for the tasks that have finished so far;
                    // completedTasks prevents the same file being written twice.
                    DumpAnalysisTimeForFinishedTasks(completedTasks, analysisTimeAndMemoryLogger, analysisDocumentTasks);
                }
                //Dump analysis time for last finished task;
                System.Threading.Thread.Sleep(1000);
                // The same completedTasks set carries over, so only the tasks not written during
                // the loop are added here.
                DumpAnalysisTimeForFinishedTasks(completedTasks, analysisTimeAndMemoryLogger , analysisDocumentTasks);
            }
            else
            {
                // Same once-a-second polling and pause/resume handling as above, without writing
                // timings.
                while (!Task.WaitAll(analysisDocumentTasks, 1000))
                {
                    if (_activityStateToken != null)
                    {
                        if (_activityStateToken.IsActive == limitedConcurrencyLevelTaskScheduler.IsPaused)
                        {
                            if (_activityStateToken.IsActive)
                            {
                                limitedConcurrencyLevelTaskScheduler.Continue();
                            }
                            else
                            {
                                limitedConcurrencyLevelTaskScheduler.Pause();
                            }
                        }
                    }
                }
            }

            foreach (var csProjectBox in csProjectsBoxes)
            {
                // Runs only after every task has finished, so project-level errors are appended
                // after all per-file results.
                csProjectBox.AppendProjectLevelErrors();
            }

            // Each project's dependency cache is saved on its own parallel worker.
            Parallel.ForEach(dependencyCacheController.projectsDependencyCaches.Values, (depGraph) => depGraph.Save());

            DisplayBenchmarks(csProjectsBoxes);

            // Any unit that did not succeed marks the run, except in regenerate-and-skip mode,
            // where no unit was executed.
            if (csProjectsBoxes.SelectMany(projectBox => projectBox.Tasks).Any(analysisUnit => !analysisUnit.Successed) && dependencyCacheMode != DependencyCacheMode.RegenerateDependencyCacheAndSkipAnalysis)
            {
                analysisRunState |= AnalysisRunState.GeneralException;
            }

            // The thread-count warning is logged only when the reporter saw one of the listed
            // diagnostics and the utility produced a message for this thread count.
            if (ProgressReporter.HasV003orV006orV017 && BelraVex.ObmeRix.Utils.TryGetMessageThreadCountMoreThanRecomended(maxCountOfThreads, out var messageThreadCountMoreThanRecomended))
            {
                EVBENORLogger.LogUniqueError(messageThreadCountMoreThanRecomended);
            }

            return analysisRunState;
        }

        /// <summary>
        /// Adds up elapsed time per diagnostic key across all units of all projects; a key timed at
        /// 2 s in one file and 3 s in another prints as 5 s.
        /// </summary>
        private void DisplayBenchmarks(IEnumerable<DotNetProjectBox> projects)
        {
            if (!AnalyzerOptions.DisplayBenchmarks)
            {
                return;
            }

            EVBENORLogger.PrintPerformanceLog(projects.SelectMany(project => project.Tasks.SelectMany(analysisUnit => analysisUnit.AnalysisResults.DiagnosticsElapsedTime)).GroupBy(dr => dr.Key)
                .ToDictionary(drg => drg.Key, drg => drg.Aggregate(new TimeSpan(), (a, dr) => a.Add(dr.Value.Elapsed))), true);
        }

        /// <summary>
        /// Runs on a scheduler thread and catches every exception, so one failing unit is logged
        /// and does not fault its task or stop the others.
        /// </summary>
        private void ExecuteAnalysisUnit(BaseAnalysisUnit analysisUnit, CancellationToken cancellationToken, DependencyCache? dependencyCache, bool containsWarnings)
        {
            try
            {
                // A unit cancelled before it starts is neither reported nor recorded in the cache.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // The flag passed to Execute is set only when the license is not in the Valid
                // state and the constructor's flag is on.
                bool shouldObsuscateResults = LicenseStatus.RegistrationState != LicenseInfo.RegistrationStates.Valid && ObfuscateResultsInTrial;
                if (LoggingSystemManager.Inited())
                {
                    // With the logging system initialized, execution is timed in nanoseconds so
                    // the value can go into the performance event below.
                    var elapsed = EvbenorTimer.Time(() => analysisUnit.Execute(cancellationToken, shouldObsuscateResults), EvbenorTimer.TimeUnit.Nanoseconds);

                    var subloggerPath = LogginigSystemHelpers.GetSubloggerPathFrom(analysisUnit);
                    bool subloggerInited = true;
                    // If the sublogger cannot be opened because of an IOException, the per-file
                    // events are skipped, but the unit's results are still reported below.
                    try
                    {
                        LoggingSystemManager.InitSublogger(subloggerPath);
                    }
                    catch (IOException)
                    {
                        subloggerInited = false;
                    }

                    if (subloggerInited)
                    using (var evbenorSublogger = LoggingSystemManager.GetScoped(subloggerPath))
                    {
                        var processPath = System.Environment.ProcessPath;
                        evbenorSublogger.Log(new LogEventBuilder<CsExecutorUtilityEvent>(() => new CsExecutorUtilityEvent()
                        {
                            path = processPath,
                            version = "8.01.111307.2672",
                            hash = FileUtils.FileHash(processPath).ToLower(),
                            logVersion = LoggingSystemManager.version,
                            isStable = CommonTypes.EnvironmentUtils.isStable()
                        }));
                        evbenorSublogger.Log(new LogEventBuilder<CsExecutorInputEvent>(() => new CsExecutorInputEvent()
                        {
                            arguments = new List<string>(),
                            timestamp = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                            logging = new CsExecutorInputEvent.LoggingSettings()
                            {
                                categories = LoggingSystemUtils.FlagsToStrings(evbenorSublogger.Categories),
                                options = evbenorSublogger.Options.ToStringList(),
                                sourceLog = evbenorSublogger.LogFilePath
                            }
                        }));
                        evbenorSublogger.Log(new LogEventBuilder<CsExecutorOutputEvent>(() => new CsExecutorOutputEvent()
                        {
                            statusCode = analysisUnit.Successed ? 0 : -1,
                            isFailed = !analysisUnit.Successed
                        }));
                        // Only elapsed time is measured here; peak memory is always written as 0.
                        evbenorSublogger.Log(new LogEventBuilder<BasicPerformanceEvent>(() => new BasicPerformanceEvent()
                        {
                            elapsedTimeInNanoseconds = (ulong)elapsed,
                            peakMemoryConsumptionInBytes = 0
                        }));
                        // Each finding marked as a false alarm is logged as an in-source
                        // suppression with its comment text and line number.
                        foreach (var errorInfo in analysisUnit.AnalysisResults.ListErrorInfo)
                        {
                            if (errorInfo.FalseAlarmMark)
                            {
                                evbenorSublogger.Log(new LogEventBuilder<CsSuppressionInSourceFileEvent>(() => new CsSuppressionInSourceFileEvent()
                                {
                                    text = errorInfo.GetFalseAlarmComment(),
                                    line = errorInfo.LineNumber,
                                    source = analysisUnit.SourceFilePath
                                }));
                            }
                        }
                    }
                }
                else
                {
                    analysisUnit.Execute(cancellationToken, shouldObsuscateResults);
                }

                // Written for every unit that reached this point, whether or not it succeeded; the
                // status code is 0 on success and -1 otherwise.
                LoggingSystemManager.Get().Log(new LogEventBuilder<CsAnalysisEndEvent>(() => new CsAnalysisEndEvent()
                {
                    fileId = LoggingSystemUuidManager.GetUuidFor(analysisUnit),
                    statusCode = analysisUnit.Successed ? 0 : -1,
                    isFailed = !analysisUnit.Successed
                }));

                var configuration = analysisUnit.Project.AnalysisConfiguration;
                // Findings are reported with exportOnly false, passing the containsWarnings flag
                // computed when the task was created.
                ProgressReporter.OnUnitExecuted(analysisUnit.SourceFilePath, analysisUnit.ProjectPath, analysisUnit.ProjectName, analysisUnit.AnalysisResults.ListErrorInfo.ToList(), analysisUnit.Properties, exportOnly: false, CppAnalysisRunMode.CppAnalysis, null, containsWarnings, configuration);

                if (analysisUnit.AnalysisResults.ListErrorInfo.Any())
                {
                    analysisUnit.ErrorsFound = true;
                }

                // Suppression marking runs before the cache flag is computed, so whatever it does
                // to the entries is in place when they are checked.
                if (dependencyCache != null)
                {
                    if (analysisUnit.AnalysisResults.ListErrorInfo.Any())
                    {
                        SuppressionBaseHelper.MarkSuppressedMessages(analysisUnit.ProjectPath, analysisUnit.AnalysisResults.ListErrorInfo, analysisUnit.ProjectName, analysisUnit.ProjectPath, analysisUnit.Project.Properties, AnalyzerOptions.DisableSynchronizeSuppressFiles);
                    }

                    // The file's cache record is flagged when any finding has a non-blank file
                    // name, is not a false alarm, is not retired and has an error code that is not
                    // disabled.
                    dependencyCache.AddDependenciesForFile(analysisUnit.SourceFilePath, new List<string> { analysisUnit.SourceFilePath }, analysisUnit.AnalysisResults.ListErrorInfo.Any(x => !string.IsNullOrWhiteSpace(x.FileName) && !x.FalseAlarmMark && !x.IsRetired && !Settings.DisableDetectableErrors.Contains(x.ErrorCode)));
                }

                // The unit keeps no findings after it has been reported; DisplayBenchmarks reads
                // DiagnosticsElapsedTime, which this does not clear.
                analysisUnit.AnalysisResults.ListErrorInfo.Clear();
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access errors log only their message, while any other exception is logged whole.
                EVBENORLogger.LogError(ex.Message);
            }
            catch (Exception e)
            {
                EVBENORLogger.LogError(e);
            }
        }

        public void Dispose() {}

        /// <summary>
        /// Appends one line per finished tracker task: the quoted path and the quoted hh:mm:ss time
        /// followed by a comma, such as "a.cs","00:01:05",. Nothing is written when the logger is
        /// null.
        /// </summary>
        internal static void DumpAnalysisTimeForFinishedTasks(HashSet<Task> completedTasks, LoggerToFile? analysisTimeAndMemoryLogger, Task[] analysisDocumentTasks)
        {
            if (analysisTimeAndMemoryLogger == null)
            {
                return;
            }
            foreach (var task in analysisDocumentTasks)
            {
               // Only tracker tasks carry a path and an analysis time, so tasks of any other type
               // are ignored.
               if (task is ObmeRix.Core.CsTimeAndMemoryTrackerTask analysisDocumentTask)
               {
                   if (analysisDocumentTask.IsCompleted || analysisDocumentTask.IsCanceled)
                   {
                       // A task with the default AnalysisTime is left for a later pass; once a
                       // write is attempted the task is recorded as done, even if writing the line
                       // failed.
                       if (analysisDocumentTask.AnalysisTime != default && !completedTasks.Contains(analysisDocumentTask))
                       {
                           if (!analysisTimeAndMemoryLogger.TryLogMessageToFile($"\"{analysisDocumentTask.SourceFilePath}\"," +
                             $"\"{analysisDocumentTask.AnalysisTime:hh\\:mm\\:ss}\"," ,
                             out var errMsg))
                           {
                               EVBENORLogger.LogError(AnalyzerResources.ErrorWritingPerformanceInformationForFile, analysisTimeAndMemoryLogger.GetLogFilePath(), analysisDocumentTask.SourceFilePath, errMsg);
                           }
                           completedTasks.Add(analysisDocumentTask);
                       }
                   }
               }
            }
        }
    }
}
