/*
 * Runs the command-line entry point with sets of arguments and checks exit codes, console output,
 * written files and the diagnostic log. Target writes an SDK project and a default settings file
 * in the fixture's folder, and fixture.Out and fixture.Error hold what each run wrote. The tests
 * share the console collection, which xUnit does not run in parallel with itself, because they
 * change the process's console, working directory and PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BelraVex.ObmeRix.Analyzer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// The start's jobs, through AnalyzerRunner.Run as Main calls it. A run that gets past the argument
/// checks is given a settings file in a temporary folder, so the user's own settings stay out.
/// </summary>
[Collection(ConsoleCollection.Name)]
public class AnalyzerRunnerTests
{
    /// <summary>
    /// The exit codes Run returns: 0 for success, 1 for a licence failure, and 2 for other
    /// failures, including wrong arguments and help.
    /// </summary>
    private const int Success = 0, IncorrectLicense = 1, GeneralException = 2;

    private static int Run(params string[] args) => AnalyzerRunner.Run(args);

    private static (string project, string settings) Target(StartFixture fixture)
    {
        var project = fixture.File("App.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
        var settings = Path.Combine(fixture.Folder, "Settings.xml");
        SettingsUtils.SaveSettings(settings, new ApplicationSettings());
        return (project, settings);
    }

    [Fact]
    public void Version_prints_the_version_and_must_be_alone()
    {
        using var fixture = new StartFixture();

        Assert.Equal(Success, Run("--version"));
        Assert.Equal("8.01.111307.2672", fixture.Out.ToString().Trim());
        // With any other argument beside --version, the run refuses the whole command line.
        Assert.Equal(GeneralException, Run("--version", "-t", "App.sln"));
        Assert.Contains(AnalyzerResources.ErrorMessageIncorrectArguments, fixture.Error.ToString());
    }

    [Fact]
    public void Help_prints_the_usage_of_the_run_and_of_the_suppression_verb()
    {
        using var fixture = new StartFixture();

        // Help ends with the failure code, not success, and prints the usage to the error stream
        // without the incorrect-arguments message.
        Assert.Equal(GeneralException, Run("--help"));
        var usage = fixture.Error.ToString();
        Assert.Contains("--target", usage);
        Assert.Contains("--enableLogging", usage);
        Assert.DoesNotContain(AnalyzerResources.ErrorMessageIncorrectArguments, usage);

        Assert.Equal(GeneralException, Run("suppression", "--help"));
        Assert.Contains("--analyzerReport", fixture.Error.ToString());
    }

    [Theory]
    [InlineData("an unknown option", "--noSuchOption")]
    [InlineData("no target", "-o", "report.plog")]
    [InlineData("a value that no option takes", "-t", "App.csproj", "extra")]
    [InlineData("a report that is not .plog or .json", "-t", "App.csproj", "-o", "report.txt")]
    [InlineData("a target that does not exist", "-t", "Missing.sln")]
    [InlineData("logging categories without logging", "-t", "App.csproj", "--loggingCategories", "environment")]
    [InlineData("progress with stdout", "-t", "App.csproj", "-r", "--stdout")]
    [InlineData("a cache root without a cache option", "-t", "App.csproj", "--dependencyRoot", "cache")]
    [InlineData("an empty project selection", "-t", "App.csproj", "--selectProjects", " ")]
    [InlineData("suppress-only without a report", "-t", "App.csproj", "--suppressAll", "SuppressOnly")]
    public void A_wrong_command_line_prints_the_error_and_exits_with_GeneralException(string what, params string[] args)
    {
        using var fixture = new StartFixture();
        Target(fixture);
        // The relative App.csproj in the cases resolves against the fixture folder. The working
        // directory is put back in finally because the whole process shares it.
        var cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = fixture.Folder;
        try
        {
            Assert.Equal(GeneralException, Run(args));
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
        }

        // what names the case in the failure message, passed as xUnit's userMessage argument.
        Assert.False(string.IsNullOrWhiteSpace(fixture.Error.ToString()), what);
    }

    [Theory]
    [InlineData("--licFile", "missing.lic")]
    [InlineData("--rulesConfig", "missing.config")]
    [InlineData("--suppressAll", "SuppressOnly", "-o", "missing.plog")]
    [InlineData("-G", "-F")]
    [InlineData("--intermodular", "-F")]
    public void Settings_time_checks_refuse_missing_files_and_wrong_combinations(params string[] options)
    {
        using var fixture = new StartFixture();
        var (project, settings) = Target(fixture);

        // The target and settings file exist, so these cases pass the argument checks and fail
        // later, when the settings are applied.
        Assert.Equal(GeneralException, Run(new[] { "-t", project, "-s", settings }.Concat(options).ToArray()));
        Assert.False(string.IsNullOrWhiteSpace(fixture.Error.ToString()));
    }

    [Fact]
    public void An_analysis_without_a_valid_licence_says_why_and_exits_with_IncorrectLicense()
    {
        using var fixture = new StartFixture();
        var (project, settings) = Target(fixture);
        // Two lines that do not make a valid licence. The error quotes the name from the first
        // line, and no report is written.
        var licence = fixture.File("user.lic", "Jane Doe\nAAAA-BBBB\n");

        Assert.Equal(IncorrectLicense, Run("-t", project, "-s", settings, "--licFile", licence, "-o", Path.Combine(fixture.Folder, "r.plog")));
        Assert.Contains("'Jane Doe'", fixture.Error.ToString());
        Assert.False(File.Exists(Path.Combine(fixture.Folder, "r.plog")));
    }

    [Fact]
    public void The_performance_log_gets_its_csv_header_before_the_licence_check()
    {
        using var fixture = new StartFixture();
        var (project, settings) = Target(fixture);
        var csv = Path.Combine(fixture.Folder, "perf.csv");

        // The run stops at the licence check, yet the CSV file already holds the header and
        // nothing else.
        Assert.Equal(IncorrectLicense, Run("-t", project, "-s", settings, "--logAnalyzerPerformance", csv));
        Assert.Equal("File path,Analysis time (h:mm:ss),Memory usage (MB)", File.ReadAllLines(csv).Single());
    }

    [Fact]
    public void Logging_leaves_the_json_diagnostic_log_at_the_path_given()
    {
        using var fixture = new StartFixture();
        var (project, settings) = Target(fixture);
        var diagnosticLog = Path.Combine(fixture.Folder, "diag.json");
        var path = Environment.GetEnvironmentVariable("PATH");
        // The collector's folder goes first on PATH so that the run finds it there; PATH is
        // restored in finally.
        Environment.SetEnvironmentVariable("PATH", DiagCollectorFolder() + Path.PathSeparator + path);
        try
        {
            Assert.Equal(IncorrectLicense, Run("-t", project, "-s", settings, "--enableLogging", diagnosticLog,
                "--loggingCategories", "environment,configuration", "--loggingOptions", "skip-sensitive"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        var events = (JArray)JObject.Parse(File.ReadAllText(diagnosticLog))["events"];
        var names = events.Select(e => (string)e["event"]).ToList();
        // The first three events come in a fixed order. events[2], the input event, carries the
        // logging categories given on the command line.
        Assert.Equal(new[] { "UtilityEvent", "MachineEvent", "InputEvent" }, names.Take(3));
        Assert.Contains("EnvironmentEvent", names);
        var environment = (JObject)events.Single(e => (string)e["event"] == "EnvironmentEvent")["data"]["variables"];
        // skip-sensitive masks every environment variable value as ***.
        Assert.All(environment.Properties(), variable => Assert.Equal("***", (string)variable.Value));
        var output = events.Single(e => (string)e["event"] == "OutputEvent")["data"];
        // The output event records the licence failure code and marks the run as failed.
        Assert.Equal(IncorrectLicense, (int)output["returnCode"]);
        Assert.True((bool)output["isFailed"]);
        Assert.Equal(new[] { "environment", "configuration" }, events[2]["data"]["logging"]["categories"].Select(c => (string)c));
    }

    /// <summary>
    /// The folder of the built diagnostic collector (stubs/DiagCollector); it is built here when
    /// the build of the tests has not built it.
    /// </summary>
    private static string DiagCollectorFolder([CallerFilePath] string thisFile = "")
    {
        var root = new DirectoryInfo(Path.GetDirectoryName(thisFile)!);
        // Walks up from this source file, whose path the compiler fills in through CallerFilePath,
        // to the folder that holds Security.slnx.
        while (root != null && !File.Exists(Path.Combine(root.FullName, "Security.slnx")))
            root = root.Parent;
        Assert.NotNull(root);

        var output = Path.Combine(Path.GetTempPath(), "evbenor_diag_collector_build");
        // Builds the collector quietly into one temporary folder on every call, with standard
        // output redirected.
        var build = Process.Start(new ProcessStartInfo("dotnet",
            $"build \"{Path.Combine(root.FullName, "stubs", "DiagCollector", "DiagCollector.csproj")}\" -o \"{output}\" -v q")
        { RedirectStandardOutput = true, UseShellExecute = false })!;
        // Reading standard output to the end before waiting keeps the build from blocking on a
        // full pipe.
        build.StandardOutput.ReadToEnd();
        build.WaitForExit();
        Assert.Equal(0, build.ExitCode);
        return output;
    }
}
