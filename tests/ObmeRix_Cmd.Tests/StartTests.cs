/*
 * Tests the program's start-up pieces: the licence check, the settings file, the logging system
 * and the progress reporter. Each test builds a StartFixture, which points Console.Out and
 * Console.Error at string writers and makes a temporary folder, and then reads what the code under
 * test printed. The fixture swaps the console and the logging manager is process-wide, so every
 * class here joins ConsoleCollection, which xUnit runs without parallelism. Each test disposes its
 * fixture with using, so the console is restored and the logging state is reset before the next
 * test in the collection starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelraVex.ObmeRix.Analyzer;
using LoggingSystem;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Tests that replace the console or the process-wide logging system run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class ConsoleCollection
{
    /// <summary>
    /// Every test class that touches the console or the logging state must name this same string in
    /// its Collection attribute, because xUnit only keeps classes in one collection from running at
    /// the same time.
    /// </summary>
    public const string Name = "Console and process-wide state";
}

/// <summary>
/// A temporary folder and the console output of one test.
/// </summary>
public sealed class StartFixture : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so these hold the writers that were in
    /// place before SetOut replaced them, and Dispose puts them back.
    /// </summary>
    private readonly TextWriter _out = Console.Out, _error = Console.Error;
    /// <summary>
    /// Everything the code under test writes to standard output and standard error collects here,
    /// and tests read it with ToString.
    /// </summary>
    public readonly StringWriter Out = new(), Error = new();
    /// <summary>
    /// Each fixture gets its own uniquely named temp directory, so files from different tests never
    /// collide.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("evbenor_start_").FullName;

    public StartFixture()
    {
        Console.SetOut(Out);
        Console.SetError(Error);
    }

    /// <summary>
    /// Writes text (empty by default) to name inside the fixture folder, overwriting any earlier
    /// file, and returns the full path to hand to the code under test.
    /// </summary>
    public string File(string name, string text = "")
    {
        var path = Path.Combine(Folder, name);
        // The type is spelled out in full because inside this class the bare name File refers to
        // this method.
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Undoes every process-wide change a test may have made: the console writers first, then the
    /// logging manager and silent mode, and last the folder.
    /// </summary>
    public void Dispose()
    {
        Console.SetOut(_out);
        Console.SetError(_error);
        // Reset drops any Init a test did, so the next test starts with an uninitialised logging
        // system, which the first logging test relies on.
        LoggingSystemManager.Reset();
        EVBENORLogger.SilentMode = false;
        // The recursive delete also removes the log files and the run and runs subfolders that the
        // logging tests create.
        Directory.Delete(Folder, true);
    }
}

[Collection(ConsoleCollection.Name)]
public class LicenseCheckTests
{
    [Fact]
    public void A_licence_file_is_read_and_still_refused_with_the_reason()
    {
        using var fixture = new StartFixture();
        // A licence file with a name line and a key line.
        var licence = fixture.File("user.lic", "Jane Doe\nAAAA-BBBB-CCCC-DDDD\n");
        var info = new LicenseInfo();

        // Reload returning true shows the file was read; the refusal is a separate verdict, given
        // by CheckLicense below.
        Assert.True(info.Reload(new ApplicationSettings(), null, licence, true));
        // With the expiration check disabled, expiry can't be the reason for the refusal, and
        // needRenew stays false.
        Assert.False(LicenseUtils.CheckLicense(info, disableExpirationCheck: true, out var needRenew));
        Assert.False(needRenew);
        Assert.NotEqual(LicenseInfo.RegistrationStates.Valid, info.RegistrationState);
        Assert.NotEqual(LicenseInfoExtensions.LicenseTypes.EnterpriseLicense, info.LicenseType);
        // The refusal written to standard error names the holder from the file's first line, which
        // proves the file's content was used.
        Assert.Contains("Jane Doe", fixture.Error.ToString());
    }

    [Fact]
    public void Licence_data_in_the_settings_is_refused_too_and_a_missing_licence_is_named()
    {
        using var fixture = new StartFixture();
        var fromSettings = new LicenseInfo();
        // With no licence path given, the licence data comes from the settings' UserName and
        // SerialNumber.
        fromSettings.Reload(new ApplicationSettings { UserName = "Team", SerialNumber = "1234" }, null, null, false);
        var missing = new LicenseInfo();
        // This path points at a file that was never written, so the licence is missing rather than
        // malformed.
        missing.Reload(new ApplicationSettings(), null, Path.Combine(fixture.Folder, "none.lic"), false);

        Assert.False(LicenseUtils.CheckLicense(fromSettings, false, out _));
        Assert.False(LicenseUtils.CheckLicense(missing, false, out _));
        // The message marks where the licence came from: the settings case prints as 'Team'
        // (settings).
        Assert.Contains("'Team' (settings)", fixture.Error.ToString());
        Assert.Contains("No licence is found", fixture.Error.ToString());
    }
}

[Collection(ConsoleCollection.Name)]
public class SettingsTests
{
    [Fact]
    public void Saved_settings_load_back_and_a_file_that_is_not_settings_fails_with_its_path()
    {
        using var fixture = new StartFixture();
        // The sub folder doesn't exist yet, so the successful load below shows that SaveSettings
        // created the directory.
        var path = Path.Combine(fixture.Folder, "sub", "Settings.xml");
        SettingsUtils.SaveSettings(path, new ApplicationSettings
        {
            ThreadCount = 3, PathMasks = new[] { "*/generated/*" }, AnalysisTimeout = AnalysisTimeout.Hour1, SourceTreeRoot = "/src"
        });

        var settings = new ApplicationSettings();
        // LoadSettings fills the object passed by ref and reports a licence path, which is an
        // empty string, not null, when the settings name none.
        SettingsSpecific.LoadSettings(path, ref settings, out var licencePath);

        Assert.Equal(3, settings.ThreadCount);
        Assert.Equal(new[] { "*/generated/*" }, settings.PathMasks);
        Assert.Equal(AnalysisTimeout.Hour1, settings.AnalysisTimeout);
        // Assert.Same checks that the object recorded as the last loaded settings is the very
        // instance that was filled.
        Assert.Same(settings, SettingsUtils.GetLastLoadedSettings());
        Assert.Equal(string.Empty, licencePath);

        // The XML is well formed but has a different root element, so the failure comes from the
        // content, not from parsing.
        var broken = fixture.File("broken.xml", "<NotSettings/>");
        // The exception message carries the path, so the rejected file is named in the error.
        var error = Assert.Throws<SettingsLoadException>(() => SettingsSpecific.LoadSettings(broken, ref settings, out _));
        Assert.Contains(broken, error.Message);
    }
}

[Collection(ConsoleCollection.Name)]
public class LoggingSystemTests
{
    /// <summary>
    /// Reads a log written as one JSON object per line, skipping blank lines, so each list element
    /// is one logged event.
    /// </summary>
    private static List<JObject> Events(string path) =>
        File.ReadAllLines(path).Where(line => line.Length > 0).Select(JObject.Parse).ToList();

    [Fact]
    public void Without_init_nothing_is_built_and_unknown_names_are_refused()
    {
        using var fixture = new StartFixture();
        var built = false;
        // Before Init, Get returns a logger that drops events without calling the builder's
        // factory, so no event object is ever made.
        LoggingSystemManager.Get().Log(new LogEventBuilder<ProjectEvent>(() => { built = true; return new ProjectEvent(); }));

        Assert.False(built);
        Assert.False(LoggingSystemManager.Inited());
        var log = Path.Combine(fixture.Folder, "log.json");
        // The second argument takes category names and the third takes option names, and an
        // unknown name in either throws rather than being ignored.
        Assert.Throws<ArgumentException>(() => LoggingSystemManager.Init(log, null, new[] { "no-such-option" }));
        Assert.Throws<ArgumentException>(() => LoggingSystemManager.Init(log, new[] { "nothing" }, null));
    }

    [Fact]
    public void Categories_select_events_and_skip_sensitive_masks_the_environment()
    {
        using var fixture = new StartFixture();
        // The run folder doesn't exist yet; the events read back below show that the logging
        // system creates it.
        var log = Path.Combine(fixture.Folder, "run", "log.json");
        // Only the environment category is chosen, so ProjectEvent is filtered out, while
        // OutputEvent is still written under this choice.
        LoggingSystemManager.Init(log, new[] { "environment" }, new[] { "skip-sensitive", "embed-runs" });
        var logger = LoggingSystemManager.GetScoped();
        // The transformer is attached to this scoped logger before anything is logged, and with
        // skip-sensitive on it writes SensitiveInfoTransformer.Mask in place of variable values.
        logger.AddTransformer(new SensitiveInfoTransformer());

        logger.Log(new LogEventBuilder<EnvironmentEvent>(() => new EnvironmentEvent { variables = new() { ["SECRET"] = "value" } }));
        logger.Log(new LogEventBuilder<ProjectEvent>(() => new ProjectEvent { projectId = "p" }));
        logger.Log(new LogEventBuilder<OutputEvent>(() => new OutputEvent { returnCode = 1 }));

        var events = Events(log);
        // Each line holds the event type name under event and its fields under data, as these two
        // asserts read them.
        Assert.Equal(new[] { "EnvironmentEvent", "OutputEvent" }, events.Select(e => (string)e["event"]));
        Assert.Equal(SensitiveInfoTransformer.Mask, (string)events[0]["data"]["variables"]["SECRET"]);
        // The logger reports back the categories and options it was initialised with, in the order
        // they were given.
        Assert.Equal(new[] { "environment" }, LoggingSystemUtils.FlagsToStrings(logger.Categories));
        Assert.Equal(new[] { "skip-sensitive", "embed-runs" }, logger.Options.ToStringList());
    }

    [Fact]
    public void A_sublogger_writes_its_own_file_beside_the_main_log()
    {
        using var fixture = new StartFixture();
        var log = Path.Combine(fixture.Folder, "log.json");
        LoggingSystemManager.Init(log, null, null);
        var unit = new object();
        // The path for a unit is a file named by LoggingSystemUuidManager's uuid for that object,
        // in a runs folder beside the main log.
        var subPath = LogginigSystemHelpers.GetSubloggerPathFrom(unit);
        LoggingSystemManager.InitSublogger(subPath);

        // Disposing the scoped sublogger at the end of the using closes it, and afterwards
        // GetScoped for the same path returns a logger with no file path.
        using (var sublogger = LoggingSystemManager.GetScoped(subPath))
            sublogger.Log(new LogEventBuilder<CsExecutorOutputEvent>(() => new CsExecutorOutputEvent { statusCode = -1, isFailed = true }));

        Assert.Equal(Path.Combine(fixture.Folder, "runs"), Path.GetDirectoryName(subPath));
        Assert.Equal(LoggingSystemUuidManager.GetUuidFor(unit) + ".json", Path.GetFileName(subPath));
        Assert.Single(Events(subPath));
        // The event went only to the sublogger file, and the main log exists but holds no events.
        Assert.Empty(Events(log));
        Assert.Null(LoggingSystemManager.GetScoped(subPath).LogFilePath);
    }
}

[Collection(ConsoleCollection.Name)]
public class ProgressReporterTests
{
    /// <summary>
    /// A stub project box whose only meaningful value is its task count of 2, and everything else
    /// is empty.
    /// </summary>
    private sealed class ProjectBox : IProjectBoxWithTasks
    {
        public int TasksForAnalysisCount => 2;
        public IEnumerable<IAnalysisTask> Tasks => Array.Empty<IAnalysisTask>();
        public void RemoveTask(IAnalysisTask task) { }
        public IDictionary<string, string> Properties => new Dictionary<string, string>();
        public string Path => "App.csproj";
        public string Name => "App";
        public Microsoft.Build.Evaluation.Project EvalProject => null;
        public CommonTypes.AnalysisConfiguration AnalysisConfiguration { get; set; }
    }

    [Fact]
    public void Units_count_only_after_the_start_which_comes_once_and_merging_lines_have_no_path()
    {
        using var fixture = new StartFixture();
        var reporter = new ProgressReporter(verboseMode: true);
        var noProperties = new Dictionary<string, string>();

        // Reporting a unit before OnAnalysisStarted throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => reporter.OnUnitExecuted("A.cs", "App.csproj", "App", new List<ErrorInfo>(), noProperties));
        // The box's 2 tasks plus the final argument 1 make the TotalTasks of 3 asserted below.
        reporter.OnAnalysisStarted(new[] { new ProjectBox() }, Cpp.PerProjectsProgressReporter.AnalysisStage.Analyzation, 1);
        // A second start is refused with ObmeRixException, even with different arguments.
        Assert.Throws<ObmeRixException>(() => reporter.OnAnalysisStarted(new[] { new ProjectBox() }, Cpp.PerProjectsProgressReporter.AnalysisStage.Analyzation, 0));

        // A unit whose error code is V006 sets HasV003orV006orV017.
        reporter.OnUnitExecuted("A.cs", "App.csproj", "App", new List<ErrorInfo> { new() { ErrorCode = "V006" } }, noProperties);
        // In MergeRun mode the line is tagged [merging], and no file name follows the tag.
        reporter.OnUnitExecuted("B.cs", "App.csproj", "App", new List<ErrorInfo>(), noProperties, cppAnalyzeRunMode: CppAnalysisRunMode.MergeRun);

        Assert.Equal(3, reporter.TotalTasks);
        Assert.True(reporter.HasV003orV006orV017);
        // Verbose output counts units against the total: 1/3 with the file for the analysed unit,
        // then 2/3 with nothing after the tag for the merge.
        var lines = fixture.Out.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(new[] { "1/3 [analyzing] A.cs", "2/3 [merging] " }, lines);
    }
}
