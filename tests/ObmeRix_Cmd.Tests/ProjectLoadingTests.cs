/*
 * Loads real SDK-style projects through MSBuild. A module initializer registers the SDK's MSBuild
 * before any test touches an MSBuild type. SampleFolder writes throwaway csproj, slnx and sln
 * files under the local application data folder and restores them with dotnet. The test classes
 * then check the evaluation environment, project filters, incremental scans, the --parseSolution
 * command line and SolutionParser's project boxes. Tests that swap Console.Out, the current
 * directory or the logger's silent mode put them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Core.Utils;
using Microsoft.Build.Locator;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// MSBuild is compile-only in the program: the SDK's MSBuild must be registered before any MSBuild
/// type loads, as the program's Main does.
/// </summary>
internal static class MSBuildRegistration
{
    /// <summary>
    /// A module initializer runs once when the test assembly loads, before any test method, so no
    /// MSBuild type can load ahead of the registration.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        // The check skips a second registration when MSBuild has already been registered in this
        // process.
        if (!MSBuildLocator.IsRegistered)
            MSBuildLocator.RegisterDefaults();
    }
}

/// <summary>
/// A scratch folder with sample C# projects and solutions, restored with `dotnet restore`. It is
/// in the user's local data folder, not in the temporary folder, whose sources the parser skips.
/// </summary>
internal sealed class SampleFolder : IDisposable
{
    /// <summary>
    /// Each instance gets its own folder, named by the first 8 hex digits of a new GUID;
    /// SpecialFolderOption.Create makes the local data folder if it is missing.
    /// </summary>
    public string Root { get; } = Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "part7_samples", Guid.NewGuid().ToString("N")[..8])).FullName;

    /// <summary>
    /// Writes Root/name/name.csproj targeting net10.0, plus a Class1.cs in namespace name, and
    /// returns the csproj path; extraItems is pasted verbatim inside the Project element. For
    /// example, "App" gives Root/App/App.csproj.
    /// </summary>
    public string WriteProject(string name, string extraItems = "")
    {
        string dir = Path.Combine(Root, name);
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, name + ".csproj");
        File.WriteAllText(path, $"""
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup>
                <TargetFramework>net10.0</TargetFramework>
                <OutputType>Library</OutputType>
              </PropertyGroup>
              {extraItems}
            </Project>
            """);
        // Doubled braces are literal braces in the interpolated string, so Class1 gets a real
        // class body.
        File.WriteAllText(Path.Combine(dir, "Class1.cs"), $"namespace {name}; public class Class1 {{ public int Value => 1; }}");
        return path;
    }

    /// <summary>
    /// Writes Root/name.slnx with one Project element per path, each made relative to Root with
    /// forward slashes; Root/App/App.csproj becomes App/App.csproj.
    /// </summary>
    public string WriteSolution(string name, params string[] projects)
    {
        string path = Path.Combine(Root, name + ".slnx");
        var lines = projects.Select(p => $"  <Project Path=\"{Path.GetRelativePath(Root, p).Replace('\\', '/')}\" />");
        File.WriteAllText(path, "<Solution>\n" + string.Join("\n", lines) + "\n</Solution>\n");
        return path;
    }

    /// <summary>
    /// Runs dotnet restore quietly on a project or solution; the output is read and thrown away,
    /// and only the exit code is checked, so a failed restore fails the calling test.
    /// </summary>
    public static void Restore(string target)
    {
        var info = new ProcessStartInfo("dotnet", $"restore \"{target}\" -v q")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using Process process = Process.Start(info)!;
        process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    public void Dispose()
    {
        // Only IOException is swallowed, so cleanup of a folder still in use does not fail the
        // test, while other exceptions still propagate.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

public class EvaluationEnvironmentTests
{
    [Fact]
    public void The_environment_comes_from_the_registered_SDK_and_is_recent_enough_for_SDK_style_projects()
    {
        // Initialization must run before the static properties below are read.
        NETCoreEvaluationEnvironment.InitializeNETCoreEvaluationEnvironment();

        Assert.True(BuildToolsManager.IsRegisteredSystemMSBuild);
        // The working SDK path has to point at a real SDK folder that contains MSBuild.dll.
        Assert.True(File.Exists(Path.Combine(NETCoreEvaluationEnvironment.WorkingNETCoreSDKPath, "MSBuild.dll")));
        // DotNetProjectParser refuses every .NET Core/5+ project below 9.0.
        Assert.True(NETCoreEvaluationEnvironment.LatestInstalledSdkVersion >= new Version(9, 0));
    }

    [Fact]
    public void A_missing_NET_SDK_is_told_apart_from_other_missing_SDKs_and_from_an_unsupported_one()
    {
        using var folder = new SampleFolder();
        // Both loads are expected to fail while evaluating their SDK; Record.Exception returns the
        // exception instead of failing the test.
        Exception missingNetSdk = Record.Exception(() => LoadWithMSBuild(folder.Root, "Microsoft.NET.Sdk.Evbenor"));
        Exception missingOtherSdk = Record.Exception(() => LoadWithMSBuild(folder.Root, "Evbenor.Missing.Sdk/1.0.0"));

        // A missing SDK of the Microsoft.NET.Sdk family is recognized as a missing .NET SDK and is
        // not taken for an unsupported one.
        Assert.True(NETCoreEvaluationEnvironment.IsNetCoreSdkNotFoundException(missingNetSdk));
        Assert.False(NETCoreEvaluationEnvironment.IsUnsupportedSDKEvaluationException(missingNetSdk, out _));
        Assert.NotNull(missingOtherSdk);
        Assert.False(NETCoreEvaluationEnvironment.IsNetCoreSdkNotFoundException(missingOtherSdk));

        // A hand-made NETSDK1045 message wrapped in an AggregateException, so the check has to
        // look inside the wrapper.
        var unsupported = new AggregateException(new InvalidOperationException(
            "error NETSDK1045: The current .NET SDK does not support targeting .NET 11.0. Either target .NET 10.0 or lower."));
        Assert.True(NETCoreEvaluationEnvironment.IsUnsupportedSDKEvaluationException(unsupported, out string version));
        // The message names both 11.0 and 10.0; the version given back is the unsupported target,
        // 11.0.
        Assert.Equal("11.0", version);
        Assert.False(NETCoreEvaluationEnvironment.IsNetCoreSdkNotFoundException(unsupported));
    }

    /// <summary>
    /// NoInlining keeps the MSBuild types this method names out of its callers' JIT compilation, so
    /// they load only when this method runs inside Record.Exception.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void LoadWithMSBuild(string folder, string sdk)
    {
        // Writes an empty project whose only content is the Sdk attribute; LoadProject evaluates
        // it and throws when that SDK cannot be resolved.
        string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".csproj");
        File.WriteAllText(path, $"<Project Sdk=\"{sdk}\"></Project>");
        using var collection = new Microsoft.Build.Evaluation.ProjectCollection();
        collection.LoadProject(path);
    }
}

public class ProjectFiltersTests
{
    /// <summary>
    /// None of these paths exist; the filters work on path strings alone.
    /// </summary>
    private static readonly string Root = Path.GetTempPath();
    private static readonly List<string> Projects = new()
    {
        Path.Combine(Root, "app", "App.csproj"),
        Path.Combine(Root, "lib", "Lib.Core.csproj"),
        Path.Combine(Root, "tests", "Lib.Tests.csproj"),
    };

    [Fact]
    public void Selection_by_name_file_name_or_mask_then_exclusion_by_path()
    {
        // An empty selection and a null exclusion list keep every project, in the same order.
        Assert.Equal(Projects, ProjectParserUtils.ApplyProjectsFilters(Projects, Array.Empty<string>(), null));

        // App matches by project name and Lib.Core.csproj by file name; Lib.Tests matches neither.
        Assert.Equal(new[] { Projects[0], Projects[1] },
            ProjectParserUtils.ApplyProjectsFilters(Projects, new[] { "App", "Lib.Core.csproj" }, Array.Empty<string>()));

        // The mask Lib.* selects both Lib projects, and excluding the full path of the tests
        // project leaves only Lib.Core.
        Assert.Equal(new[] { Projects[1] },
            ProjectParserUtils.ApplyProjectsFilters(Projects, new[] { "Lib.*" }, new[] { Projects[2] }));

        // A null selection means all projects; *Lib* excludes both Lib projects, and the blank
        // entry excludes nothing.
        Assert.Equal(new[] { Projects[0] },
            ProjectParserUtils.ApplyProjectsFilters(Projects, null, new[] { "*Lib*", " " }));
    }
}

public class IncrementalAnalysisTests
{
    [Fact]
    public void A_scan_records_the_changed_files_that_the_next_analysis_gets()
    {
        using var folder = new SampleFolder();
        string project = folder.WriteProject("Incremental");
        SampleFolder.Restore(project);
        // StateDirectory is static; pointing it into the sample folder keeps scan state inside the
        // folder that Dispose deletes.
        IncrementalAnalysisManager.StateDirectory = Path.Combine(folder.Root, "state");
        var properties = new Dictionary<string, string>();

        // A scan returns no files itself; it records the project's files for the Analyze call that
        // follows.
        var scanned = IncrementalAnalysisManager.GetModifiedFiles(project, "", "Debug", properties, IncrementalAnalysisMode.Scan, out int error);
        Assert.Equal(0, error);
        Assert.Empty(scanned);

        var waiting = IncrementalAnalysisManager.GetModifiedFiles(project, "", "Debug", properties, IncrementalAnalysisMode.Analyze, out error);
        Assert.Equal(0, error);
        // The Analyze result is keyed by project path; only the file names are compared.
        Assert.Equal(new[] { "Class1.cs" }, waiting[project].Select(Path.GetFileName));

        // Once analysed, the list goes; the next scan finds only what changed since.
        IncrementalAnalysisManager.DeleteTemporaryFiles();
        // After DeleteTemporaryFiles the recorded list is gone, so Analyze returns an empty
        // result.
        Assert.Empty(IncrementalAnalysisManager.GetModifiedFiles(project, "", "Debug", properties, IncrementalAnalysisMode.Analyze, out _));

        string changed = Path.Combine(Path.GetDirectoryName(project)!, "Class2.cs");
        File.WriteAllText(changed, "class Class2 { }");
        // The write time is set a minute ahead so that Class2.cs counts as newer than the last
        // scan, even with coarse file-system timestamps.
        File.SetLastWriteTimeUtc(changed, DateTime.UtcNow.AddMinutes(1));
        // ScanAndAnalyze scans and returns in one call, and only the file that changed since the
        // earlier scan comes back.
        waiting = IncrementalAnalysisManager.GetModifiedFiles(project, "", "Debug", properties, IncrementalAnalysisMode.ScanAndAnalyze, out error);
        Assert.Equal(new[] { "Class2.cs" }, waiting[project].Select(Path.GetFileName));

        // With incremental analysis off, the result is empty even though Class2.cs was just
        // recorded.
        Assert.Empty(IncrementalAnalysisManager.GetModifiedFiles(project, "", "Debug", properties, IncrementalAnalysisMode.NoIncrementalAnalysis, out _));
        // A target that is not a project throws IncrementalAnalysisManagerException instead of
        // returning an error code.
        Assert.Throws<IncrementalAnalysisManagerException>(() => IncrementalAnalysisManager.GetModifiedFiles(
            Path.Combine(folder.Root, "notes.txt"), "", "Debug", properties, IncrementalAnalysisMode.Scan, out _));
    }
}

/// <summary>
/// Placed in the collection named by ConsoleCollection.Name, so it does not run at the same time as
/// the other tests in that collection.
/// </summary>
[Collection(ConsoleCollection.Name)]
public class ParseSolutionModeTests
{
    /// <summary>
    /// Fixed project GUIDs, so the expected output lines can be written before the run.
    /// </summary>
    private const string AppGuid = "{11111111-2222-3333-4444-555555555555}";
    private const string LibGuid = "{66666666-7777-8888-9999-AAAAAAAAAAAA}";

    /// <summary>
    /// Writes a classic Sample.sln listing App and Lib. Both projects build in Debug, but Lib has
    /// an ActiveCfg and no Build.0 line for Release.
    /// </summary>
    private static string WriteClassicSolution(SampleFolder folder, string app, string lib)
    {
        string path = Path.Combine(folder.Root, "Sample.sln");
        string cs = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
        // With $$ the raw string takes {{ }} as interpolation, so the single braces of the GUIDs
        // stay literal; every line break is then turned into CRLF.
        File.WriteAllText(path, $$"""

            Microsoft Visual Studio Solution File, Format Version 12.00
            # Visual Studio Version 17
            Project("{{cs}}") = "App", "{{Path.GetRelativePath(folder.Root, app)}}", "{{AppGuid}}"
            EndProject
            Project("{{cs}}") = "Lib", "{{Path.GetRelativePath(folder.Root, lib)}}", "{{LibGuid}}"
            EndProject
            Global
            	GlobalSection(SolutionConfigurationPlatforms) = preSolution
            		Debug|Any CPU = Debug|Any CPU
            		Release|Any CPU = Release|Any CPU
            	EndGlobalSection
            	GlobalSection(ProjectConfigurationPlatforms) = postSolution
            		{{AppGuid}}.Debug|Any CPU.ActiveCfg = Debug|Any CPU
            		{{AppGuid}}.Debug|Any CPU.Build.0 = Debug|Any CPU
            		{{AppGuid}}.Release|Any CPU.ActiveCfg = Release|Any CPU
            		{{AppGuid}}.Release|Any CPU.Build.0 = Release|Any CPU
            		{{LibGuid}}.Debug|Any CPU.ActiveCfg = Debug|Any CPU
            		{{LibGuid}}.Debug|Any CPU.Build.0 = Debug|Any CPU
            		{{LibGuid}}.Release|Any CPU.ActiveCfg = Release|Any CPU
            	EndGlobalSection
            EndGlobal
            """.Replace("\n", "\r\n"));
        return path;
    }

    /// <summary>
    /// Runs the program's command line in --parseSolution mode with the given platform and
    /// configuration, capturing Console.Out. It returns the run state and only the output lines
    /// that contain the solution's folder. Console output, the current directory and the logger's
    /// silent mode are restored in finally.
    /// </summary>
    private static (AnalysisRunState, string[]) ParseSolution(string solution, string platform, string configuration)
    {
        var output = new StringWriter();
        TextWriter original = Console.Out;
        string cwd = Environment.CurrentDirectory;
        Console.SetOut(output);
        // As a user runs it: in the target's folder, with the target's name alone.
        Environment.CurrentDirectory = Path.GetDirectoryName(solution)!;
        try
        {
            // The target is passed by file name alone, which works because the current directory
            // was just set to the solution's folder.
            var state = (AnalysisRunState)AnalyzerRunner.Run(new[] { "-t", Path.GetFileName(solution), "--parseSolution", "-p", platform, "-c", configuration });
            // TrimEntries strips the carriage returns left by splitting on '\n' alone, and
            // RemoveEmptyEntries drops blank lines.
            return (state, output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(line => line.Contains(Path.GetDirectoryName(solution)!)).ToArray());
        }
        finally
        {
            // The mode silences the logger for the rest of the process.
            EVBENORLogger.SilentMode = false;
            Environment.CurrentDirectory = cwd;
            Console.SetOut(original);
        }
    }

    [Fact]
    public void Prints_one_line_per_project_that_the_chosen_configuration_builds()
    {
        using var folder = new SampleFolder();
        string app = folder.WriteProject("App");
        string lib = folder.WriteProject("Lib");
        string solution = WriteClassicSolution(folder, app, lib);

        var (debugState, debug) = ParseSolution(solution, "Any CPU", "Debug");
        Assert.Equal(AnalysisRunState.Success, debugState);
        // Each line is project path|platform|configuration|project GUID, with "Any CPU" printed as
        // AnyCPU.
        Assert.Equal(new[] { $"{app}|AnyCPU|Debug|{AppGuid}", $"{lib}|AnyCPU|Debug|{LibGuid}" }, debug);

        // Lib is not built in Release.
        var (releaseState, release) = ParseSolution(solution, "Any CPU", "Release");
        Assert.Equal(AnalysisRunState.Success, releaseState);
        // Lib has no Build.0 line for Release, so in Release only App is printed.
        Assert.Equal(new[] { $"{app}|AnyCPU|Release|{AppGuid}" }, release);
    }

    [Fact]
    public void A_solution_filter_keeps_only_its_projects_of_the_solution_it_names()
    {
        using var folder = new SampleFolder();
        string app = folder.WriteProject("App");
        string lib = folder.WriteProject("Lib");
        string solution = folder.WriteSolution("Sample", app, lib);
        string filter = Path.Combine(folder.Root, "OnlyLib.slnf");
        // The filter names the solution relative to its own folder and lists Lib by a relative
        // path with forward slashes.
        File.WriteAllText(filter, $$"""
            { "solution": { "path": "Sample.slnx", "projects": [ "{{Path.GetRelativePath(folder.Root, lib).Replace('\\', '/')}}" ] } }
            """);

        var (state, lines) = ParseSolution(filter, "Any CPU", "Debug");

        Assert.Equal(AnalysisRunState.Success, state);
        Assert.Single(lines);
        // Only Lib's line is left, and it still carries the platform and configuration as in an
        // unfiltered run.
        Assert.StartsWith($"{lib}|AnyCPU|Debug|", lines[0]);
    }

    [Fact]
    public void A_missing_configuration_or_a_target_that_is_no_solution_is_an_error()
    {
        using var folder = new SampleFolder();
        string app = folder.WriteProject("App");
        string solution = WriteClassicSolution(folder, app, folder.WriteProject("Lib"));

        // x64 is not among the solution's configuration platforms, so the run fails and prints no
        // project lines.
        var (state, lines) = ParseSolution(solution, "x64", "Debug");
        Assert.Equal(AnalysisRunState.GeneralException, state);
        Assert.Empty(lines);

        // A csproj given as the target of --parseSolution is rejected with the same state.
        Assert.Equal(AnalysisRunState.GeneralException, ParseSolution(app, "Any CPU", "Debug").Item1);
    }
}

public class ProjectParsingTests
{
    /// <summary>
    /// A static constructor runs once, before the first test of this class touches it.
    /// </summary>
    static ProjectParsingTests()
    {
        // The start does this before any project is opened (DoRun).
        BuildToolsUtils.InitializeBuildToolsEnvironment();
    }

    /// <summary>
    /// Passes the factory's positional arguments in a fixed order; evaluationOnly decides the kind
    /// of box, since tests passing true read EvaluationProjectBox and tests passing false read
    /// DotNetProjectBox.
    /// </summary>
    private static AnalyzerOptions Options(string target, bool evaluationOnly, string configuration = "Debug",
        string platform = "Any CPU", List<string> msBuildProperties = null, bool createBinaryLogs = false) =>
        new AnalyzerOptionsFactory().Get(configuration, platform, target, false, false, new ApplicationSettings(), null,
            false, false, false, evaluationOnly, createBinaryLogs: createBinaryLogs, msBuildProperties: msBuildProperties);

    /// <summary>
    /// Returns the parser along with the state and boxes, so the caller decides when to dispose it;
    /// most tests keep it alive while they read the boxes.
    /// </summary>
    private static (AnalysisRunState, IReadOnlyCollection<IProjectBox>, SolutionParser) Parse(string target, AnalyzerOptions options)
    {
        var parser = new SolutionParser(new ApplicationSettings(), options, CancellationToken.None,
            new ProgressReporter(false), new LicenseInfo(), MSBuildUtils.CreateProjectCollection(), false);
        AnalysisRunState state = parser.ParseSolution(target, out var boxes, out _);
        return (state, boxes, parser);
    }

    [Fact]
    public void A_project_becomes_a_box_with_one_analysis_unit_per_document()
    {
        using var folder = new SampleFolder();
        string project = folder.WriteProject("Single");
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(project)!, "Class2.cs"), "namespace Single; class Class2 { }");
        SampleFolder.Restore(project);

        // The project has Class1.cs and Class2.cs, plus whatever sources the SDK generates under
        // obj/.
        var (state, boxes, parser) = Parse(project, Options(project, false));
        using (parser)
        {
            Assert.Equal(AnalysisRunState.Success, state);
            // One project target gives exactly one box, and without evaluation-only mode it is a
            // DotNetProjectBox.
            DotNetProjectBox box = Assert.IsType<DotNetProjectBox>(Assert.Single(boxes));
            // One unit per document of the project (the SDK's generated obj/ sources included).
            Assert.Equal(box.Project.Documents.Select(d => d.FilePath).OrderBy(p => p), box.Tasks.Select(t => t.SourceFilePath).OrderBy(p => p));
            Assert.Contains(box.Tasks, t => Path.GetFileName(t.SourceFilePath) == "Class2.cs");
            Assert.All(box.Tasks, task => Assert.IsType<CSharpAnalysisUnit>(task));
            // Each unit points back to the box it belongs to.
            Assert.Same(box, box.Tasks[0].Project);
            Assert.NotNull(((IProjectBoxWithTasks)box).AnalysisConfiguration);
        }
    }

    [Fact]
    public void With_binary_logs_the_project_leaves_its_build_logs_and_its_metadata_references()
    {
        using var folder = new SampleFolder();
        string project = folder.WriteProject("Logged");
        SampleFolder.Restore(project);

        var (state, boxes, parser) = Parse(project, Options(project, false, createBinaryLogs: true));
        // The parser is disposed before the log folder and the reference log are read.
        parser.Dispose();

        Assert.Equal(AnalysisRunState.Success, state);
        Assert.Single(boxes);
        string[] logs = Directory.GetFiles(EVBENORLogger.TempDirForBinaryLogs).Select(Path.GetFileName).ToArray();
        // Two binary logs start with the project name: one ending in _workspace.binlog and at
        // least one other .binlog.
        Assert.Contains(logs, name => name.StartsWith("Logged_") && name.EndsWith("_workspace.binlog"));
        Assert.Contains(logs, name => name.StartsWith("Logged_") && !name.EndsWith("_workspace.binlog") && name.EndsWith(".binlog"));
        // The reference log names the project by its full path and lists framework assemblies such
        // as System.Runtime.dll.
        string references = File.ReadAllText(DotNetProjectParser._loggerToFile.GetLogFilePath());
        Assert.Contains($"Project: '{project}'", references);
        Assert.Contains("System.Runtime.dll", references);
    }

    [Fact]
    public void A_solution_gives_the_selected_projects_less_the_excluded_ones_and_the_source_file_filter_narrows_the_units()
    {
        using var folder = new SampleFolder();
        string app = folder.WriteProject("App");
        string lib = folder.WriteProject("Lib");
        string tool = folder.WriteProject("Tool");
        string solution = folder.WriteSolution("Sample", app, lib, tool);
        SampleFolder.Restore(solution);

        AnalyzerOptions options = Options(solution, false);
        // Tool is excluded by project name after the solution has been read.
        options.ExcludedProjects = new[] { "Tool" };
        var (state, boxes, parser) = Parse(solution, options);
        using (parser)
        {
            Assert.Equal(AnalysisRunState.Success, state);
            Assert.Equal(new[] { "App", "Lib" }, boxes.Select(b => b.Name).OrderBy(n => n));

            // Other.cs is written after parsing, so no box holds a unit for it.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(app)!, "Other.cs"), "namespace App; class Other { }");
            string filterFile = Path.Combine(folder.Root, "files.txt");
            // The filter file lists one path, Lib's Class1.cs, on its own line.
            File.WriteAllText(filterFile, Path.Combine(Path.GetDirectoryName(lib)!, "Class1.cs") + Environment.NewLine);
            // Filter changes the boxes' unit lists in place; nothing is returned.
            SourceFilesFilters.DeserializeSourceFileFilters(filterFile).Filter(boxes.OfType<IProjectBoxWithTasks>().ToList());

            var left = boxes.OfType<DotNetProjectBox>().SelectMany(b => b.Tasks).ToList();
            // Across both boxes a single unit is left: App's files and the generated sources are
            // all removed.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(lib)!, "Class1.cs"), Assert.Single(left).SourceFilePath);
        }
    }

    [Fact]
    public void Parse_projects_mode_writes_the_evaluation_of_each_project_with_the_command_line_properties()
    {
        using var folder = new SampleFolder();
        string app = folder.WriteProject("App");
        // Lib compiles $(ExtraSource) only when that property is set, so Extra.cs shows up only
        // when the command-line property reaches the evaluation.
        string lib = folder.WriteProject("Lib", "<ItemGroup><Compile Include=\"$(ExtraSource)\" Condition=\"'$(ExtraSource)' != ''\" /></ItemGroup>");
        File.WriteAllText(Path.Combine(folder.Root, "Extra.cs"), "class Extra { }");
        string solution = folder.WriteSolution("Sample", app, lib);
        SampleFolder.Restore(solution);

        var (state, boxes, parser) = Parse(solution, Options(solution, true,
            msBuildProperties: new List<string> { "ExtraSource=" + Path.Combine(folder.Root, "Extra.cs") }));
        using (parser)
        {
            Assert.Equal(AnalysisRunState.Success, state);
            var output = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(output);
            try
            {
                // ParseProjects writes its result as XML to Console.Out, which is captured here
                // and deserialized below.
                Assert.Equal(AnalysisRunState.Success, StandaloneSolutionParser.ParseProjects(
                    boxes.OfType<EvaluationProjectBox>(), solution, "Debug", "Any CPU", parser.PathsToProjectsOfSolution));
            }
            finally
            {
                Console.SetOut(original);
            }

            var result = (SolutionEvaluationResult)new System.Xml.Serialization.XmlSerializer(typeof(SolutionEvaluationResult))
                .Deserialize(new StringReader(output.ToString()));
            // The solution's project paths come back in the order the slnx lists them.
            Assert.Equal(new[] { app, lib }, result.PathsToProjectsOfSolution);
            ProjectEvaluationResult libResult = Assert.Single(result.ProjectResults, p => p.ProjectName == "Lib");
            Assert.Equal(EvaluationProjectType.Csproj, libResult.ProjectType);
            Assert.Equal(new[] { "net10.0" }, libResult.TargetFrameworks);
            // Extra.cs lies outside Lib's folder, so finding it shows the ExtraSource property was
            // applied.
            Assert.Contains(Path.Combine(folder.Root, "Extra.cs"), libResult.SourceFiles);
            Assert.Contains(Path.Combine(Path.GetDirectoryName(lib)!, "Class1.cs"), libResult.SourceFiles);
            Assert.Equal("Debug", libResult.Configuration);
        }
    }

    [Fact]
    public void A_project_evaluated_without_a_solution_or_a_platform_gets_AnyCPU()
    {
        using var folder = new SampleFolder();
        string project = folder.WriteProject("Alone");
        SampleFolder.Restore(project);

        // Evaluation-only mode with both configuration and platform null, for a project with no
        // solution around it.
        var (state, boxes, parser) = Parse(project, Options(project, true, configuration: null, platform: null));
        parser.Dispose();

        Assert.Equal(AnalysisRunState.Success, state);
        var box = Assert.IsType<EvaluationProjectBox>(Assert.Single(boxes));
        var result = new ProjectEvaluationResult(box.EvalProject);
        // A missing platform becomes AnyCPU, and a missing configuration becomes Debug.
        Assert.Equal("AnyCPU", result.Platform);
        Assert.Equal("Debug", result.Configuration);
    }

    [Fact]
    public void An_unknown_extension_or_a_configuration_the_solution_lacks_opens_nothing()
    {
        using var folder = new SampleFolder();
        string app = folder.WriteProject("App");
        string solution = folder.WriteSolution("Sample", app);
        string text = Path.Combine(folder.Root, "notes.txt");
        File.WriteAllText(text, "");

        var (state, boxes, parser) = Parse(text, Options(text, false));
        parser.Dispose();
        // A target with an unknown extension fails at once and yields no boxes.
        Assert.Equal(AnalysisRunState.GeneralException, state);
        Assert.Empty(boxes);

        (state, boxes, parser) = Parse(solution, Options(solution, false, "Nightly"));
        parser.Dispose();
        // Nightly is not a configuration the solution offers, so the parse fails and opens no
        // project.
        Assert.Equal(AnalysisRunState.GeneralException, state);
        Assert.Empty(boxes);
    }
}
