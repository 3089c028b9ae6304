/*
 * Runs the command-line analyzer and turns every outcome into an integer exit code made of
 * AnalysisRunState flags. Run wraps the outer DoRun(args), which first tries the suppression
 * working mode. Otherwise it parses AnalyzerArguments, sets up the structured logging system and
 * logs run events, then times the inner DoRun(args, licFilePath). That inner method validates
 * option combinations, loads settings and the license, parses the solution, runs the .NET analysis
 * and writes the report. The static fields are the shared state along this path, so InitRun and
 * argument parsing must happen before anything reads them. Validation helpers throw
 * CommandlineArgumentException carrying an exit state, and Run converts it into the returned code.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.CommonTypes.SpecificCompilation;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Cpp;
using BelraVex.ObmeRix.Suppression;
using EvbenorReportsLibrary.AnalyzerReport;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using LoggingSystem;
using CommandLine;
using CommandLine.Text;

using AnalysisStage =
    BelraVex.ObmeRix.Cpp.PerProjectsProgressReporter.AnalysisStage;

namespace BelraVex.ObmeRix.Analyzer;

/// <summary>
/// Keeps all run state in static members, so every caller in the process shares the same settings,
/// report writer, arguments, license and cancellation source. Event handlers and the finally blocks
/// read these fields after the methods that set them have returned or thrown, so the order in which
/// they are assigned matters.
/// </summary>
internal class AnalyzerRunner
{
    /// <summary>
    /// Report writer, created in the inner DoRun only after the incremental scan decides that
    /// analysis continues, or in the FilterFromSuppress branch of LaunchSuppressionMode. It is null
    /// whenever a run ends earlier, which is why Run's finally block uses a null-conditional call
    /// on it.
    /// </summary>
    static Plog _plog = null;
    /// <summary>
    /// Starts as a default ApplicationSettings instance. ProcessSettings replaces it by ref through
    /// SettingsSpecific.LoadSettings and EVBENORRulesConfigUtils.ChangeSettings. Later the options
    /// factory, SolutionParser, Plog and DotNetAnalyzer all receive this instance, so it must be
    /// loaded before any of them is created.
    /// </summary>
    static ApplicationSettings _settings = new ApplicationSettings();
    /// <summary>
    /// Passed by ref only to EVBENORRulesConfigUtils.ChangeSettings inside ProcessSettings. Being
    /// static, whatever that call stores here is still there on the next ProcessSettings call in
    /// the same process.
    /// </summary>
    static SettingsSwitcher _settinsSwithcer;

    /// <summary>
    /// Set to true at the very end of Run's finally block. It is volatile because the stdin
    /// cancel-marker watcher receives a delegate that reads it, and that reader may sit on another
    /// thread. Without volatile, that thread might not see the write.
    /// </summary>
    static volatile bool _analysisIsFinished = false;

    /// <summary>
    /// Replaced with a fresh LicenseInfo in the inner DoRun and in LaunchSuppressionMode. In the
    /// inner DoRun it is reloaded and checked only outside ParseProjectsMode, yet its LicenseType
    /// is still compared against EnterpriseLicense in every mode. It is also passed to
    /// SolutionParser and DotNetAnalyzer.
    /// </summary>
    internal static LicenseInfo LicenseStatus { get; set; }
    /// <summary>
    /// Created in InitRun before any argument is parsed. Its token goes to Plog, SolutionParser and
    /// DotNetAnalyzer, and OnAnalysisStarted consults it. The source itself is handed to the stdin
    /// cancel-marker watcher when output goes to stdout.
    /// </summary>
    public static CancellationTokenSource CancellationTokenSource { get; set; }
    /// <summary>
    /// Null until ParseAnalyzerArguments returns. The suppression working mode never sets it. That
    /// is why Run's finally block reads CreateBinaryLogs through a null-conditional with a false
    /// fallback.
    /// </summary>
    public static AnalyzerArguments analyzerArguments { get; set; }
    /// <summary>
    /// One shared instance used by the ProjectEvaluationCache error handler and by both
    /// SolutionParser constructions. Evaluation failures from the analysis path and from the
    /// suppression path therefore go through the same temp-directory logger.
    /// </summary>
    private static readonly ErrorLoggerToTempDirectory _evaluationErrorLogger =
        new("EVBENOR_EvaluationError",
            Resources.EvaluationErrorMessageWithoutAdditionalInfo);

    /// <summary>
    /// Entry point returning the process exit code. CommandlineArgumentException is caught first so
    /// its own ExitCode is returned. A TargetInvocationException is handled only when it wraps a
    /// FIPS-related InvalidOperationException; otherwise it is rethrown. Every other exception is
    /// logged and becomes GeneralException. The finally block runs in all cases, including the
    /// rethrow.
    /// </summary>
    public static int Run(string[] args)
    {
        var exitCode = AnalysisRunState.Success;
        try
        {
            // The outer DoRun can return an OR of several AnalysisRunState flags, for example a
            // license-renewal flag combined with an analysis flag. The cast to the enum and back
            // to int keeps every bit, so the caller sees the same combined value.
            exitCode = (AnalysisRunState)DoRun(args);
            return (int)exitCode;
        }
        catch (CommandlineArgumentException<AnalysisRunState> argx)
        {
            // ParseArguments throws with an empty message when the arguments only ask for help. In
            // that case the help text has already gone to Console.Error and no extra error line is
            // logged, though the exception's exit code is still returned.
            if (!string.IsNullOrWhiteSpace(argx.Message))
            {
                EVBENORLogger.LogError(argx.Message);
            }
            return (int)argx.ExitCode;
        }
        catch (System.Reflection.TargetInvocationException targetInvocationException)
        {
            // The check is a substring match on "FIPS" in the inner exception's message. Only that
            // case is turned into a readable resource message; any other TargetInvocationException
            // leaves Run.
            if (targetInvocationException.InnerException is System.InvalidOperationException invalidOperationException
                && invalidOperationException.Message.Contains("FIPS"))
            {
                EVBENORLogger.LogError(
                    string.Format(Resources.EnabledFIPSSecurityPolicy, invalidOperationException.Message));
            }
            else
            {
                // Rethrows with the original stack. The finally block below still runs before the
                // exception leaves Run.
                throw;
            }

            return (int)AnalysisRunState.GeneralException;
        }
        catch (Exception exception)
        {
            // Expected exception types. They are matched by exact type through Contains on
            // GetType(), not by inheritance. For example, FileNotFoundException derives from
            // IOException but is not in the list, so it counts as unexpected.
            // DirectoryNotFoundException is listed explicitly for the same reason.
            Type[] exceptionTypesForHandling = new Type[]
            {
                typeof(SettingsLoadException),
                typeof(IOException),
                typeof(System.UnauthorizedAccessException),
                typeof(Microsoft.Build.Exceptions.InvalidProjectFileException),
                typeof(IncrementalAnalysisManagerException),
                typeof(DirectoryNotFoundException),
                typeof(InvalidVCTargetsPathException),
                typeof(ObmeRixCppNotFoundException)
            };

            // The && binds tighter than ||. The second clause therefore marks only an
            // InvalidOperationException whose direct inner exception is an XmlException as
            // expected.
            bool isExceptionFromList = exceptionTypesForHandling.Contains(exception.GetType())
                || exception is System.InvalidOperationException && exception.InnerException is System.Xml.XmlException;

            // A pending VC targets path message takes precedence over the caught exception and is
            // checked first whatever the exception type. When it is present, the exception itself
            // is not logged.
            if (MSBuildUtils.TryGetVCPathExceptionMessage(out string vcPathExceptionMessage))
            {
                EVBENORLogger.LogError(vcPathExceptionMessage);
            }
            else if (NETCoreEvaluationEnvironment.IsUnsupportedSDKEvaluationException(exception, out string sdk))
            {
                EVBENORLogger.LogError(string.Format(AnalyzerResources.DontSupportNETSDK, sdk, 10u));
            }
            else
            {
                // The flag passed is true only for exceptions outside the expected list and
                // outside the XML case. Listed types and unlisted ones therefore reach the logger
                // with different flags.
                EVBENORLogger.LogError(exception, !isExceptionFromList);
            }

            return (int)AnalysisRunState.GeneralException;
        }
        finally
        {
            // Null when the run ended before the report writer was created, for example on an
            // argument error or an early mode return.
            _plog?.StopWatcher();

            // Runs on every exit path, so the primary suppress file cache is emptied even after a
            // failure.
            SuppressionUtils.ClearPrimarySuppressFileCache();

            // analyzerArguments is null if argument parsing threw or the suppression working mode
            // ran. The null-coalescing fallback treats both cases as no binary logs.
            if (analyzerArguments?.CreateBinaryLogs ?? false)
            {
                PrintMassageAboutBinaryLogs();
            }
            // Set last, after the watcher stop and cache cleanup, so the stdin watcher's finished
            // callback turns true only once Run has nothing left to do.
            _analysisIsFinished = true;
        }
    }

    /// <summary>
    /// Outer run layer. It handles the suppression working mode, parses and checks the logging
    /// arguments, and emits the utility, machine and input events. It then times the inner DoRun.
    /// Afterwards, whether the run succeeded or threw, it logs output and performance events,
    /// converts the diagnostic log and deletes the temporary license file. It returns the inner
    /// run's combined flags.
    /// </summary>
    static int DoRun(string[] args)
    {
        int ret;
        // Must come first, because both the suppression working mode and the inner run use
        // CancellationTokenSource, which only InitRun creates.
        InitRun();

        // When a special working mode such as suppression handled the arguments, its exit code is
        // returned at once. The logging system and timing set up below are skipped for that mode.
        if (ProcessVerboseParserMode(args, out var exitCode))
        {
            return exitCode;
        }

        // Throws CommandlineArgumentException on bad input; Run catches it. From here on
        // analyzerArguments is non-null.
        analyzerArguments = ParseAnalyzerArguments(args);

        // When no logging path is given, category and option flags are meaningless and are
        // rejected. Each rejection returns GeneralException directly instead of throwing, so
        // nothing is logged by Run's catch blocks.
        if(analyzerArguments.EnableLogging is null)
        {
            if(analyzerArguments.LoggingCategories is not null)
            {
                EVBENORLogger.LogError($"Logging categories are set while logging path is not. Either delete categories flag or enable logging.");
                return (int)AnalysisRunState.GeneralException;
            }

            if(analyzerArguments.LoggingOptions is not null)
            {
                EVBENORLogger.LogError($"Logging options are set while logging path is not. Either delete options flag or enable logging.");
                return (int)AnalysisRunState.GeneralException;
            }
        }
        else
        {
            try
            {
                // Checks that the final diagnostic path is writable before Init. Note that Init
                // itself receives a logger path derived from the target file path. The
                // EnableLogging path is only written later, by the diagnostic collector in the
                // finally block.
                LoggingSystemUtils.VerifyFileWritable(analyzerArguments.EnableLogging);
                // Any failure of the writability check or of Init is reported as its message only,
                // and the run stops with GeneralException before the scoped logger is created.
                LoggingSystemManager.Init(LogginigSystemHelpers.GetLoggerPathFrom(Path.GetFullPath(analyzerArguments.FilePath)), analyzerArguments.LoggingCategories, analyzerArguments.LoggingOptions);
            }
            catch(Exception exception)
            {
                EVBENORLogger.LogError(exception.Message);
                return (int)AnalysisRunState.GeneralException;
            }
        }

        // The scoped logger is disposed only when this method returns, which is after the finally
        // block below. The output and performance events logged there are therefore still written
        // through it.
        using var evbenorLogger = LoggingSystemManager.GetScoped();

        // Added before the first Log call, so every event of this run, including the utility and
        // input events below, passes through the sensitive-info transformer.
        if (evbenorLogger.Options.SkipSensitive == true)
        {
            evbenorLogger.AddTransformer(new SensitiveInfoTransformer());
        }

        // Each event is described by a factory delegate handed to LogEventBuilder, so the values
        // inside are computed by that delegate rather than at this line.
        evbenorLogger.Log(new LogEventBuilder<UtilityEvent>(() =>
        {
            // The same version literal is printed by the inner DoRun for GetVersion. The two
            // literals have to be changed together.
            string version = "8.01.111307.2672";

            string? path = Environment.ProcessPath;

            // The executable's file hash is lowercased. logVersion and isStable come from the
            // logging system and the environment, not from the arguments.
            return new UtilityEvent
            {
                path = path,
                version = version,
                hash = FileUtils.FileHash(path).ToLower(),
                logVersion = LoggingSystemManager.version,
                isStable = EnvironmentUtils.isStable()
            };
        }));

        evbenorLogger.Log(new LogEventBuilder<MachineEvent>(() =>
        {
            // Captures the OS description, process architecture and three RAM figures. These are
            // read when the event factory runs.
            return new MachineEvent()
            {
              os = RuntimeInformation.OSDescription,
              osVersion = RuntimeInformation.OSDescription,
              platform = RuntimeInformation.ProcessArchitecture.ToString(),
              totalRamInBytes = MemoryInfo.GetTotalRAM(),
              physicalRamInBytes = MemoryInfo.GetPhysicalRAM(),
              availableRamInBytes = MemoryInfo.GetAvailableRAM()
            };
        }));

        evbenorLogger.Log(new LogEventBuilder<InputEvent>(() =>
        {
            // Records the raw argument list together with the absolute target path and working
            // directory. The UTC timestamp has millisecond precision and a trailing Z. The logging
            // block echoes the categories, options and source log path the scoped logger actually
            // uses.
            return new InputEvent()
            {
                arguments = args.ToList(),
                projectFile = Path.GetFullPath(analyzerArguments.FilePath),
                cwd = Directory.GetCurrentDirectory(),
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                logging = new InputEvent.LoggingSettings()
                {
                    categories = LoggingSystemUtils.FlagsToStrings(evbenorLogger.Categories),
                    options =  evbenorLogger.Options.ToStringList(),
                    sourceLog = evbenorLogger.LogFilePath
                }
            };
        }));

        (ret, var elapsed, var licFilePath) = (0, 0.0, GetTempLicensePath());
        try
        {
            // ret is assigned inside the timed lambda. If the inner DoRun throws, ret keeps its
            // initial 0 and elapsed keeps 0.0, and the finally block logs those values.
            elapsed = EvbenorTimer.Time(() => ret = (int)DoRun(args, licFilePath), EvbenorTimer.TimeUnit.Nanoseconds);
        }
        catch (Exception e)
        {
            // Crash details are written only when the logging system was initialized. Otherwise
            // the exception is rethrown with no crash event.
            if (LoggingSystemManager.Inited())
            {
                // The stack trace file sits in the same directory as the scoped logger's log file.
                // The null-forgiving operator assumes that path has a directory part.
                var stacktraceFilePath = Path.Combine(Path.GetDirectoryName(evbenorLogger.LogFilePath)!, "evbenor-studio-stacktrace.txt");

                var stacktrace = e.Message + Environment.NewLine + e.StackTrace;

                try
                {
                    File.WriteAllText(stacktraceFilePath, stacktrace);
                }
                catch
                {
                    evbenorLogger.Log($"Could not write to stacktrace file {stacktraceFilePath}.");

                    // After a failed write the path is cleared. File.Exists on an empty string
                    // returns false, so the file is not registered, and the crash event records an
                    // empty stacktraceFile.
                    stacktraceFilePath = string.Empty;
                }

                if(File.Exists(stacktraceFilePath))
                {
                    // Registering the file hands it to IntermediateFilesManager, whose cleanup on
                    // process exit is controlled by ShouldCleanupOnProcessExit in the inner run.
                    IntermediateFilesManager.RegisterIntermediateFile(stacktraceFilePath);
                }

                evbenorLogger.Log(new LogEventBuilder<CrashInfoEvent>(() =>
                {
                    // The stack trace is split on Environment.NewLine with empty entries kept, so
                    // the first list item is the exception message.
                    var crashInfoEvent = new CrashInfoEvent
                    {
                        stacktraceFile = stacktraceFilePath,
                        stacktrace = stacktrace.Split(new []{Environment.NewLine}, System.StringSplitOptions.None).ToList()
                    };

                    return crashInfoEvent;
                }));
            }

            // The exception continues to Run, which maps it to an exit code after this method's
            // finally block has logged the output event.
            throw;
        }
        finally
        {
            // Runs after success and after a rethrow, so an output event and a performance event
            // are logged for every run that reached this point.
            evbenorLogger.Log(new LogEventBuilder<OutputEvent>(() =>
            {
                // isFailed compares the whole integer against three constants, not individual
                // flags. Any ret value that equals none of Success, AnalysisFailures or
                // FilteringSanitization, including combinations of flags, is reported as failed.
                return new OutputEvent()
                {
                    returnCode = ret,
                    artifacts = new OutputEvent.Artifacts
                    {
                        outputFilePath = analyzerArguments.PlogPath,
                    },
                    isFailed = ret is not ((int) AnalysisRunState.Success or (int) AnalysisRunState.AnalysisFailures
                        or (int) AnalysisRunState.FilteringSanitization)
                };
            }));

            evbenorLogger.Log(new LogEventBuilder<BasicPerformanceEvent>(() =>
            {
                // elapsed is in nanoseconds, as requested from EvbenorTimer, and is truncated from
                // double to ulong.
                return new BasicPerformanceEvent()
                {
                    elapsedTimeInNanoseconds = (ulong)elapsed,
                    peakMemoryConsumptionInBytes = MemoryInfo.GetPeakRAMConsumption()
                };
            }));

            // In this method Init is called only when EnableLogging is set, so the diagnostic
            // output path taken from EnableLogging below exists in that case.
            if (LoggingSystemManager.Inited())
            {
                var diagnosticLogPath = Path.GetFullPath(analyzerArguments.EnableLogging);
                var diagCollectorPath = EnvironmentUtilsSpecific.GetDiagCollectorPath();
                // Both paths are quoted so that paths containing spaces reach the collector as
                // single arguments. The --embed-runs switch is appended only when the logger
                // option EmbedRuns is true.
                StringBuilder diagCollectorArguments = new StringBuilder($"convert -i \"{evbenorLogger.LogFilePath}\" -o \"{diagnosticLogPath}\"");
                if (evbenorLogger.Options.EmbedRuns == true)
                {
                    diagCollectorArguments.Append(" --embed-runs");
                }
                // There are three outcomes. A null result means the collector could not be
                // started, a nonzero exit code means the conversion failed and its output is
                // logged, and zero means the diagnostic file was saved.
                var processResult = global::ProcessRunner.Run(diagCollectorPath, diagCollectorArguments.ToString(), Directory.GetCurrentDirectory());
                if (processResult == null)
                {
                    EVBENORLogger.LogError($"Could not start'{diagCollectorPath}' with " + Environment.NewLine + $"arguments: '{diagCollectorArguments}' and " +
                        Environment.NewLine + $"working directory: '{Directory.GetCurrentDirectory()}'");
                }
                else if (processResult.ExitCode != 0)
                {
                    EVBENORLogger.LogError($"Cannot save a diagnostic log file to {diagnosticLogPath}." +
                        Environment.NewLine + $"evbenor-diag-collector failed with error code {processResult.ExitCode} and following output: " +
                        $"{Environment.NewLine + processResult.Output}.");
                }
                else
                {
                    EVBENORLogger.LogInfo("Diagnostic log file is saved to: " + diagnosticLogPath);
                }
            }

            // The temporary license file is created only by GenerateLicFile on Windows in
            // ProcessSettings. It is removed here after everything else has finished, including on
            // a thrown exception.
            if (File.Exists(licFilePath))
            {
                File.Delete(licFilePath);
            }
        }

        return ret;
    }

    /// <summary>
    /// Sets the recommended thread count on ApplicationSettings and creates a fresh cancellation
    /// source. Each call replaces the previous CancellationTokenSource instance.
    /// </summary>
    private static void InitRun()
    {
        ApplicationSettings.InitRecommendedThreadCount(EnvironmentUtilsSpecific.RecommendedThreadCount);
        CancellationTokenSource = new CancellationTokenSource();
    }

    /// <summary>
    /// Core of the analysis run. The returned flags are ORed together as steps report problems.
    /// Problems found by argument checks throw CommandlineArgumentException instead. The order is:
    /// register handlers, answer version or parse-solution requests, validate arguments, load
    /// settings and license, build options, run the incremental scan, create the report writer,
    /// parse projects, handle suppress-only and parse-projects modes, analyze the .NET projects,
    /// and finally write the report and suppress files.
    /// </summary>
    private static AnalysisRunState DoRun(string[] args, string licFilePath)
    {
        // The handler is added to a static event. Every call of this method adds one more handler,
        // so it is meant to run once per process.
        ProjectEvaluationCache.ErrorOnProjectEvaluation += (object sender, ProjectEvaluationErrorEventArgs e) =>
        {
            // Unsupported-SDK and missing-SDK failures are logged as unique errors, so a repeated
            // failure across many projects is shown once. Every other evaluation failure goes to
            // the temp-directory logger with the project path in its message.
            if (NETCoreEvaluationEnvironment.IsUnsupportedSDKEvaluationException(e.Exception, out string sdk))
            {
                EVBENORLogger.LogUniqueError(string.Format(
                        AnalyzerResources.DontSupportNETSDK_Verbose,
                        Path.GetFileNameWithoutExtension(e.TargetPath),
                        sdk,
                        10u
                    ));
            }
            else if (NETCoreEvaluationEnvironment.IsNetCoreSdkNotFoundException(e.Exception))
            {
                EVBENORLogger.LogUniqueError(AnalyzerResources.ErrorMessageCouldNotFindNetCoreSdk);
            }
            else
            {
                _evaluationErrorLogger.LogErrorToTempDirectory(e.Exception, true, 
                    string.Format(AnalyzerResources.ErrorMessageOpeningProject, e.TargetPath));
            }
        };

        // Accumulator for the result. Handlers registered below, such as the incremental-analysis
        // error handler, capture it and OR in GeneralException.
        var analysisRunState = AnalysisRunState.Success;

        // ParseAnalyzerArguments has already rejected any extra arguments alongside the version
        // switch, so this returns before settings, license or logging side effects.
        if (analyzerArguments.GetVersion)
        {
            EVBENORLogger.LogInfo("{0}", "8.01.111307.2672");

            return AnalysisRunState.Success;
        }

        // A non-null timeLogger also tells the options factory that performance logging is on,
        // through the timeLogger != null argument.
        LoggerToFile? timeLogger = null;
        if (analyzerArguments.LogAnalyzerPerformance != null)
        {
            // The constructor reports failure through ok, and the run stops with GeneralException.
            // What went wrong is left to whatever the constructor logged.
            timeLogger = new LoggerToFile(analyzerArguments.LogAnalyzerPerformance, out var ok);
            if (!ok)
            {
                return AnalysisRunState.GeneralException;
            }

            var fullPath = timeLogger.GetLogFilePath();
            EVBENORLogger.LogInfo(string.Format(AnalyzerResources.PathInformationToLogsWithMemoryAndTime, fullPath));

            string? logError;
            // Writes the CSV header row first: file path, analysis time and memory use. A failed
            // write stops the run and names the log path and the error text.
            if (!timeLogger.TryLogMessageToFile("File path,Analysis time (h:mm:ss),Memory usage (MB)",
                out logError))
            {
                EVBENORLogger.LogError(AnalyzerResources.ErrorWritingPerformanceInformation, fullPath, logError);
                return AnalysisRunState.GeneralException;
            }
        }

        var writeToStdout = analyzerArguments.WriteToStdout;
        if (writeToStdout)
        {
            // Starts watching stdin for a cancel marker only in stdout mode. The watcher receives
            // the cancellation source, a delegate reading _analysisIsFinished, and an error
            // callback.
            StdoutCommunication.ProcessCancelAnalysisMarkerInStdIn(
                CancellationTokenSource,
                () => _analysisIsFinished,
                (Exception e) => EVBENORLogger.LogError(e));
        }

        // Standalone solution parsing returns here, before settings, license and report setup. Its
        // returned state becomes the run's result directly.
        if (analyzerArguments.ParseSolutionMode)
        {
            return StandaloneSolutionParser.ParseSolution(Path.GetFullPath(analyzerArguments.FilePath),
                analyzerArguments.Platform, analyzerArguments.Configuration);
        }

        // Captured by the handler below. If set, the message is later enqueued into the report as
        // an error entry once the Plog exists.
        var settingsContainsNonValidLicenseMessage = string.Empty;
        if (EnvironmentUtils.IsWindows)
        {
            // The non-valid-license-in-settings handler is registered only on Windows, so on other
            // platforms the message stays empty and is never enqueued.
            SettingsSpecific.OnSettingsContainsNonValidLicense +=
                (object sender, SettingsUtils.SettingsContainsNonValidLicenseEventArgs e) =>
                {
                    settingsContainsNonValidLicenseMessage = string.Format(AnalyzerResources.InfoSpecifiedSettingsContainsNonValidLicenseData,
                        e.SpecifiedSettingsPath,
                        e.DefaultSettingsPath);
                    EVBENORLogger.LogInfo(settingsContainsNonValidLicenseMessage);
                };
        }

        // An explicit license file must exist. Leaving the flag empty is allowed, and the default
        // license path is used later.
        if (!string.IsNullOrWhiteSpace(analyzerArguments.LicFile) && !File.Exists(analyzerArguments.LicFile))
        {
            throw new CommandlineArgumentException<AnalysisRunState>(
                    string.Format(AnalyzerResources.ErrorMessageCouldNotFindLicFile, analyzerArguments.LicFile),
                    AnalysisRunState.GeneralException);
        }

        // Rejects MISRA C and MISRA C++ version numbers that are positive but not defined in their
        // enums, before any settings are loaded.
        ValidateMisraVersion<MisraCVersion>((int)analyzerArguments.MisraCVersion, "C");
        ValidateMisraVersion<MisraCppVersion>((int)analyzerArguments.MisraCppVersion, "Cpp");

        // ParseAnalyzerArguments guarantees FilePath is not blank, so in practice this is an
        // existence check of the target solution or project.
        if (!string.IsNullOrWhiteSpace(analyzerArguments.FilePath)
            && !File.Exists(analyzerArguments.FilePath))
        {
            throw new CommandlineArgumentException<AnalysisRunState>(
                string.Format(AnalyzerResources.ErrorMessageCouldNotFindFileSolutionOrProject, analyzerArguments.FilePath),
                AnalysisRunState.GeneralException);
        }

        var targetPath = string.Empty;
        if (!string.IsNullOrWhiteSpace(analyzerArguments.FilePath))
        {
            // A relative target is resolved against the current directory. Later steps, such as
            // the solution test, suppress-file lookup and incremental scan, rely on targetPath
            // being absolute.
            targetPath = GetFullTargetPath(analyzerArguments.FilePath);
        }

        // ProcessSettings loads _settings and may generate the temporary license file. It returns
        // the settings path actually used, which may be the default path when none was given. That
        // path replaces the argument's value.
        analyzerArguments.SettingsPath = ProcessSettings(analyzerArguments.SettingsPath, analyzerArguments.SourceTreeRoot, licFilePath, out string settingWithLicensePath, targetPath, analyzerArguments.LicFile);

        var ueSolutionIsProcessing = Utils.IsUnrealEngineSolution(targetPath);

        // A lone project of this kind is refused outright. A solution of this kind gets through
        // this check and is limited by the next one.
        if (!ueSolutionIsProcessing && Utils.IsUnrealEngineProject(targetPath))
        {
            EVBENORLogger.LogInfo(Utils.GetObmeRixNotSuppportAnalysisUEProjectsCmdMessage());
            return AnalysisRunState.GeneralException;
        }

        // For a solution of this kind, only SuppressAllSwitches values other than NoSuppression
        // and AnalyzeAndSuppress, such as SuppressOnly, may continue.
        if (ueSolutionIsProcessing
            && (analyzerArguments.SuppressAllMessages == AnalyzerArguments.SuppressAllSwitches.NoSuppression
                || analyzerArguments.SuppressAllMessages == AnalyzerArguments.SuppressAllSwitches.AnalyzeAndSuppress))
        {
            EVBENORLogger.LogInfo(Utils.GetObmeRixNotSuppportAnalysisUEProjectsCmdMessage());
            return AnalysisRunState.GeneralException;
        }

        // SuppressOnly works from an existing report. The report path must be set and the file
        // must already exist, including in stdout mode, where ParseAnalyzerArguments does not
        // check the path.
        if (analyzerArguments.SuppressAllMessages == AnalyzerArguments.SuppressAllSwitches.SuppressOnly)
        {
            var reportPath = analyzerArguments.PlogPath;

            if (string.IsNullOrWhiteSpace(reportPath))
            {
                throw new CommandlineArgumentException<AnalysisRunState>(
                        string.Format(AnalyzerResources.NeedOutputPath, 'o'),
                        AnalysisRunState.GeneralException);
            }

            if (!File.Exists(reportPath))
            {
                throw new CommandlineArgumentException<AnalysisRunState>(
                        string.Format(AnalyzerResources.SpecifiedLogFileDoesntExist, reportPath),
                        AnalysisRunState.GeneralException);
            }
        }

        // Blank entries are dropped and a non-null list is returned, so the Any and Count checks
        // below are safe even when the flag was not given.
        analyzerArguments.SuppressFilePath = RemoveEmptyEntriesFromStringLists(analyzerArguments.SuppressFilePath);

        if(analyzerArguments.SuppressFilePath.Any())
        {
            // In the two suppressing modes only one suppress file is supported. For example, with
            // a.suppress and b.suppress given, the list is cut to a.suppress and an info message
            // names it.
            if((analyzerArguments.SuppressAllMessages == AnalyzerArguments.SuppressAllSwitches.SuppressOnly
                || analyzerArguments.SuppressAllMessages == AnalyzerArguments.SuppressAllSwitches.AnalyzeAndSuppress)
                && analyzerArguments.SuppressFilePath.Count > 1)
            {
                string primarySuppressFilePath = analyzerArguments.SuppressFilePath.First();

                analyzerArguments.SuppressFilePath = new System.Collections.Generic.List<string>
                {
                    primarySuppressFilePath
                };

                EVBENORLogger.LogInfo(Resources.SuppressionModeNotSupportMoreOneFiles, primarySuppressFilePath);
            }

            // Extensions are always checked. Missing files are an error in every mode except
            // SuppressOnly.
            CheckSuppressFiles(analyzerArguments.SuppressAllMessages != AnalyzerArguments.SuppressAllSwitches.SuppressOnly,
                analyzerArguments.SuppressFilePath.ToArray());
        }

        bool analyzeModifiedFiles = analyzerArguments.AnalyzeModifiedFiles;

        bool intermodularAnalysisCpp = analyzerArguments.IntermodularAnalysisCpp;
        string sourceFilesFiltersPath = analyzerArguments.SourceFilesPath;
        if(intermodularAnalysisCpp)
        {
            // IntermodularAnalysis (CPP) goes to separate execution branch and doesn't know about that options.
            // Therefore, we'll symbolize this expectation by explicitly specifying checks for these conditions.
            if(analyzeModifiedFiles && !writeToStdout)
            {
                throw new CommandlineArgumentException<AnalysisRunState>(
                    Resources.ErrorIntermodularModWithCheckModifiedFiles,
                    AnalysisRunState.GeneralException);
            }

            if(!string.IsNullOrWhiteSpace(sourceFilesFiltersPath) && !writeToStdout)
            {
                throw new CommandlineArgumentException<AnalysisRunState>(
                    Resources.ErrorIntermodularModWithCheckListFiles,
                    AnalysisRunState.GeneralException);
            }

            // Unlike the two checks above, incremental analysis is refused with intermodular
            // analysis even in stdout mode.
            if(analyzerArguments.IncrementalAnalysisMode is not IncrementalAnalysisModeForCmd.Disable)
            {
                throw new CommandlineArgumentException<AnalysisRunState>(
                    Resources.ErrorIntermodularModWithIncrementalAnalysis,
                    AnalysisRunState.GeneralException);
            }
        }

        SourceFilesFilters? sourceFilesFilters = null;
        if(!string.IsNullOrWhiteSpace(sourceFilesFiltersPath))
        {
            if(!File.Exists(sourceFilesFiltersPath))
            {
                throw new CommandlineArgumentException<AnalysisRunState>(
                        string.Format(AnalyzerResources.ErrorMessageSourceFilesFiltersNotFound,
                            sourceFilesFiltersPath),
                        AnalysisRunState.GeneralException);
            }

            // Source file filters conflict with regenerating the cache without analysis and with
            // modified-files analysis. Both combinations are refused before the filters file is
            // read.
            if(analyzerArguments.RegenerateDependencyCacheWithoutAnalysis)
            {
                throw new CommandlineArgumentException<AnalysisRunState>(
                        string.Format(Resources.IncorrectArgumentsCombination,
                            "sourceFiles", 'f',
                            "regenerateDependencyCacheWithoutAnalysis", 'W'),
                        AnalysisRunState.GeneralException);
            }

            if(analyzeModifiedFiles)
            {
                throw new CommandlineArgumentException<AnalysisRunState>(
                        string.Format(Resources.IncorrectArgumentsCombination,
                            "sourceFiles", 'f',
                            "analyzeModifiedFiles", 'F'),
                        AnalysisRunState.GeneralException);
            }

            // Deserialization happens only after every argument check passes, so a refused
            // combination never reads the filters file.
            sourceFilesFilters = SourceFilesFilters.DeserializeSourceFileFilters(sourceFilesFiltersPath);
        }

        var dependencyCacheMode = DependencyCacheMode.NotUseCache;

        if (analyzerArguments.RegenerateDependencyCache && analyzeModifiedFiles)
        {
            throw new CommandlineArgumentException<AnalysisRunState>(
                    string.Format(Resources.IncorrectArgumentsCombination,
                        "analyzeModifiedFiles", 'F',
                        "regenerateDependencyCache", 'G'),
                    AnalysisRunState.GeneralException);
        }

        if (analyzerArguments.RegenerateDependencyCacheWithoutAnalysis && analyzeModifiedFiles)
        {
            throw new CommandlineArgumentException<AnalysisRunState>(
                    string.Format(Resources.IncorrectArgumentsCombination,
                        "analyzeModifiedFiles", 'F',
                        "regenerateDependencyCacheWithoutAnalysis", 'W'),
                    AnalysisRunState.GeneralException);
        }

        if(analyzerArguments.RegenerateDependencyCache && analyzerArguments.RegenerateDependencyCacheWithoutAnalysis)
        {
            throw new CommandlineArgumentException<AnalysisRunState>(
                    string.Format(Resources.IncorrectArgumentsCombination,
                        "regenerateDependencyCache", 'G',
                        "regenerateDependencyCacheWithoutAnalysis", 'W'),
                    AnalysisRunState.GeneralException);
        }

        // True only when a filters file was loaded and it is not XML-formatted; no filters gives
        // false. For example, a non-XML filters file with regenerateDependencyCache selects
        // RegenerateDependencyCacheAndAnalyzeSourceFiles. An XML filters file with neither
        // regenerate flag leaves NotUseCache.
        var incorrectSourceFilesFilter = sourceFilesFilters?.XmlFormatted == false;
        if(incorrectSourceFilesFilter && analyzerArguments.RegenerateDependencyCache)
        {
            dependencyCacheMode = DependencyCacheMode.RegenerateDependencyCacheAndAnalyzeSourceFiles;
        }
        else if(incorrectSourceFilesFilter && !analyzerArguments.RegenerateDependencyCache)
        {
            dependencyCacheMode = DependencyCacheMode.AnalyzeSourceFiles;
        }
        else if(!incorrectSourceFilesFilter && analyzerArguments.RegenerateDependencyCache)
        {
            dependencyCacheMode = DependencyCacheMode.RegenerateDependencyCacheAndRunAnalysis;
        }
        else if(analyzerArguments.RegenerateDependencyCacheWithoutAnalysis)
        {
            dependencyCacheMode = DependencyCacheMode.RegenerateDependencyCacheAndSkipAnalysis;
        }

        //закрывает любые кейсы, отставляя возможность анализа только измененнных файлов
        if(analyzeModifiedFiles)
        {
            // By this point analyzeModifiedFiles cannot coexist with sourceFiles or either
            // regenerate flag, because all those pairs were rejected above. The override therefore
            // only replaces NotUseCache.
            dependencyCacheMode = DependencyCacheMode.AnanlyzeChangedFiles;
        }

        if (!string.IsNullOrWhiteSpace(analyzerArguments.EVBENORRulesConfigPath))
        {
            var evbenorRulesConfigPath = PathUtils.NormalizePath(analyzerArguments.EVBENORRulesConfigPath);
            // The rules config may be a file or a directory. A path that cannot be normalized
            // (null) is reported the same way as a missing one.
            if (evbenorRulesConfigPath == null
                || !File.Exists(evbenorRulesConfigPath) && !Directory.Exists(evbenorRulesConfigPath))
            {
                throw new CommandlineArgumentException<AnalysisRunState>(
                        string.Format(AnalyzerResources.SpecifiedRuleConfigFileDoesntExist, analyzerArguments.EVBENORRulesConfigPath),
                        AnalysisRunState.GeneralException);
            }
        }
        // Prepares the MSBuild and build-tools environments before the environment event is
        // captured, so the logged variables reflect those changes.
        InitializeMSBuildEnvironment();
        BuildToolsUtils.InitializeBuildToolsEnvironment(analyzerArguments.LogCompilerErrors);

        // Records every process environment variable. Keys and values are cast to string when the
        // dictionary is built.
        var environmentEventBuilder = new LogEventBuilder<EnvironmentEvent>(() =>
        {
            return new EnvironmentEvent
            {
                variables = Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>().ToDictionary(entry => (string)entry.Key, entry => (string)entry.Value)
            };
        });
        LoggingSystemManager.Get().Log(ref environmentEventBuilder);

        // Each incremental-analysis project processing error is logged, and GeneralException is
        // ORed into the captured local, so the final result carries it even though the run
        // continues.
        IncrementalAnalysisManager.ErrorOnProjectProcessing +=
            delegate (object? s, IncrementalAnalysisProjectProcessingErrorEventArgs e)
            {
                EVBENORLogger.LogError(e.ErrorMessage);
                analysisRunState |= AnalysisRunState.GeneralException;
            };

        LicenseStatus = new LicenseInfo();

        bool needRenew;
        // ParseSolutionMode has already returned above, so in practice only ParseProjectsMode
        // skips loading and checking the license.
        if (!analyzerArguments.ParseProjectsMode && !analyzerArguments.ParseSolutionMode)
        {
            // The last argument enables diagnostics unless DisableDiag is set. The license file
            // argument may be empty, in which case the default location applies.
            LicenseStatus.Reload(_settings, null, analyzerArguments.LicFile, !analyzerArguments.DisableDiag);
            if (!LicenseUtils.CheckLicense(LicenseStatus,
                    analyzerArguments.DisableLicenseExpirationCheck, out needRenew))
            {
                // License failure keeps the flags gathered so far and adds IncorrectLicense.
                return analysisRunState | AnalysisRunState.IncorrectLicense;
            }

            if (needRenew)
            {
                // A license that is valid but due for renewal does not stop the run; the flag only
                // marks the exit code.
                analysisRunState |= AnalysisRunState.LicenseRenewal;
            }
        }

        if (LicenseStatus.LicenseType != LicenseInfoExtensions.LicenseTypes.EnterpriseLicense)
        {
            // The first matching restriction wins, in this order: source files filter (not in
            // stdout mode), incremental mode, the SonarQubeData flag, modified-files analysis. The
            // SonarQubeData case only logs and switches the flag off, then the run continues. Any
            // other restriction returns IncorrectLicense.
            var restrictionMessage = default(string);
            if(!writeToStdout && !string.IsNullOrWhiteSpace(sourceFilesFiltersPath))
            {
                restrictionMessage = string.Format(AnalyzerResources.SourceFilterAvailableForEnterpriseLicenseOnly,
                    "sourceFiles");
            }
            else if(analyzerArguments.IncrementalAnalysisMode is not IncrementalAnalysisModeForCmd.Disable)
            {
                restrictionMessage = string.Format(AnalyzerResources.IncrementalAnalysisModeLicenseRestriction,
                    "incremental");
            }
            else if (analyzerArguments.SonarQubeData)
            {
                EVBENORLogger.LogError(CppAnalyzerResources.SonarQubeModeAvailableForEnterpriseLicenseOnly);
                analyzerArguments.SonarQubeData = false;
            }
            else if(analyzeModifiedFiles)
            {
                restrictionMessage = string.Format(AnalyzerResources.ModifiedFilesAnalysisEnterpriseLicenseOnly,
                    "analyzeModifiedFiles");
            }

            if(restrictionMessage is not null)
            {
                EVBENORLogger.LogError(restrictionMessage);
                return analysisRunState | AnalysisRunState.IncorrectLicense;
            }
        }

        // A process-wide setting read from the rules config for the target. It is set before any
        // suppress file is written in this run.
        SuppressionBaseHelper.IsDisableSuppressFileSorting = 
            EVBENORRulesConfigUtils.GetDisableSuppressFileSorting(targetPath, null);

        // Both suppress-only and parse-projects modes read projects without analyzing them, and
        // the options factory receives that as its template-report flag.
        var prepareTemplatePlog =
            analyzerArguments.SuppressAllMessages == AnalyzerArguments.SuppressAllSwitches.SuppressOnly ||
            analyzerArguments.ParseProjectsMode;

        // Option errors found by the factory are recorded as solution-level errors. They reach the
        // report when AnalysisResults.RetrieveSolutionErrors is drained.
        var optionsFactory = new AnalyzerOptionsFactory((string message) => AnalysisResults.AppendSolutionError(0, "", message, "", "",
            AnalyzerType.MSBuild));
        // The factory takes many positional booleans whose order must match its signature. Binary
        // logs are enabled by either the command-line flag or the logging system's own option.
        AnalyzerOptions options = optionsFactory.Get(analyzerArguments.Configuration, analyzerArguments.Platform, targetPath,
            analyzerArguments.Benchmark, analyzerArguments.LogCompilerErrors, _settings, licFilePath,
            analyzerArguments.Progress, intermodularAnalysisCpp,
            analyzeModifiedFiles, prepareTemplatePlog, false, timeLogger != null, analyzerArguments.CreateBinaryLogs || LoggingSystemManager.Get().Options.CreateBinaryLogs, analyzerArguments.AnalyzeProjectReferences, analyzerArguments);

        var toolsVersion = string.Empty;
        var sourceTreeRoot = string.Empty;
        var projectName = string.Empty;

        // Only for a solution are the source tree root (with a trailing separator) and project
        // name filled in. They are passed to the incremental scan's global properties; for a
        // project both stay empty.
        bool looksLikeSolutionName = EnvironmentUtils.IsTargetPathSolution(targetPath);
        IntermediateFilesManager.ShouldCleanupOnProcessExit = _settings.RemoveIntermediateFiles;

        if (looksLikeSolutionName)
        {
            sourceTreeRoot = Path.GetDirectoryName(targetPath) + Path.DirectorySeparatorChar;
            projectName = Path.GetFileNameWithoutExtension(targetPath);
        }

        EVBENORLogger.LogInfo(
            $"Using {options.AnalyzerThreadsCount} {(options.AnalyzerThreadsCount > 1 ? "threads" : "thread")} for analysis.");

        string ext = Path.GetExtension(targetPath);
        // Project reference analysis accepts only a .csproj target, compared case-insensitively.
        // For example, a .sln target with that flag is refused with GeneralException.
        if (options.AnalyzeProjectReferences && ext != null && ext.ToLower() != ".csproj")
        {
            EVBENORLogger.LogError(AnalyzerResources.UseSlnAndAnalyzeProjectReferencesFlag, targetPath);
            return AnalysisRunState.GeneralException;
        }

        Func<string> GetActualLicensePath = () =>
        {
            // Falls back to the default Unix license path when no license file was given. It is
            // used only for the logged configuration event.
            return string.IsNullOrEmpty(analyzerArguments.LicFile) ? LicenseInfoExtensions.GetDefaultLicensePathUnix() : analyzerArguments.LicFile;
        };

        var configurationEventBuilder = new LogEventBuilder<ConfigurationEvent>(() =>
        {
            var settings = SettingsUtils.GetLastLoadedSettings();
            var rulesConfig = options.GetAllMergedRulesConfigs();
            var groupActivationStates = rulesConfig.GetGroupActivationStates();
            var depCacheRoot = options.GetDependencyCachesRoot(null);
            var sourcesRoot = options.GetDependencyCachesSourcesRoot(null);

            // Each C++ category is reported as on when its settings switch is not disabled or when
            // the merged rules configs activate that analyzer group. For example,
            // DisableMISRAAnalysis true with an active MSBuildMisra group still logs cpp_misra as
            // true.
            return new ConfigurationEvent
            {
                analysisTimeout = (int)settings.AnalysisTimeout,
                analyzeModifiedFiles = options.AnalyzeModifiedFiles,
                annotations = rulesConfig.GetUserAnnotationsPathsWithConfigType().Select(e => e.PathToUserAnnotations).ToList(),
                autoSettingsImport = settings.AutoSettingsImport,
                categories = new ConfigurationEvent.WarningsCategories()
                {
                    cpp_autosar = settings.DisableAUTOSARAnalysis == false || groupActivationStates.Any(e => e.AnalyzerGroup == AnalyzerType.MSBuildAutosar),
                    cpp_cs = settings.DisableCSAnalysis == false || groupActivationStates.Any(e => e.AnalyzerGroup == AnalyzerType.MSBuildCS),
                    cpp_ga = settings.DisableGAAnalysis == false || groupActivationStates.Any(e => e.AnalyzerGroup == AnalyzerType.MSBuildGA),
                    cpp_misra = settings.DisableMISRAAnalysis == false || groupActivationStates.Any(e => e.AnalyzerGroup == AnalyzerType.MSBuildMisra),
                    cpp_op = settings.DisableOPAnalysis == false || groupActivationStates.Any(e => e.AnalyzerGroup == AnalyzerType.MSBuildOP),
                    cpp_owasp = settings.DisableOWASPAnalysis == false || groupActivationStates.Any(e => e.AnalyzerGroup == AnalyzerType.MSBuildOWASP),
                    cpp_x64 = settings.Disable64BitAnalysis == false || groupActivationStates.Any(e => e.AnalyzerGroup == AnalyzerType.MSBuildViva64),
                    cs_ga = !settings.DisableGAAnalysisCs,
                    cs_op = !settings.DisableOPAnalysisCs,
                    cs_owasp = !settings.DisableOWASPAnalysisCs,
                },
                createBinaryLogs = options.CreateBinaryLogs,
                defines = new ConfigurationEvent.Defines()
                {
                    appended = options.DefinesToAppend.ToList(),
                    excluded = options.DefinesToExclude.ToList(),
                },
                dependencyCache = new ConfigurationEvent.DependencyCache()
                {
                    path = string.IsNullOrEmpty(depCacheRoot) ? string.Empty : depCacheRoot,
                    sourcesRoot = !string.IsNullOrEmpty(sourcesRoot) ? sourcesRoot : string.Empty,
                    trackingMode = LoggingSystemTranslations.DependencyCacheTrackingMode(options.AnalyzeModifiedFilesMode)
                },
                disabledRules = rulesConfig.GetRulesActivationStates().Where(e => !e.IsActive).Select(e => e.RuleCode).ToList(),
                disableIncrementalPCHTracking = settings.DisableIncrementalPCHTracking,
                disableTemplateInstantiationCpp = settings.DisableTemplateInstantiationCpp,
                filteredOutMessagesSavingMode = LoggingSystemTranslations.FilteredOutMessagesSavingMode(options.FilteredOutMessagesSavingMode),
                hashOnlyMode = rulesConfig.IsHashOnly() ? "enabled" : "disabled",
                ignoreGlobalSettings = options.IgnoreGlobalSettings,
                incrementalAnalysisMode = LoggingSystemTranslations.IncrementalAnalysisMode(options.IncrementalAnalysis),
                incrementalAnalysisTimeout = options.GetIncrementalAnalysisTimeout().Seconds,
                intermodularAnalysisCpp = options.IntermodularAnalysisCpp,
                licFilePath = GetActualLicensePath(),
                misra = new ConfigurationEvent.Misra()
                {
                    cppVersion = LoggingSystemTranslations.MisraCppVersion(options.MisraCppVersion),
                    cVersion = LoggingSystemTranslations.MisraCVersion(options.MisraCVersion)
                },
                msBuildProperties = options.MSBuildProperties != null ? options.MSBuildProperties : new(),
                noNoise = settings.NoNoise,
                pathSettings = new ConfigurationEvent.PathSettings()
                {
                    excluded = settings.PathMasks.Concat(settings.FileMasks).Concat(rulesConfig.GetExcludePaths().Select(e => e.ExcludePath)).ToList(),
                    included = new(),
                    isolatedDirs = new(),
                    skipAnalysisFrom = new(),
                    skipSettingsFrom = new()
                },
                performPreBuildStep = settings.PerformPreBuildStep,
                performTFVCCheckout = settings.PerformTFVCCheckout,
                projects = new ConfigurationEvent.Projects()
                {
                    excluded = options.ExcludedProjects.ToList(),
                    included = options.SelectedProjects.ToList()
                },
                ruleConfigs = options.GetAllMergedRulesConfigs().EVBENORRulesConfigPaths.Select(e => new ConfigurationEvent.RuleConfig()
                {
                    filePath = e,
                    priority = -1
                }).ToList(),
                securityRelatedIssues = options.SecurityRelatedIssues.securityRelatedIssuesCli || options.SecurityRelatedIssues.securityRelatedIssuesXml,
                solutionDir = new ConfigurationEvent.SolutionDir()
                {
                    useAsDepCacheSourceTreeRoot = options.UseSolutionDirAsDepCacheSourceTreeRoot,
                    useAsInitial = string.IsNullOrEmpty(analyzerArguments.PlogPath),
                    useAsSourceTreeRoot = options.UseSolutionDirAsSourceTreeRoot,
                    ignoreUseAsSourceTreeRoot = options.IgnoreSolutionDirectoryAsSourceTreeRoot
                },
                sonarQubeMode = options.SonarQubeMode,
                suppressFiles = analyzerArguments.SuppressFilePath.Concat(SuppressionBaseHelper.GetSuppressFilesFromSolution(targetPath)).ToList(),
                suppressParsingError = rulesConfig.GetSuppressedCompilationErrorsItems().Any(),
                synchronizeSuppressFiles = !options.DisableSynchronizeSuppressFiles,
                targets =
                {
                    new ConfigurationEvent.Target()
                    {
                        // The Debug and AnyCPU defaults apply only to this logged event, when the
                        // options carry no configuration or platform.
                        configuration = !string.IsNullOrEmpty(options.TargetConfiguration) ? options.TargetConfiguration : "Debug",
                        path = options.TargetPath,
                        platform = !string.IsNullOrEmpty(options.TargetPlatform) ? options.TargetPlatform : "AnyCPU"
                    }
                },
                threads = options.AnalyzerThreadsCount,
                useOldCppParser = settings.UseOldCppParser
            };
        });
        LoggingSystemManager.Get().Log(ref configurationEventBuilder);

        if (LoggingSystemManager.Inited())
        {
            // Records dotnet --info from the user profile and from the target's directory. Each
            // entry is tagged with a fixed identifier, while later entries use project UUIDs.
            var firstSearchPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var secondSearchPath = Path.GetDirectoryName(Path.GetFullPath(analyzerArguments.FilePath));

            LogDotnetInfo(firstSearchPath, "00000000-0000-4000-8000-000000000000");
            LogDotnetInfo(secondSearchPath, "11111111-1111-4111-8111-111111111111");
        }

        // The scan returns the files needing analysis and an error code. The code is cast to
        // AnalysisRunState, so zero is expected to mean Success.
        var sourceFilesForAnalysis = IncrementalAnalysisManager.GetModifiedFiles(targetPath,
                            options.TargetPlatform,
                            options.TargetConfiguration,
                            Utils.GetGlobalProperties(
                                "",
                                "",
                                sourceTreeRoot,
                                projectName,
                                "",
                                analyzerArguments.MSBuildProperties),
                            options.IncrementalAnalysis,
                            out int sourceFilesForAnalysisErrorCode);

        var incrementalRunState = (AnalysisRunState)sourceFilesForAnalysisErrorCode;

        if(incrementalRunState is not AnalysisRunState.Success)
        {
            // The error text is the Description attribute of the scan state, with any trailing
            // semicolon trimmed and a period added.
            EVBENORLogger.LogError(
                AnalyzerResources.ErrorMessageParserIncremental,
                $"{ReflectionUtils.GetAttributes<System.ComponentModel.DescriptionAttribute, AnalysisRunState>(incrementalRunState).First().Description.TrimEnd(';')}.");
            analysisRunState |= incrementalRunState;

            //You can return this error if you didn't continue the analysis due to a failure in the generation   
            if (sourceFilesForAnalysis.Any() == false)
            {
                // With a failed scan and no files, the run ends here. A failed scan that still
                // produced files goes on with them.
                return analysisRunState;
            }
        }
        else if(options.IncrementalAnalysis is IncrementalAnalysisMode.ScanAndAnalyze or
            IncrementalAnalysisMode.Analyze)
        {
            // In the analyzing incremental modes, an empty list after a successful scan means
            // everything is up to date. Nothing further runs and no report is written.
            if (sourceFilesForAnalysis.Any() == false)
            {
                EVBENORLogger.LogInfo(AnalyzerResources.InfoAllFilesUpToDate);
                return analysisRunState;
            }
        }

        // The scan-only modes stop after the scan, before the report writer exists.
        if (options.IncrementalAnalysis == IncrementalAnalysisMode.Scan || options.IncrementalAnalysis == IncrementalAnalysisMode.AppendScan)
        {
            return analysisRunState;
        }

        var plogPath = analyzerArguments.PlogPath;
        // From here on _plog is non-null, so Run's finally block will stop its watcher.
        _plog = Plog.Create(plogPath, _settings, CancellationTokenSource.Token);

        SuppressionBaseHelper.Init(options.AnalyzerThreadsCount);

        // The license warning captured from settings loading is added to the report as one error
        // entry with empty project path and name.
        if (!string.IsNullOrEmpty(settingsContainsNonValidLicenseMessage))
        {
            var errors = new List<ErrorInfo>
            {
                new(settingsContainsNonValidLicenseMessage, string.Empty, string.Empty, null)
            };
            _plog.EnqueueErrors(string.Empty, string.Empty, errors);
        }

        // The second flag is true only when no dependency cache mode is in use.
        ProgressReporter progressReporter = new(
            options.DisplayProgress, 
            dependencyCacheMode == DependencyCacheMode.NotUseCache,
            writeToStdout);

        // Runs for every analyzed unit. The unit's errors are merged with pending solution errors,
        // marked against suppress files, then sent to stdout or queued in the report. When
        // eventArgs.Errors is non-null, that same list is extended in place.
        progressReporter.UnitExecuted += delegate (object? sender, AnalysisExecutedEventArgs eventArgs)
        {
            var errors = eventArgs.Errors ?? new List<ErrorInfo>();
            errors.AddRange(AnalysisResults.RetrieveSolutionErrors());

            SuppressionBaseHelper.MarkSuppressedMessages(
                eventArgs.ProjectPath,
                errors,
                eventArgs.ProjectName,
                targetPath,
                eventArgs.GlobalMSBuildProjectProperties,
                options.DisableSynchronizeSuppressFiles);

            AppendAnalyzerWarnings(
                writeToStdout,
                analyzerArguments.RedirectOutputToLog,
                _plog,
                sender as ProgressReporter,
                errors,
                eventArgs);
        };

        bool needToResetTemporaryFiles = false;

        // A non-null version means EVBENOR_VERSION was set in the rules config, and the resource
        // message naming that setting is logged.
        options.GetPVSInstallPath(out Version shortEVBENOR_VERSIONFromEvbenorRulesConfig, out string _);

        if (shortEVBENOR_VERSIONFromEvbenorRulesConfig != null)
        {
            EVBENORLogger.LogInfo(Resources.SettingOnlyAvailableUnderWindows, "EVBENOR_VERSION");
        }

        // The using block disposes the parser on every return inside it, including the early
        // returns for suppress-only, parse-projects, cache validation and fully filtered runs.
        using (SolutionParser parser = new(_settings, options,
            CancellationTokenSource.Token,
            progressReporter, LicenseStatus, MSBuildUtils.CreateProjectCollection(), needToResetTemporaryFiles, _evaluationErrorLogger))
        {
            IReadOnlyCollection<IProjectBox> projects = new List<IProjectBox>();
            List<string> projectsFromSolution = new();
            EVBENORLogger.LogInfo(Resources.StaringParsing);

            // Projects of the kind detected by Utils.IsUnrealEngineSolution are not parsed, so
            // projects stays empty for them. Otherwise, in the analyzing incremental modes,
            // parsing is limited to the modified files, or only the tools version is read for a
            // solution with no files. Every other case parses the whole target.
            if (!ueSolutionIsProcessing)
            {
                if (options.IncrementalAnalysis == IncrementalAnalysisMode.ScanAndAnalyze || 
                    options.IncrementalAnalysis == IncrementalAnalysisMode.Analyze)
                {
                    if (!options.EvaluationOnly)
                    {
                        if (sourceFilesForAnalysis.Any())
                            analysisRunState |= parser.ParseSolution(targetPath, out projects, out toolsVersion, sourceFilesForAnalysis);
                        else if(looksLikeSolutionName)
                            toolsVersion = MSBuildUtils.GetToolsVersionFromSolution(targetPath);
                    }
                    else
                        analysisRunState |= parser.ParseSolution(targetPath, out projects, out toolsVersion, null);
                }
                else
                    analysisRunState |= parser.ParseSolution(targetPath, out projects, out toolsVersion, null);

                projectsFromSolution = parser.PathsToProjectsOfSolution;
            }

            if (intermodularAnalysisCpp)
            {
                EVBENORLogger.LogInfo(Resources.IntermodularAnalysisEnable);
            }

            // The filter is lazy, but projects is not reassigned afterwards, so every enumeration
            // sees the same boxes.
            var projectBoxesWithTasks = projects.OfType<IProjectBoxWithTasks>();

            // On each stage change, the total task count is recomputed from the boxes with tasks
            // for the new stage.
            progressReporter.StageChanged += (object sender, AnalysisStageChangedEventArgs args) => {
                progressReporter.SetTotalTasksCount(projectBoxesWithTasks, args.AnalysisStage);
            };

            var dotNetAnalysisObjects = projects.OfType<DotNetProjectBox>().ToList();
            bool thereAreDotNetProjects = dotNetAnalysisObjects.Count > 0;

            /* Ideally all filters should be processed already on IProjectBox level and 
            DotNetProjectBox should be in the same world as all the other ones. But 
            currently we have to convert its tasks somehow into CSharpSourceFileTask 
            and apply filters manually */
            if (sourceFilesFilters != null)
            {
                // Filtering is applied to a copy of the loaded filters. The filters object itself
                // is kept for the filtered-count check after analysis.
                ApplySourceFileFilters(sourceFilesFilters.Copy(), dotNetAnalysisObjects);
            }

            var analyzableProjectBoxes = projects.OfType<EvaluationProjectBox>().ToList();

            // These static fields must be set before any SuppressionBaseHelper call below that
            // works on projects or suppress files.
            SuppressionBaseHelper.ProjectCollection = parser.ProjectCollection;
            SuppressionBaseHelper.SuppressFileFromFlagPath = analyzerArguments.SuppressFilePath;

            switch(analyzerArguments.SuppressAllMessages)
            {
                case AnalyzerArguments.SuppressAllSwitches.SuppressOnly:
                    // The watcher is stopped before suppressing messages from the existing report.
                    // That report is read back from plogPath rather than produced by this run.
                    _plog.StopWatcher();

                    analysisRunState |= SuppressionBaseHelper.SuppressMessagesFromLog(
                        plogPath,
                        analyzerArguments.Progress,
                        ueSolutionIsProcessing,
                        analyzableProjectBoxes,
                        targetPath,
                        _settings);
                    return analysisRunState;
            }

            if (analyzerArguments.ParseProjectsMode)
            {
                _plog.StopWatcher();
                // A solution path is passed only when the target looks like a solution, together
                // with the project paths the parser found in it.
                string sln = looksLikeSolutionName ? targetPath : null;
                analysisRunState |= StandaloneSolutionParser.ParseProjects(
                    analyzableProjectBoxes,
                    sln,
                    options.TargetConfiguration,
                    options.TargetPlatform,
                    projectsFromSolution);
                return analysisRunState;
            }

            if (!thereAreDotNetProjects)
            {
                if (!CancellationTokenSource.Token.IsCancellationRequested)
                {
                    EVBENORLogger.LogError(AnalyzerResources.ErrorMessageNoProjectsInConfiguration);
                    // A missing-projects error adds GeneralException only when nothing else has
                    // been recorded yet, and not when the run was cancelled. The run then
                    // continues to write the report.
                    if (analysisRunState == AnalysisRunState.Success)
                    {
                        analysisRunState |= AnalysisRunState.GeneralException;
                    }
                }
            }

            if (MSBuildUtils.TryGetVCPathExceptionMessage(out string messageFromVCPathException))
            {
                EVBENORLogger.LogError(messageFromVCPathException);
            }

            if (parser.HasTarget)
            {
                // Uses the second element of each project's value tuple together with its key to
                // refresh the inter-project suppress cache for the target.
                SuppressionBaseHelper.RefreshInterProjectCache(parser.AllProjectsToNeedAnalyzeAndProperties.Select(dictEntry => (dictEntry.Key, dictEntry.Value.Item2)), targetPath);
            }
            if (LoggingSystemManager.Inited())
            {
                foreach (var projectBox in projects)
                {
                    {
                        var projectReferencesEventBuilder = new LogEventBuilder<ProjectReferencesEvent>(() =>
                        {
                            // References are the evaluated includes of Reference, ProjectReference
                            // and PackageReference items, logged per project under its UUID.
                            return new ProjectReferencesEvent
                            {
                                projectId = LoggingSystemUuidManager.GetUuidFor(projectBox.EvalProject),
                                references = projectBox.EvalProject.Items
                                .Where(i => i.ItemType is "Reference" or "ProjectReference" or "PackageReference")
                                .Select(i => i.EvaluatedInclude)
                                .ToList()
                            };
                        });
                        LoggingSystemManager.Get().Log(ref projectReferencesEventBuilder);

                        if (projectBox is IProjectBoxWithTasks projectBoxWithTasks)
                        {
                            // Per-project options merge that project's rules configs. The
                            // per-project event therefore can differ from the solution-wide
                            // configuration event.
                            var projectOptions = options.WithProjectPVSRulesConfigs(projectBoxWithTasks);

                            var projectId = LoggingSystemUuidManager.GetUuidFor(projectBox.EvalProject);
                            var projectRulesConfig = projectOptions.GetAllMergedRulesConfigs();
                            var settings = SettingsUtils.GetLastLoadedSettings();
                            var analysisGroups = projectRulesConfig.GetGroupActivationStates();

                            var projectConfigurationEventBuilder = new LogEventBuilder<ProjectConfigurationEvent>(() =>
                            {
                                ProjectConfigurationEvent projectConfigurationEvent = new ProjectConfigurationEvent
                                {
                                    projectId = projectId
                                };
                                // The timeout is the last entry of the project's timeout list, or
                                // 0 when there is none.
                                projectConfigurationEvent.analysisTimeout = (int)(projectRulesConfig.GetAnalysisTimeouts().Any()
                                    ? projectRulesConfig.GetAnalysisTimeouts().Last().TimeoutInMiliseconds
                                    : 0);
                                projectConfigurationEvent.annotations = projectRulesConfig.GetUserAnnotationsPathsWithConfigType().Select(e => e.PathToUserAnnotations).ToList();
                                projectConfigurationEvent.categories = new ProjectConfigurationEvent.WarningsCategories
                                {
                                    cpp_autosar = settings.DisableAUTOSARAnalysis == false || analysisGroups.Any(e => e.AnalyzerGroup == AnalyzerType.MSBuildAutosar),
                                    cpp_cs = settings.DisableCSAnalysis == false || analysisGroups.Any(e => e.AnalyzerGroup == AnalyzerType.MSBuildCS),
                                    cpp_ga = settings.DisableGAAnalysis == false || analysisGroups.Any(e => e.AnalyzerGroup == AnalyzerType.MSBuildGA),
                                    cpp_misra = settings.DisableMISRAAnalysis == false || analysisGroups.Any(e => e.AnalyzerGroup == AnalyzerType.MSBuildMisra),
                                    cpp_op = settings.DisableOPAnalysis == false || analysisGroups.Any(e => e.AnalyzerGroup == AnalyzerType.MSBuildOP),
                                    cpp_owasp = settings.DisableOWASPAnalysis == false || analysisGroups.Any(e => e.AnalyzerGroup == AnalyzerType.MSBuildOWASP),
                                    cpp_x64 = settings.Disable64BitAnalysis == false || analysisGroups.Any(e => e.AnalyzerGroup == AnalyzerType.MSBuildViva64),
                                    cs_ga = !settings.DisableGAAnalysisCs,
                                    cs_op = !settings.DisableOPAnalysisCs,
                                    cs_owasp = !settings.DisableOWASPAnalysisCs,
                                };
                                projectConfigurationEvent.createBinaryLogs = projectOptions.CreateBinaryLogs;
                                projectConfigurationEvent.disabledRules = projectRulesConfig.GetRulesActivationStates().Where(e => !e.IsActive).Select(e => e.RuleCode).ToList();
                                projectConfigurationEvent.disableTemplateInstantiationCpp = settings.DisableTemplateInstantiationCpp;
                                projectConfigurationEvent.incrementalAnalysisMode = LoggingSystemTranslations.IncrementalAnalysisMode(projectOptions.IncrementalAnalysis);
                                projectConfigurationEvent.misra = new ProjectConfigurationEvent.Misra
                                {
                                    cppVersion = LoggingSystemTranslations.MisraCppVersion(projectOptions.MisraCppVersion),
                                    cVersion = LoggingSystemTranslations.MisraCVersion(projectOptions.MisraCVersion)
                                };
                                projectConfigurationEvent.pathSettings = new ProjectConfigurationEvent.PathSettings
                                {
                                    excluded = settings.PathMasks.Concat(settings.FileMasks).Concat(projectRulesConfig.GetExcludePaths().Select(e => e.ExcludePath)).ToList(),
                                    included = new(),
                                    isolatedDirs = new(),
                                    skipAnalysisFrom = new(),
                                    skipSettingsFrom = new()
                                };
                                projectConfigurationEvent.ruleConfigs =
                                projectOptions.GetAllMergedRulesConfigs().EVBENORRulesConfigPaths.Select(e => new ProjectConfigurationEvent.RuleConfig()
                                {
                                    filePath = e,
                                    priority = -1
                                }).ToList();
                                projectConfigurationEvent.securityRelatedIssues = projectOptions.SecurityRelatedIssues.securityRelatedIssuesCli || projectOptions.SecurityRelatedIssues.securityRelatedIssuesXml;
                                // Suppress paths are found from the project's full path and its
                                // global MSBuild properties. Output values not needed here are
                                // discarded.
                                projectConfigurationEvent.suppressFiles =
                                    SuppressionUtils.GetSuppressPaths(projectBox.EvalProject.FullPath, projectBox.EvalProject.GlobalProperties.ToDictionary(entry => entry.Key, entry => entry.Value), null, out _, null, null);
                                projectConfigurationEvent.suppressParsingError = projectRulesConfig.GetSuppressedCompilationErrorsItems().Any();
                                projectConfigurationEvent.targets.Add(new()
                                {
                                    configuration = projectBox.EvalProject.GetPropertyValue("Configuration"),
                                    path = projectOptions.TargetPath,
                                    platform = projectBox.EvalProject.GetPropertyValue("Platform")
                                });
                                projectConfigurationEvent.useOldCppParser = settings.UseOldCppParser;
                                return projectConfigurationEvent;
                            });
                            LoggingSystemManager.Get().Log(ref projectConfigurationEventBuilder);

                            // Runs dotnet --info in each project's directory and tags it with that
                            // project's UUID.
                            LogDotnetInfo(Path.GetDirectoryName(projectBox.EvalProject.FullPath), projectId);
                        }
                    }
                }
            }

            var analysisStage = AnalysisStage.Analyzation;

            // Logs a unique error when solution-dir-as-source-tree-root is ignored while the
            // options or settings also ask for it.
            if (parser.AnalyzerOptions.IgnoreSolutionDirectoryAsSourceTreeRoot)
            {
                if (parser.AnalyzerOptions.UseSolutionDirAsSourceTreeRoot || _settings.UseSolutionDirAsSourceTreeRoot)
                {
                    EVBENORLogger.LogUniqueError(AnalyzerResources.OverlappingUseSolutionDirAsSourceTreeRootWithCMDArgument);
                }
            }

            // Also conflicting: an explicit dependency cache sources root together with the
            // solution directory used as the dependency cache source tree root.
            if (!string.IsNullOrEmpty(analyzerArguments.DependencyCacheSourcesRoot) && parser.AnalyzerOptions.UseSolutionDirAsDepCacheSourceTreeRoot)
            {
                EVBENORLogger.LogUniqueError(string.Format(AnalyzerResources.OverlappingUseSolutionDirAsDepCacheSourceTreeRootWithCMDArgument,
                    "//V_SOLUTION_DIR_AS_SOURCE_TREE_ROOT",
                    "dependencyCacheSourcesRoot",
                    'R'));
            }

            // AUTOSAR combined with MISRA C++ 2023 stops the run. In stdout mode it is reported as
            // a V020 entry on stdout, otherwise as a unique error, and GeneralException is ORed
            // into the result.
            if (parser.AnalyzerOptions.IsAutosarUseWithMisraCpp2023())
            {
                if (analyzerArguments.WriteToStdout)
                {
                    var err = new ErrorInfo
                    {
                        Message = Resources.AutosarAndMISRACpp2023,
                        ErrorCode = "V020"
                    };
                    progressReporter.WriteErrorInfoToStdout(err);
                }
                else
                {
                    EVBENORLogger.LogUniqueError(Resources.AutosarAndMISRACpp2023);
                }

                var analysisRunStateResult = (int)analysisRunState | (int)AnalysisRunState.GeneralException;
                analysisRunState = (AnalysisRunState)analysisRunStateResult;

                return (AnalysisRunState)analysisRunStateResult;
            }

            // These handlers attach to static DependencyCache events, so every cache created
            // during this run reports root, load, save and hashing failures through them.
            DependencyCache.RootPathUnresolved += delegate (object? sender, DependencyCache.RootPathUnresolvedEventArgs e)
            {
                EVBENORLogger.LogError(string.Format(AnalyzerResources.WarningMessageCacheWithoutRootPath,
                    ((DependencyCache)sender!).ProjectFileName,
                    "dependencyCacheSourcesRoot"));
            };
            DependencyCache.LoadError += delegate (object? sender, DependencyCache.LoadErrorEventArgs e)
            {
                EVBENORLogger.LogError(string.Format(AnalyzerResources.ErrorMessageDepGraphLoadError,
                    ((DependencyCache)sender!).ProjectFileName,
                    Environment.NewLine + e.Message));
            };
            DependencyCache.SaveError += delegate (object? sender, DependencyCache.SaveErrorEventArgs e)
            {
                EVBENORLogger.LogError(string.Format(AnalyzerResources.ErrorMessageDepGraphSaveError,
                    ((DependencyCache)sender!).ProjectFileName,
                    Environment.NewLine + e.Message));
            };
            DependencyCache.MakeHashError += delegate (object? sender, DependencyCache.MakeHashErrorEventArgs e)
            {
                EVBENORLogger.LogError(string.Format(AnalyzerResources.WarningMessageCouldNotMakeHash,
                    ((DependencyCache)sender!).ProjectFileName,
                    Environment.NewLine + e.Message));
            };

            // Validates the cache paths for each project with tasks, but only in modified-files
            // and source-file modes. The first failing project ends the run with GeneralException
            // after its reason is logged.
            if (dependencyCacheMode == DependencyCacheMode.AnanlyzeChangedFiles ||
                dependencyCacheMode == DependencyCacheMode.AnalyzeSourceFiles)
            {
                foreach (var projectBox in projectBoxesWithTasks)
                {
                    // Hashes are stored when modified-files analysis is on or when hashes should
                    // be appended to the cache. The last constructor flag selects tracking by file
                    // modification time.
                    var analyzeModifiedFilesOption = options.AnalyzeModifiedFiles || options.AppendHashToCache;
                    var dependencyCache = new DependencyCache(projectBox.Path, projectBox.Tasks.Select(x => x.SourceFilePath).ToList(),
                        options.GetDependencyCachesRoot(projectBox), options.GetDependencyCachesSourcesRoot(projectBox), 
                        analyzeModifiedFilesOption, options.AnalyzeModifiedFilesMode == DependencyCacheTrackingMode.FileModificationTime);

                    DependencyCache.ValidationResult validationResult = dependencyCache.ValidateFilePath();
                    switch (validationResult)
                    {
                        case DependencyCache.ValidationResult.DepCacheSourceRootNotSpecified:
                            EVBENORLogger.LogUniqueError(string.Format(AnalyzerResources.ErrorDepCacheSourceRootNotSpecified,
                                "dependencyCacheSourcesRoot", 'R'));
                            break;
                        case DependencyCache.ValidationResult.DepCacheSourceRootNotCorrect:
                            EVBENORLogger.LogUniqueError(string.Format(AnalyzerResources.ErrorDepCacheSourceRootNotCorrect,
                                "dependencyCacheSourcesRoot", 'R'));
                            break;
                    }

                    if (validationResult != DependencyCache.ValidationResult.Success)
                    {
                        analysisRunState |= AnalysisRunState.GeneralException;
                        return analysisRunState;
                    }
                }
            }

            EVBENORLogger.LogInfo("Starting analysis.");

            var additionalSourceFilesCount = 0;

            // The started event is raised before DotNetAnalyzer runs so that progress totals exist
            // when units begin reporting.
            if (thereAreDotNetProjects)
            {
                TriggerOnAnalysisStartedIfNotCalled(
                    progressReporter, 
                    projectBoxesWithTasks, 
                    analysisStage);

                using (var dotNetAnalyzer = new DotNetAnalyzer(_settings, parser.AnalyzerOptions, CancellationTokenSource.Token, LicenseStatus, progressReporter, true, null, dependencyCacheMode))
                {
                    // The analyzer receives the flags gathered so far and its result is ORed in.
                    analysisRunState |= dotNetAnalyzer.AnalyzeProjects(
                        dotNetAnalysisObjects,
                        analysisRunState,
                        timeLogger);

                    if (options.SonarQubeMode)
                    {
                        // SonarQubeMode data is written after the analysis, using the source tree
                        // root from the settings and the settings path returned by
                        // ProcessSettings.
                        SonarQubeHelper.WriteSonarQubeData(dotNetAnalysisObjects, _settings.SourceTreeRoot, settingWithLicensePath);
                    }
                }
            }

            // Does nothing if the started event was already raised above, and raises it with no
            // extra files when no .NET project ran.
            TriggerOnAnalysisStartedIfNotCalled(
                progressReporter,
                projectBoxesWithTasks,
                analysisStage);

            if (sourceFilesFilters != null)
            {
                // additionalSourceFilesCount starts at 0, so it equals the task count left after
                // filtering. When it is zero, the run returns before the report and suppress files
                // are written.
                additionalSourceFilesCount += dotNetAnalysisObjects.Sum(p => p.TasksForAnalysisCount);
                if(additionalSourceFilesCount == 0)
                {
                    EVBENORLogger.LogInfo(AnalyzerResources.ErrorMessageAllFilesFilteredOut);
                    return analysisRunState;
                }
            }
        }

        // Any solution errors still pending after the per-unit handler are sent to stdout or
        // queued in the report.
        AppendAnalyzerWarningsAfterAllSourceFilesAnalyzed(AnalysisResults.RetrieveSolutionErrors(), progressReporter);

        if (!writeToStdout)
        {
            // The report file is written only outside stdout mode, because stdout mode has already
            // printed each message. The flag asks the writer to suppress messages in
            // AnalyzeAndSuppress mode.
            analysisRunState |= _plog.WritePlog(plogPath, targetPath, toolsVersion,
                analyzerArguments.SuppressAllMessages == AnalyzerArguments.SuppressAllSwitches.AnalyzeAndSuppress, options);
            EVBENORLogger.LogInfo(Resources.AnalyzerReportSavedToFile, PathUtils.NormalizePath(plogPath));
        }

        // Suppress file changes collected during the run are saved after the report has been
        // written.
        SuppressionBaseHelper.SaveAllChanges();

        // Temporary files of the Analyze incremental mode are deleted only when the settings ask
        // for intermediate files to be removed.
        if(options.IncrementalAnalysis == IncrementalAnalysisMode.Analyze && _settings.RemoveIntermediateFiles)
        {
            IncrementalAnalysisManager.DeleteTemporaryFiles();
        }

        SuppressionBaseHelper.ClearProjectNamesToSuppressPaths();

        // A suppression error at any stage of the run adds GeneralException at the end.
        if (SuppressionBaseHelper.ErrorWasEncountered)
        {
            analysisRunState |= AnalysisRunState.GeneralException;
        }

        return analysisRunState;
    }

    /// <summary>
    /// A relative path is joined to the current directory without normalization, so segments such
    /// as ".." remain in the result.
    /// </summary>
    private static string GetFullTargetPath(string path)
    {
        if (!Path.IsPathRooted(path))
        {
            return Path.Combine(Environment.CurrentDirectory, path);
        }

        return path;
    }

    private static void PrintMassageAboutBinaryLogs()
    {
        // The path reported is the logger's binary-log temp directory.
        EVBENORLogger.LogInfo(AnalyzerResources.MSBuildBinaryLogsGenerated + ": '" + EVBENORLogger.TempDirForBinaryLogs + "'");
    }

    private static string GetTempLicensePath()
    {
        // A new GUID name in the temp directory, with no extension, so concurrent runs do not
        // collide. The file exists only if GenerateLicFile created it.
        return Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString());
    }

    private static bool ProcessVerboseParserMode(string[] args, out int exitCode)
    {
        int specialModeExitCode = 0;

        // Starts true and is set false only when the parser reports an argument name other than
        // suppression.
        bool isVerboseModeExecuted = true;
        using (var parser = new CommandLine.Parser
            (
                (CommandLine.ParserSettings parsingSettings) =>
                {
                    // Parsing is case-sensitive and rejects unknown arguments. Help goes to
                    // standard error.
                    parsingSettings.HelpWriter = Console.Error;
                    parsingSettings.CaseSensitive = true;
                    parsingSettings.IgnoreUnknownArguments = false;
                    parsingSettings.MutuallyExclusive = true;
                }
            ))
        {
            parser.ParseArgumentsStrict(args, new AdditionalWorkingModesParser(), (string argName, object? argInstance) =>
               {
                   switch (argName)
                   {
                       case "suppression":
                           {
                               // The suppression mode's result becomes the exit code, and the
                               // caller returns it without running the analyzer.
                               specialModeExitCode =
                                   (int)LaunchSuppressionMode(argInstance as SuppressionArguments, args);
                               break;

                           }
                       default:
                           {
                               isVerboseModeExecuted = false;
                               break;
                           }
                   }
               },
               () => { });
        }

        exitCode = specialModeExitCode;
        return isVerboseModeExecuted;
    }
    
    public static void LogDotnetInfo(string cwd, string id)
    {
        // The dotnet executable is resolved with an empty environment dictionary from cwd, and
        // only for logging. The process itself is started as plain dotnet.
        string dotnetPath = global::ProcessUtils.GetFullExePath("dotnet", new System.Collections.Generic.Dictionary<string, string>(), cwd);
        string dotnetOutput = string.Empty;

        try
        {
            // Any exception from running dotnet --info leaves the output empty, so a missing
            // dotnet only produces an entry with no info lines.
            dotnetOutput = global::ProcessRunner.Run("dotnet", "--info", cwd).Output;
        }
        catch
        {
            dotnetOutput = string.Empty;
        }

        var dotnetInfoBuilder = new LogEventBuilder<CsDotnetInfo>(() =>
            {
                // The output is split into lines with empty lines removed.
                return new() { target = id, cwd = cwd, filePath = dotnetPath, info = dotnetOutput.Split(new[] { System.Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList() };
            });
        LoggingSystemManager.Get().Log(ref dotnetInfoBuilder);
    }

    private static void LogWarningMessageArgumentsNoUsingInMode(
        SuppressionArguments suppressionArguments,
        bool separateLoggedInfoWithNewLine = true)
    {
        var suppressionMode = suppressionArguments.Mode;
        // Warns about suppression arguments that the chosen mode ignores. Each warning is framed
        // by blank lines unless separateLoggedInfoWithNewLine is false.
        switch (suppressionMode)
        {
            // MarkAsPrimary is used only in the Suppress and CreateEmptySuppressFiles modes.
            case SuppressionArguments.SuppresionMode.UnSuppress:
            case SuppressionArguments.SuppresionMode.FilterFromSuppress:
            case SuppressionArguments.SuppresionMode.CountSuppressedMessages:
            case SuppressionArguments.SuppresionMode.UpdateSuppressFiles:
            case SuppressionArguments.SuppresionMode.SortSuppressedMessages:

                // The modes listed above share this check, and each ignores MarkAsPrimary.
                if (suppressionArguments.MarkAsPrimary)
                {
                    if (separateLoggedInfoWithNewLine)
                    {
                        EVBENORLogger.LogInfoNewLine();
                    }

                    EVBENORLogger.LogInfo(Resources.SuppressionFilterArgumentWillBeIgnored,
                        "markAsPrimary", 'M', suppressionMode);

                    if (separateLoggedInfoWithNewLine)
                    {
                        EVBENORLogger.LogInfoNewLine();
                    }
                }
                break;
        }

        // SuppressFilePattern is used only in the Suppress, UnSuppress and CreateEmptySuppressFiles modes.
        if (SuppressionArguments.SuppresionMode.FilterFromSuppress <= suppressionMode
            && suppressionMode <= SuppressionArguments.SuppresionMode.SortSuppressedMessages
            && !string.IsNullOrWhiteSpace(suppressionArguments.SuppressFilePattern))
        {
            // The range test above depends on the declaration order of SuppresionMode. Reordering
            // that enum changes which modes warn about suppressFilePattern and about the message
            // filters.
            if (separateLoggedInfoWithNewLine)
            {
                EVBENORLogger.LogInfoNewLine();
            }

            EVBENORLogger.LogInfo(Resources.SuppressionFilterArgumentWillBeIgnored,
                "suppressFilePattern", 'P', suppressionMode);

            if (separateLoggedInfoWithNewLine)
            {
                EVBENORLogger.LogInfoNewLine();
            }
        }

        // Message filters are used only in the Suppress and UnSuppress modes.
        if (SuppressionArguments.SuppresionMode.CreateEmptySuppressFiles <= suppressionMode &&
            suppressionMode <= SuppressionArguments.SuppresionMode.SortSuppressedMessages)
        {
            if (suppressionArguments.Groups is not null && suppressionArguments.Groups.Any())
            {
                if (separateLoggedInfoWithNewLine)
                {
                    EVBENORLogger.LogInfoNewLine();
                }

                EVBENORLogger.LogInfo(Resources.SuppressionFilterArgumentWillBeIgnored,
                    "groups", 'g', suppressionMode);

                if (separateLoggedInfoWithNewLine)
                {
                    EVBENORLogger.LogInfoNewLine();
                }
            }

            if (suppressionArguments.ErrorCodes is not null && suppressionArguments.ErrorCodes.Any())
            {
                if (separateLoggedInfoWithNewLine)
                {
                    EVBENORLogger.LogInfoNewLine();
                }

                EVBENORLogger.LogInfo(Resources.SuppressionFilterArgumentWillBeIgnored,
                    "errorCodes", 'E', suppressionMode);

                if (separateLoggedInfoWithNewLine)
                {
                    EVBENORLogger.LogInfoNewLine();
                }
            }

            if (suppressionArguments.Files is not null && suppressionArguments.Files.Any())
            {
                if (separateLoggedInfoWithNewLine)
                {
                    EVBENORLogger.LogInfoNewLine();
                }

                EVBENORLogger.LogInfo(Resources.SuppressionFilterArgumentWillBeIgnored,
                    "files", 'f', suppressionMode);

                if (separateLoggedInfoWithNewLine)
                {
                    EVBENORLogger.LogInfoNewLine();
                }
            }
        }

        // The analyzer report is ignored only in the CreateEmptySuppressFiles mode.
        if (suppressionMode == SuppressionArguments.SuppresionMode.CreateEmptySuppressFiles
            && !string.IsNullOrWhiteSpace(suppressionArguments.AnalyzerReport))
        {
            if (separateLoggedInfoWithNewLine)
            {
                EVBENORLogger.LogInfoNewLine();
            }

            EVBENORLogger.LogInfo(Resources.SuppressionFilterArgumentWillBeIgnored,
                "analyzerReport", 'R', suppressionMode);

            if (separateLoggedInfoWithNewLine)
            {
                EVBENORLogger.LogInfoNewLine();
            }
        }
    }

    /// <summary>
    /// Runs a suppression operation on suppress files and project files. It validates arguments,
    /// loads settings and checks for an enterprise license, then parses the target and performs the
    /// selected mode. Afterwards it unloads the projects before rewriting changed project files,
    /// and finally reports or records what it modified.
    /// </summary>
    private static AnalysisRunState LaunchSuppressionMode(SuppressionArguments? argsInstance, string[] args)
    {
        var analysisRunState = AnalysisRunState.Success;
        // When the mode parser supplies no instance, the whole argument list is parsed again as
        // SuppressionArguments, and a failure throws with GeneralException.
        SuppressionArguments suppressionArguments = argsInstance ?? ParseArguments<SuppressionArguments, AnalysisRunState>(args, AnalysisRunState.GeneralException);

        // Besides checking, validation makes the target, report and modified-files log paths
        // absolute and strips blank list entries. Everything below relies on that.
        ValidateSuppressionArguments(suppressionArguments);

        if (Utils.IsUnrealEngineProject(suppressionArguments.Target))
        {
            EVBENORLogger.LogInfo(Utils.GetObmeRixNotSuppportAnalysisUEProjectsCmdMessage());
            return AnalysisRunState.GeneralException;
        }

        if (EnvironmentUtils.IsWindows)
        {
            SettingsSpecific.OnSettingsContainsNonValidLicense +=
                (object sender, SettingsUtils.SettingsContainsNonValidLicenseEventArgs e) =>
            {
                EVBENORLogger.LogInfo(string.Format(AnalyzerResources.InfoSpecifiedSettingsContainsNonValidLicenseData, e.SpecifiedSettingsPath, e.DefaultSettingsPath));
            };
        }

        if (!string.IsNullOrWhiteSpace(suppressionArguments.LicFile) && !File.Exists(suppressionArguments.LicFile))
        {
            throw new CommandlineArgumentException<AnalysisRunState>(
                    string.Format(AnalyzerResources.ErrorMessageCouldNotFindLicFile, suppressionArguments.LicFile),
                    AnalysisRunState.GeneralException);
        }

        // A temporary license path is produced here as well, and ProcessSettings may write it on
        // Windows.
        var licFilePath = GetTempLicensePath();
        suppressionArguments.SettingsPath = ProcessSettings(suppressionArguments.SettingsPath,
            suppressionArguments.SourceTreeRoot, licFilePath, out string settingWithLicensePath, null, suppressionArguments.LicFile);

        var suppressionMode = suppressionArguments.Mode;
        switch (suppressionMode)
        {
            // These modes read an existing analyzer report, so its path must be given and the file
            // must exist.
            case SuppressionArguments.SuppresionMode.Suppress:
            case SuppressionArguments.SuppresionMode.UnSuppress:
            case SuppressionArguments.SuppresionMode.FilterFromSuppress:
            case SuppressionArguments.SuppresionMode.UpdateSuppressFiles:
                CheckAnalyzerReportArgument(suppressionArguments.AnalyzerReport);
                break;
            default: break;
        }

        // Missing suppress files are an error in every mode except Suppress.
        CheckSuppressFiles(suppressionMode != SuppressionArguments.SuppresionMode.Suppress,
                suppressionArguments.SuppressFilePath.ToArray());

        LogWarningMessageArgumentsNoUsingInMode(suppressionArguments, true);

        InitializeMSBuildEnvironment();
        BuildToolsUtils.InitializeBuildToolsEnvironment(suppressionArguments.LogCompilerErrors);

        //Licensing.
        LicenseStatus = new LicenseInfo();
        // The license is reloaded with diagnostics off, and the expiration check below cannot be
        // disabled in this mode.
        LicenseStatus.Reload(_settings, null, suppressionArguments.LicFile, false);

        bool needRenew;
        if (!LicenseUtils.CheckLicense(LicenseStatus,
                false, out needRenew))
        {
            return AnalysisRunState.IncorrectLicense;
        }

        // Suppression mode needs an enterprise license, and the result is IncorrectLicense
        // otherwise.
        if (LicenseStatus.LicenseType != LicenseInfoExtensions.LicenseTypes.EnterpriseLicense)
        {
            EVBENORLogger.LogError(Resources.SuppressionModeNonEnterpriseLicenseRestrictionMessage,
                        "suppression");
            return (analysisRunState | AnalysisRunState.IncorrectLicense);
        }

        string targetPath = suppressionArguments.Target;

        var optionsFactory = new AnalyzerOptionsFactory((string message) => AnalysisResults.AppendSolutionError(0, "", message, "", "",
            AnalyzerType.MSBuild));
        // The positional arguments must follow the factory signature. Here the template-report
        // flag is true and the other booleans are false. No AnalyzerArguments are passed, only the
        // MSBuild properties.
        AnalyzerOptions options = optionsFactory.Get(suppressionArguments.Configuration,
            suppressionArguments.Platform, targetPath,
            false,
            suppressionArguments.LogCompilerErrors,
            _settings, licFilePath,
            suppressionArguments.Progress,
            false,
            false,
            true,
            false,
            false,
            false,
            false,
            null,
            suppressionArguments.MSBuildProperties);

        SuppressionBaseHelper.Init(options.AnalyzerThreadsCount);

        var toolsVersion = string.Empty;
        Dictionary<string, (string, Encoding)>? modifiedProjects = null;
        IEnumerable<string> updateVersions = Enumerable.Empty<string>();

        IReadOnlyCollection<IProjectBox> projects = new List<IProjectBox>();
        // The parser is declared outside the using statement so that it can be passed by ref to
        // UnloadAndSaveModifiedMsBuildProjects after the block has disposed it.
        SolutionParser parser = new(_settings, options,
            CancellationTokenSource.Token,
            new ProgressReporter(options.DisplayProgress, false, false), LicenseStatus,
            MSBuildUtils.CreateProjectCollection(), false, _evaluationErrorLogger);

        using (parser)
        {
            var ueSolutionIsProcessing = Utils.IsUnrealEngineSolution(targetPath);

            if (!ueSolutionIsProcessing)
            {
                analysisRunState |= parser.ParseSolution(targetPath, out projects, out toolsVersion, null);
            }


            var analyzableProjectBoxes = projects.OfType<EvaluationProjectBox>().ToList();

            SuppressionBaseHelper.ProjectCollection = parser.ProjectCollection;
            SuppressionBaseHelper.SuppressFileFromFlagPath = suppressionArguments.SuppressFilePath;

            switch (suppressionMode)
            {
                // Each mode ORs its result in. The modes that change files also return which
                // project files and suppress files they modified.
                case SuppressionArguments.SuppresionMode.CreateEmptySuppressFiles:
                    analysisRunState |= SuppressionBaseHelper.AddEmptySuppressFilesItemsToProjectsFiles(
                        targetPath,
                        suppressionArguments.Progress,
                        ueSolutionIsProcessing,
                        suppressionArguments.MarkAsPrimary,
                        analyzableProjectBoxes,
                        suppressionArguments.SuppressFilePattern,
                        out modifiedProjects,
                        out updateVersions);
                    break;
                case SuppressionArguments.SuppresionMode.Suppress:
                case SuppressionArguments.SuppresionMode.UnSuppress:

                    var plogPath = suppressionArguments.AnalyzerReport;
                    analysisRunState |= SuppressionBaseHelper.AddToOrRemoveFromMessagesFromSuppressFiles(
                        plogPath,
                        suppressionArguments.Progress,
                        ueSolutionIsProcessing,
                        suppressionArguments.MarkAsPrimary,
                        analyzableProjectBoxes,
                        targetPath,
                        _settings,
                        suppressionMode == SuppressionArguments.SuppresionMode.Suppress,
                        suppressionArguments.Groups,
                        suppressionArguments.ErrorCodes,
                        suppressionArguments.Files,
                        suppressionArguments.SuppressFilePattern,
                        out modifiedProjects,
                        out updateVersions,
                        options.UseSolutionDirAsSourceTreeRoot);

                    break;

                case SuppressionArguments.SuppresionMode.FilterFromSuppress:

                    var analyzerReportFilePath = suppressionArguments.AnalyzerReport;
                    analysisRunState |= SuppressionBaseHelper.FilterMessagesFromSuppress(
                        analyzerReportFilePath, suppressionArguments.Progress, 
                        analyzableProjectBoxes,
                        out IEnumerable<ErrorInfo> errors,
                        ueSolutionIsProcessing,
                        suppressionArguments.Target,
                        _settings);

                    // The filtered report is written only when the state is exactly Success. A
                    // Plog is created here just to add the filtered errors and write them to the
                    // derived path.
                    if (analysisRunState == AnalysisRunState.Success)
                    {
                        _plog = Plog.Create(analyzerReportFilePath, _settings, CancellationTokenSource.Token);
                        _plog.StopWatcher();
                        _plog.AddErrors(errors);

                        string resultFilteringFilePath =
                            SuppressionBaseHelper.GetFilteredReportPath(analyzerReportFilePath);

                        _plog.WritePlog(resultFilteringFilePath, suppressionArguments.Target, toolsVersion, false, options);
                        EVBENORLogger.LogInfo(AnalyzerResources.FilteringResultIsWrittenToFile, resultFilteringFilePath);
                    }

                    break;

                case SuppressionArguments.SuppresionMode.UpdateSuppressFiles:
                    analysisRunState |= SuppressionBaseHelper.UpdateSuppressMessages(
                        suppressionArguments.AnalyzerReport,
                        suppressionArguments.Progress,
                        ueSolutionIsProcessing,
                        analyzableProjectBoxes,
                        suppressionArguments.Target,
                        _settings, out updateVersions);

                    EVBENORLogger.LogInfo(analysisRunState == AnalysisRunState.Success ?
                        Resources.AllSuppressFilesUpdated : Resources.ErrorUpdateSuppressFiles);

                    break;
                case SuppressionArguments.SuppresionMode.CountSuppressedMessages:
                    analysisRunState |= SuppressionBaseHelper.GetCountSuppressedMessages(
                        suppressionArguments.AnalyzerReport, suppressionArguments.Progress, ueSolutionIsProcessing,
                        analyzableProjectBoxes,
                        suppressionArguments.Target,
                        _settings,
                        out int filesSuppressed,
                        out int reportSuppressed);

                    EVBENORLogger.LogInfo(Resources.TotalNumberSuppressedMessages, filesSuppressed);

                    if (!string.IsNullOrWhiteSpace(suppressionArguments.AnalyzerReport))
                    {
                        EVBENORLogger.LogInfo(Resources.TotalNumberSuppressedMessagesInLog, reportSuppressed);
                    }

                    break;
                case SuppressionArguments.SuppresionMode.SortSuppressedMessages:
                    analysisRunState |= SuppressionBaseHelper.SortSuppressedMessages(ueSolutionIsProcessing, suppressionArguments.Progress,
                        analyzableProjectBoxes, suppressionArguments.Target);

                    EVBENORLogger.LogInfo(analysisRunState == AnalysisRunState.Success ?
                        Resources.AllSuppressFilesSort : Resources.ErrorUpdateSuppressFiles);
                    break;
            }
        }

        // Project files changed by the mode are rewritten only after the parser and project boxes
        // have been released.
        UnloadAndSaveModifiedMsBuildProjects(ref parser, ref projects, modifiedProjects);

        if (suppressionArguments.Progress)
        {
            SuppressionBaseHelper.LogModifiedProjectFiles(modifiedProjects?.Keys ?? Enumerable.Empty<string>());
            SuppressionBaseHelper.LogModifiedSuppressFiles(updateVersions);
        }

        var logForModifiedFiles = suppressionArguments.LogForModifiedFiles;
        if (!string.IsNullOrWhiteSpace(logForModifiedFiles))
        {
            // The changed project files and suppress files are merged, and duplicates are removed
            // with the OS-dependent path comparer. The log file is written only when that list is
            // not empty.
            var modifiedFiles = (modifiedProjects?.Keys ?? Enumerable.Empty<string>())
                .Concat(updateVersions ?? Enumerable.Empty<string>())
                .Distinct(EnvironmentUtils.OSDependentPathComparer);

            if (modifiedFiles.Any())
            {
                File.WriteAllLines(logForModifiedFiles, modifiedFiles);
            }
        }

        return analysisRunState;
    }

    /// <summary>
    /// Releases the caller's parser and project references through ref, clears the project
    /// collection lock map and forces a blocking full garbage collection. Only after that are the
    /// captured raw XML texts written back to each project path with their original encoding.
    /// </summary>
    private static void UnloadAndSaveModifiedMsBuildProjects(
        ref SolutionParser? solutionParser,
        ref IReadOnlyCollection<IProjectBox>? projects,
        Dictionary<string, (string, Encoding)>? projectPathsToRawXmlWithEncoding)
    {
        solutionParser = null;
        projects = null;
        MSBuildUtils.ClearProjectCollectionLockMap();
        GC.Collect(2, GCCollectionMode.Forced, true);

        foreach (var projectPath in projectPathsToRawXmlWithEncoding?.Keys ?? Enumerable.Empty<string>())
        {
            try
            {
                // A failed write is logged and the loop moves on, so one unwritable project does
                // not stop the others.
                var (rawXml, encoding) = projectPathsToRawXmlWithEncoding![projectPath];
                File.WriteAllText(projectPath, rawXml, encoding);
            }
            catch (Exception exception)
            {
                EVBENORLogger.LogError(exception, false);
            }
        }
    }

    private static void ApplySourceFileFilters(
        SourceFilesFilters sourceFilesFilters,
        IEnumerable<IProjectBoxWithTasks> projects)
    {
        // The .NET project list is accepted here as a sequence of IProjectBoxWithTasks.
        sourceFilesFilters.Filter(projects);
    }

    /// <summary>
    /// The message names the other AppDomain only when the sender is one. An exception object that
    /// is not an Exception is not logged.
    /// </summary>
    internal static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
    {
        AppDomain? senderDomain = sender as AppDomain;
        string message = string.Empty;
        if (senderDomain != null)
        {
            message = string.Format(Resources.UnhandledExceptionInAnotherAppDomain,
                senderDomain.FriendlyName);
        }
        Exception? exception = e.ExceptionObject as Exception;
        if (exception != null)
        {
            EVBENORLogger.LogError(exception, message);
        }
    }

    /// <summary>
    /// Loads settings into _settings and returns the path used. It throws when an explicit path
    /// does not exist. Without an explicit path it falls back to the default file, creating it with
    /// the current short version if needed.
    /// </summary>
    private static string ProcessSettings(string? settingsPath, string? sourceTreeRoot, string licFilePath,
        out string settingWithLicensePath, string? targetPath = null, string? licFilePathFromArgs = null)
    { 
        if (!string.IsNullOrWhiteSpace(settingsPath))
        {
            if (!File.Exists(settingsPath))
            {
                throw new CommandlineArgumentException<AnalysisRunState>(
                        string.Format(AnalyzerResources.ErrorMessageCouldNotFindSettingsFile, settingsPath),
                        AnalysisRunState.GeneralException);
            }
        }
        else
        {
            settingsPath = EnvironmentUtilsSpecific.GetDefaultSettingsPath();

            if (!File.Exists(settingsPath))
            {
                SettingsUtils.SaveSettings(settingsPath, new ApplicationSettings(EnvironmentUtils.GetShortCurrentVersion()));
            }

            EVBENORLogger.LogInfo(Resources.SettingsUsingDefaultFile, settingsPath);
        }

        // Loading replaces _settings by ref, so any earlier changes to it are lost, and the
        // settings path that carries license data is returned.
        SettingsSpecific.LoadSettings(settingsPath, ref _settings, out settingWithLicensePath);
        EnvironmentUtilsSpecific.GetObmeRixExePath(_settings);
        // A non-blank source tree root from the command line overrides the value from the settings
        // file.
        if (!string.IsNullOrWhiteSpace(sourceTreeRoot))
            _settings.SourceTreeRoot = sourceTreeRoot;

        // Settings containing a user name and serial number trigger an info message, worded
        // differently when a license file was also passed.
        if (!string.IsNullOrEmpty(_settings.UserName) && !string.IsNullOrEmpty(_settings.SerialNumber))
        {
            var errorMsg = string.IsNullOrWhiteSpace(licFilePathFromArgs)
                ? AnalyzerResources.ErrorMessageLicenseInSettingFileInUNIX
                : AnalyzerResources.ErrorMessageLicenseInSettingFileInUNIXLicFlag;

            EVBENORLogger.LogInfo(errorMsg);
        }

        // On Windows the license from settings is written to the temporary path, which the outer
        // DoRun deletes at the end.
        if (EnvironmentUtils.IsWindows)
            _settings.GenerateLicFile(licFilePath);

        // Rules config values for the target are applied last, so they override the loaded
        // settings.
        EVBENORRulesConfigUtils.ChangeSettings(targetPath, ref _settings, ref _settinsSwithcer);

        return settingsPath;
    }

    private static void InitializeMSBuildEnvironment()
    {
        // Setting the variable to null removes it from this process only.
        Environment.SetEnvironmentVariable("MSBUILDTREATALLTOOLSVERSIONSASCURRENT", null,
            EnvironmentVariableTarget.Process);
    }

    /// <summary>
    /// Blank values pass. Otherwise the first invalid character's zero-based index is reported as a
    /// one-based ordinal. For example, a control character at index 3 is reported as the 4th
    /// character of the named parameter. isFileName switches to the stricter file-name character
    /// set.
    /// </summary>
    private static void ValidatePathArgument<TRunState>(
        string? stringToValidate, string argName, TRunState onFailureRunState, bool isFileName = false)
        where TRunState : struct, Enum, IConvertible
    {
        if (string.IsNullOrWhiteSpace(stringToValidate))
        {
            return;
        }

        char[] invalidPathChars = isFileName ? Path.GetInvalidFileNameChars() : Path.GetInvalidPathChars();

        int indexOfFirstInvalidChar = stringToValidate.IndexOfAny(invalidPathChars);

        if (indexOfFirstInvalidChar >= 0)
        {
            throw new CommandlineArgumentException<TRunState>(
                string.Format(Resources.InvalidCharsInPath + " Check the {1} character of the '{2}' parameter.",
                    stringToValidate,
                    EnvironmentUtils.GetOrdinal((ulong)indexOfFirstInvalidChar + 1),
                    argName),
                onFailureRunState);
        }
    }

    private static void ValidatePathArgument<TRunState>(
        IEnumerable<string>? pathList, string argsName, TRunState onFailureRunState)
        where TRunState : struct, Enum, IConvertible
    {
        // A null list is skipped, and each entry is checked under the same argument name.
        pathList?.ToList().ForEach((path) =>
        {
            ValidatePathArgument(path, argsName, onFailureRunState);
        });
    }

    private static void ValidateArguments<TRunState>(
        AnalyzerArguments analyzerArguments, TRunState onFailureRunState)
        where TRunState: struct, Enum, IConvertible
    {
        // Checks every path-valued analyzer argument for invalid characters. It then enforces that
        // the dependency cache roots are used only together with a cache-related option, and that
        // project selection lists are not blank.
        ValidatePathArgument(analyzerArguments.FilePath, "target",
            onFailureRunState);
        ValidatePathArgument(analyzerArguments.SettingsPath, "settings",
            onFailureRunState);
        ValidatePathArgument(analyzerArguments.PlogPath, "output", onFailureRunState);
        ValidatePathArgument(analyzerArguments.SourceTreeRoot, "sourceTreeRoot",
            onFailureRunState);
        ValidatePathArgument(analyzerArguments.EVBENORRulesConfigPath, "rulesConfig",
            onFailureRunState);
        ValidatePathArgument(analyzerArguments.SourceFilesPath,
            "sourceFiles", onFailureRunState);
        ValidatePathArgument(analyzerArguments.SuppressFilePath,
            "useSuppressFile", onFailureRunState);
        ValidatePathArgument(analyzerArguments.DependencyCachesRoot,
            "dependencyRoot", onFailureRunState);
        ValidatePathArgument(analyzerArguments.DependencyCacheSourcesRoot,
            "dependencyCacheSourcesRoot", onFailureRunState);

        const string doublesOptStart = "'--";
        const string doublesOptDelim = "', '--";
        // Builds a quoted list of the four options, for example '--sourceFiles',
        // '--regenerateDependencyCache', ... , '--analyzeModifiedFiles', for the error message
        // below.
        string combinationMutalyExclusiveArgs =
            doublesOptStart +
            string.Join(doublesOptDelim, "sourceFiles",
                "regenerateDependencyCache",
                "regenerateDependencyCacheWithoutAnalysis",
                "analyzeModifiedFiles") +
            "'";

        // A dependency cache root given without any of sourceFiles, regenerateDependencyCache,
        // regenerateDependencyCacheWithoutAnalysis or analyzeModifiedFiles is rejected. The
        // sources root below follows the same rule.
        if (!string.IsNullOrWhiteSpace(analyzerArguments.DependencyCachesRoot) &&
            string.IsNullOrWhiteSpace(analyzerArguments.SourceFilesPath) &&
            !analyzerArguments.RegenerateDependencyCache &&
            !analyzerArguments.RegenerateDependencyCacheWithoutAnalysis &&
            !analyzerArguments.AnalyzeModifiedFiles)
        {
            throw new CommandlineArgumentException<TRunState>(string.Format(Resources.ErrorMessageOneCmdArgumentShouldBeUsedWithOneOfAnother,
                    "dependencyRoot", combinationMutalyExclusiveArgs), onFailureRunState);
        }

        if (!string.IsNullOrWhiteSpace(analyzerArguments.DependencyCacheSourcesRoot) &&
            string.IsNullOrWhiteSpace(analyzerArguments.SourceFilesPath) &&
            !analyzerArguments.RegenerateDependencyCache &&
            !analyzerArguments.RegenerateDependencyCacheWithoutAnalysis &&
            !analyzerArguments.AnalyzeModifiedFiles)
        {
            throw new CommandlineArgumentException<TRunState>(string.Format(Resources.ErrorMessageOneCmdArgumentShouldBeUsedWithOneOfAnother,
                    "dependencyCacheSourcesRoot", combinationMutalyExclusiveArgs), onFailureRunState);
        }

        if (analyzerArguments.SelectedProjects != null)
        {
            // A list holding only blank entries counts as the option passed without values.
            if (analyzerArguments.SelectedProjects.All(p => string.IsNullOrWhiteSpace(p)))
            {
                throw new CommandlineArgumentException<TRunState>(
                    string.Format(AnalyzerResources.ErrorMessageCmdOptionPassedWithoutArguments, "selectProjects"), onFailureRunState);
            }

            // The entries are joined without a separator before checking, so a reported position
            // refers to the joined string. For example, entries "a" and "b|c" become "ab|c".
            ValidatePathArgument(string.Join(string.Empty, analyzerArguments.SelectedProjects), "selectProjects", onFailureRunState);
        }

        if (analyzerArguments.ExcludedProjects != null)
        {
            if (analyzerArguments.ExcludedProjects.All(p => string.IsNullOrWhiteSpace(p)))
            {
                throw new CommandlineArgumentException<TRunState>(
                    string.Format(AnalyzerResources.ErrorMessageCmdOptionPassedWithoutArguments, "excludeProjects"), onFailureRunState);
            }

            ValidatePathArgument(string.Join(string.Empty, analyzerArguments.ExcludedProjects), "excludeProjects", onFailureRunState);
        }
    }

    private static void ValidateArguments<TRunState>(
        SuppressionArguments suppressionArguments, TRunState onFailureRunState)
        where TRunState: struct, Enum, IConvertible
    {
        // Checks suppression paths for invalid characters. suppressFilePattern is checked with the
        // file-name character set, and each filter list is rejected when all of its entries are
        // blank.
        ValidatePathArgument(suppressionArguments.Target, "target",
            onFailureRunState);
        ValidatePathArgument(suppressionArguments.SettingsPath, "settings",
            onFailureRunState);
        ValidatePathArgument(suppressionArguments.AnalyzerReport, "analyzerReport",
            onFailureRunState);
        ValidatePathArgument(suppressionArguments.SourceTreeRoot, "sourceTreeRoot",
            onFailureRunState);
        ValidatePathArgument(suppressionArguments.SuppressFilePath,
            "useSuppressFile", onFailureRunState);
        ValidatePathArgument(suppressionArguments.LogForModifiedFiles,
            "logModifiedFiles", onFailureRunState);
        ValidatePathArgument(suppressionArguments.SuppressFilePattern,
            "suppressFilePattern", onFailureRunState, true);

        if (suppressionArguments.Groups != null)
        {
            if (suppressionArguments.Groups.All(string.IsNullOrWhiteSpace))
            {
                throw new CommandlineArgumentException<TRunState>(
                    string.Format(AnalyzerResources.ErrorMessageCmdOptionPassedWithoutArguments,
                    "groups"), onFailureRunState);
            }
        }

        if (suppressionArguments.ErrorCodes != null)
        {
            if (suppressionArguments.ErrorCodes.All(string.IsNullOrWhiteSpace))
            {
                throw new CommandlineArgumentException<TRunState>(
                    string.Format(AnalyzerResources.ErrorMessageCmdOptionPassedWithoutArguments, 
                    "errorCodes"), onFailureRunState);
            }
        }

        if (suppressionArguments.Files != null)
        {
            if(suppressionArguments.Files.All(string.IsNullOrWhiteSpace))
            {
                throw new CommandlineArgumentException<TRunState>(
                    string.Format(AnalyzerResources.ErrorMessageCmdOptionPassedWithoutArguments, 
                    "files"), onFailureRunState);
            }
            // Entries of the files filter may carry a line number, so only the path part extracted
            // by the matcher is checked.
            ValidatePathArgument(suppressionArguments.Files.Select(e =>
                SuppressionBaseHelper.FileNameExtentionWithLineNumberMatcher.GetFilePathFromString(e, out _)), "files", onFailureRunState);
        }
    }

    /// <summary>
    /// Validates and mutates the same instance, then returns it. The target must be given and
    /// exist. Relative target, report and modified-files log paths become absolute, and blank
    /// entries are removed from all four lists.
    /// </summary>
    private static SuppressionArguments ValidateSuppressionArguments(SuppressionArguments suppressionArguments)
    {
        ValidateArguments(suppressionArguments, AnalysisRunState.GeneralException);

        if (string.IsNullOrWhiteSpace(suppressionArguments.Target))
        {
            throw new CommandlineArgumentException<AnalysisRunState>(AnalyzerResources.ErrorMessageTargetNotSpecified +
                Environment.NewLine + Environment.NewLine + suppressionArguments.GetUsage(),
                AnalysisRunState.GeneralException);
        }

        if (!Path.IsPathRooted(suppressionArguments.Target))
        {
            suppressionArguments.Target = Path.Combine(Environment.CurrentDirectory, suppressionArguments.Target);
        }

        if (!File.Exists(suppressionArguments.Target))
        {
            throw new CommandlineArgumentException<AnalysisRunState>(
                    string.Format(AnalyzerResources.ErrorMessageCouldNotFindFileSolutionOrProject, suppressionArguments.Target),
                    AnalysisRunState.GeneralException);
        }

        CheckIncorrectSuppressFilesExtentionsFromArguments(suppressionArguments.SuppressFilePattern);
        var analyzerReport = suppressionArguments.AnalyzerReport;

        if (!string.IsNullOrWhiteSpace(analyzerReport) && !Path.IsPathRooted(analyzerReport))
        {
            suppressionArguments.AnalyzerReport = Path.Combine(Environment.CurrentDirectory, analyzerReport);
        }

        var logForModifiedFiles = suppressionArguments.LogForModifiedFiles;

        if (!string.IsNullOrWhiteSpace(logForModifiedFiles) && !Path.IsPathRooted(logForModifiedFiles))
        {
            suppressionArguments.LogForModifiedFiles = Path.Combine(Environment.CurrentDirectory, logForModifiedFiles);
        }

        suppressionArguments.SuppressFilePath = RemoveEmptyEntriesFromStringLists(suppressionArguments.SuppressFilePath);
        suppressionArguments.Groups = RemoveEmptyEntriesFromStringLists(suppressionArguments.Groups);
        suppressionArguments.ErrorCodes = RemoveEmptyEntriesFromStringLists(suppressionArguments.ErrorCodes);
        suppressionArguments.Files = RemoveEmptyEntriesFromStringLists(suppressionArguments.Files);

        return suppressionArguments;
    }

    private static void CheckSuppressFiles(
        bool throwExceptionSuppressFileNotExistsCondition,
        params string[] suppressFilesPaths)
    {
        // A missing, empty or all-blank list means no suppress files, and nothing is checked.
        if (suppressFilesPaths == null || suppressFilesPaths.Length == 0 || suppressFilesPaths.All(string.IsNullOrWhiteSpace))
        {
            return;
        }

        CheckIncorrectSuppressFilesExtentionsFromArguments(suppressFilesPaths);
        CheckSuppressFilesExistsFromArguments(throwExceptionSuppressFileNotExistsCondition, suppressFilesPaths);
    }

    private static void CheckAnalyzerReportArgument(string? plogPath)
    {
        // The 'R' passed to the message is the option letter for the analyzer report.
        if (string.IsNullOrWhiteSpace(plogPath))
        {
            throw new CommandlineArgumentException<AnalysisRunState>(
                    string.Format(AnalyzerResources.NeedOutputPath, 'R'),
                    AnalysisRunState.GeneralException);
        }

        if (!File.Exists(plogPath))
        {
            throw new CommandlineArgumentException<AnalysisRunState>(
                    string.Format(AnalyzerResources.SpecifiedLogFileDoesntExist, plogPath),
                    AnalysisRunState.GeneralException);
        }
    }

    private static void CheckIncorrectSuppressFilesExtentionsFromArguments(params string[] suppressFilesPaths)
    {
        // Check if there are any of the allowed file suppression extensions in the path list
        if (suppressFilesPaths == null || suppressFilesPaths.Length == 0 || suppressFilesPaths.All(string.IsNullOrWhiteSpace))
        {
            return;
        }

        // Every path with an unaccepted suppress extension is collected, and all of them are
        // listed in one error, one per line.
        var incorrectSuppressFilePath = suppressFilesPaths
            .Where(path => !SuppressionUtils.ValidSuppressFileExtension(path)).ToArray();

        if (incorrectSuppressFilePath.Any())
        {
            throw new CommandlineArgumentException<AnalysisRunState>(
                    string.Format(AnalyzerResources.ErrorMessageSuppressFileExtension,
                        $"'{AnalyzerResources.ExtensionSuppressFile}' or '.suppress.json'",
                        string.Join("\n", incorrectSuppressFilePath)),
                    AnalysisRunState.GeneralException);
        }
    }

    private static void CheckSuppressFilesExistsFromArguments(
        bool throwExceptionSuppressFileNotExistsCondition,
        params string[] suppressFilesPaths)
    {
        if (suppressFilesPaths == null || suppressFilesPaths.Length == 0 || suppressFilesPaths.All(string.IsNullOrWhiteSpace))
        {
            return;
        }

        // When the flag is false, missing files are allowed. When it is true, every missing path
        // is listed in one error, one per line.
        if (throwExceptionSuppressFileNotExistsCondition)
        {
            // List of supresseing file paths that the path was received but the file does not exist
            var notFoundPath = suppressFilesPaths.Where(path => !File.Exists(path));

            if (notFoundPath.Any())
            {
                throw new CommandlineArgumentException<AnalysisRunState>(
                    string.Format(
                        Resources.ErrorMessageSuppressFile,
                        string.Join("\n", notFoundPath)),
                    AnalysisRunState.GeneralException);
            }
        }
    }

    /// <summary>
    /// Parses and validates analyzer arguments and fills in defaults. It also switches the logger
    /// to silent mode for the parse modes and prints the heading outside stdout mode. An output
    /// path outside suppress-only mode gets a default or an extension check, and relative output
    /// paths become absolute.
    /// </summary>
    private static AnalyzerArguments ParseAnalyzerArguments(string[] args)
    {
        AnalyzerArguments analyzerArgs = ParseArguments<AnalyzerArguments, AnalysisRunState>(args, AnalysisRunState.GeneralException);
        analyzerArgs.ResolveAliases();

        if (analyzerArgs.UnboundedValues.Count > 0)
        {
            throw new CommandlineArgumentException<AnalysisRunState>(
                string.Format(
                    AnalyzerResources.ErrorMessageUnexpectedArguments,
                    string.Join(", ", analyzerArgs.UnboundedValues)),
                AnalysisRunState.GeneralException);
        }

        if (analyzerArgs.GetVersion)
        {
            // The version switch must be the only argument. Any other argument with it is
            // rejected.
            if (args.Length > 1)
                throw new CommandlineArgumentException<AnalysisRunState>(AnalyzerResources.ErrorMessageIncorrectArguments, AnalysisRunState.GeneralException);

            return analyzerArgs;
        }

        ValidateArguments(analyzerArgs, AnalysisRunState.GeneralException);

        if (analyzerArgs.ParseProjectsMode || analyzerArgs.ParseSolutionMode)
        {
            // Silent mode is set before the heading below is logged, so parse modes print only
            // their own output.
            EVBENORLogger.SilentMode = true;
        }

        if (string.IsNullOrWhiteSpace(analyzerArgs.FilePath))
        {
            throw new CommandlineArgumentException<AnalysisRunState>(AnalyzerResources.ErrorMessageTargetNotSpecified +
                Environment.NewLine + Environment.NewLine + analyzerArgs.GetUsage(), AnalysisRunState.GeneralException);
        }

        if (!analyzerArgs.WriteToStdout)
        {
            // The heading goes to the log only outside stdout mode. Without stdout, SuppressOnly
            // also needs an explicit report path.
            EVBENORLogger.LogInfo($"{HeadingInfo.Default}{Environment.NewLine}{CopyrightInfo.Default}");
            if (analyzerArgs.SuppressAllMessages == AnalyzerArguments.SuppressAllSwitches.SuppressOnly && string.IsNullOrWhiteSpace(analyzerArgs.PlogPath))
            {
                throw new CommandlineArgumentException<AnalysisRunState>(AnalyzerResources.ErrorMessageNoOutputForSuppression,
                    AnalysisRunState.GeneralException);
            }
        }

        if (analyzerArgs.SuppressAllMessages == AnalyzerArguments.SuppressAllSwitches.AnalyzeAndSuppress ||
             analyzerArgs.SuppressAllMessages == AnalyzerArguments.SuppressAllSwitches.NoSuppression)
        {
            if (!string.IsNullOrWhiteSpace(analyzerArgs.PlogPath))
            {
                var extension = Path.GetExtension(analyzerArgs.PlogPath);

                // An output path with no extension is accepted. Otherwise only .plog or .json, in
                // any letter case.
                if(!string.IsNullOrWhiteSpace(extension) &&
                    !extension.Equals(".plog", System.StringComparison.InvariantCultureIgnoreCase) &&
                    !extension.Equals(".json", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new CommandlineArgumentException<AnalysisRunState>(AnalyzerResources.ErrorMessageIncorrectPlogReportExtension,
                        AnalysisRunState.GeneralException);
                }
            }
            else
            {
                LogRenderType defaultRenderType = LogRenderType.SortedBySeverityLevelAndCode;

                // The default report sits next to the target and is named after it. The target's
                // base name is followed by the Description of the SortedBySeverityLevelAndCode
                // render type.
                analyzerArgs.PlogPath = Path.Combine(Path.GetDirectoryName(analyzerArgs.FilePath) ?? string.Empty,
                    Path.GetFileNameWithoutExtension(analyzerArgs.FilePath) +
                    ReflectionUtils.GetAttributes<System.ComponentModel.DescriptionAttribute, LogRenderType>(defaultRenderType).First().Description);
            }
        }

        var outputPath = analyzerArgs.PlogPath;
        // Also makes the default path absolute, because it was derived from a FilePath that may be
        // relative.
        if (!string.IsNullOrWhiteSpace(outputPath) && !Path.IsPathRooted(outputPath))
        {
            analyzerArgs.PlogPath = Path.Combine(Environment.CurrentDirectory, outputPath);
        }

        // Progress output and stdout mode cannot be combined, and the error names both properties.
        if (analyzerArgs.Progress && analyzerArgs.WriteToStdout)
        {
            throw new CommandlineArgumentException<AnalysisRunState>(
                    string.Format("Incorrect arguments combination {0} used with argument {1}",
                        nameof(analyzerArgs.Progress), nameof(analyzerArgs.WriteToStdout)),
                    AnalysisRunState.GeneralException);
        }

        return analyzerArgs;
    }

    private static System.Collections.Generic.IList<string> RemoveEmptyEntriesFromStringLists(
        System.Collections.Generic.IList<string> stringList
    ) {
        // Works on a copy made by ToList, so the caller's list is not changed. A null input yields
        // an empty list.
        var list = stringList != null ? stringList.ToList() : null;
        if (list == null) list = new List<string>();
        list.RemoveAll((path) => string.IsNullOrWhiteSpace(path));
        return list;
    }

    private static void ValidateMisraVersion<T>(int misraVersiom, string misraLanguage)
    {
        // Zero and negative values pass even if undefined. A positive undefined value is rejected
        // with the enum's defined values listed, separated by spaces. Iterating the values as int
        // assumes an int-backed enum.
        if (!System.Enum.IsDefined(typeof(T), misraVersiom) && misraVersiom > 0)
        {
            string errorMessage = "";
            var values = System.Enum.GetValues(typeof(T));
            foreach (int value in values)
            {
                errorMessage += value + " ";
            }

            throw new CommandlineArgumentException<AnalysisRunState>(string.Format(
                AnalyzerResources.ErrorMessageMisraVersionNotSupported, misraLanguage, errorMessage.TrimEnd()),
                AnalysisRunState.GeneralException);
        }
    }

    private static TArguments ParseArguments<TArguments, TRunState>(
        string[] args, TRunState incorrectArgsCode)
        where TArguments : CommandLineArguments<TRunState>, new()
        where TRunState : struct, Enum, IConvertible
    {
        // Fills a new TArguments instance with strict parsing that rejects unknown arguments. On
        // failure the callback throws with incorrectArgsCode.
        var parsedArgs = new TArguments();

        using (var parser = new CommandLine.Parser((parsingSettings) =>
        {
            parsingSettings.HelpWriter = Console.Error;
            parsingSettings.IgnoreUnknownArguments = false;
        }))
        {
            parser.ParseArgumentsStrict(
                args,
                parsedArgs,
                () =>
                {
                    // The message is empty when the arguments are only --help, or a working-mode
                    // name followed by --help. Run then logs nothing after the help text. Any
                    // other failure uses the incorrect-arguments message.
                    throw new CommandlineArgumentException<TRunState>(
                        (args.Length == 1 && args[0] == "--help"
                        || (args.Length == 2
                            && args[1] == "--help"
                            && AdditionalWorkingModesArgumentNames.All.Contains(args[0])))
                        ? string.Empty
                        : AnalyzerResources.ErrorMessageIncorrectArguments,
                        incorrectArgsCode
                    );
                });

            return parsedArgs;
        }
    }

    private static void AppendAnalyzerWarningsAfterAllSourceFilesAnalyzed(
        IEnumerable<ErrorInfo> errorInfos, ProgressReporter progressReporter)
    {
        // Reads the static analyzerArguments and _plog, so it must run after both are set.
        AppendAnalyzerWarnings(analyzerArguments.WriteToStdout, analyzerArguments.RedirectOutputToLog, _plog, progressReporter, errorInfos);
    }

    private static void TriggerOnAnalysisStartedIfNotCalled(
        ProgressReporter progressReporter,
        IEnumerable<IProjectBoxWithTasks> projectsBoxesFromSolutionParser,
        AnalysisStage analysisStageArg)
    {
        // Guards against raising the started event twice, because the inner run calls this before
        // and after .NET analysis.
        if (!progressReporter.AnalysisStartedEventAlreadyCalled)
        {
            OnAnalysisStarted(progressReporter, projectsBoxesFromSolutionParser, analysisStageArg, 0);
        }
    }

    private static void OnAnalysisStarted(
        ProgressReporter progressReporter,
        IEnumerable<IProjectBoxWithTasks> projectsBoxesFromSolutionParser,
        AnalysisStage analysisStageArg,
        int additionalSourceFilesCount)
    {
        OnAnalysisStarted(CancellationTokenSource.Token, progressReporter, projectsBoxesFromSolutionParser, analysisStageArg, additionalSourceFilesCount);
    }

    internal static void OnAnalysisStarted(
        CancellationToken cancellationToken, 
        ProgressReporter progressReporter,
        IEnumerable<IProjectBoxWithTasks> projectsBoxesFromSolutionParser,
        AnalysisStage analysisStage,
        int additionalSourceFilesCount)
    {
        // A cancelled run skips the progress reporter's started event.
        if (cancellationToken.IsCancellationRequested)
        {
            // Message about user's action to terminating the analysis was already logged.
            return;
        }

        progressReporter.OnAnalysisStarted(
            projectsBoxesFromSolutionParser, analysisStage, additionalSourceFilesCount);
    }

    private static void AppendAnalyzerWarnings(bool writeToStdout, bool redirectOutputToLog, Plog plog, ProgressReporter progressReporter,
        IEnumerable<ErrorInfo> errorInfos, AnalysisExecutedEventArgs? eventArgs = null)
    {
        // Materialized into a new list, so adding redirected messages below does not change the
        // caller's sequence.
        List<ErrorInfo> errorsForLog = errorInfos.ToList();

        if (writeToStdout)
        {
            // Retired messages are not printed in stdout mode but are not filtered from the report
            // path.
            foreach (var msg in errorsForLog.Where(e => !e.IsRetired))
            {
                progressReporter.WriteErrorInfoToStdout(msg);
            }
        }

        else
        {
            if (redirectOutputToLog)
            {
                errorsForLog.AddRange(EVBENORLogger.redirectedMessages);
            }

            // Without event arguments, as for solution-level errors, the errors are queued with
            // empty project path and name.
            plog.EnqueueErrors(eventArgs?.ProjectPath ?? string.Empty, eventArgs?.ProjectName ?? string.Empty, errorsForLog, eventArgs?.GlobalMSBuildProjectProperties);
        }
    }

    internal static void CheckMinimalSupportedVersionForEVBENOR_VERSIONFromEvbenorConfigFiles(
        string exceptionMessage,
        Version minimumSupportedShortEVBENOR_VERSIONForCppProject,
        Version? shortVersionFromEvbenorRuleConfig,
        string settingName = "EVBENOR_VERSION")
    {

        // A missing config version passes. A lower version throws, with the setting name, the
        // minimum and the found version filled into the message.
        if (shortVersionFromEvbenorRuleConfig != null &&
            shortVersionFromEvbenorRuleConfig < minimumSupportedShortEVBENOR_VERSIONForCppProject)
        {
            throw new EVBENOR_VERSIONIsLessThanMinimumSupportedVersionException(
                    string.Format(exceptionMessage,
                        settingName, minimumSupportedShortEVBENOR_VERSIONForCppProject, shortVersionFromEvbenorRuleConfig));
        }
    }
}
