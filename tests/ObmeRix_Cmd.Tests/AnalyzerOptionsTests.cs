/*
 * Checks how the analyzer builds its options from rules config files at the command-line, solution
 * and project levels, and how those levels merge. xUnit makes a new class instance for each test,
 * so each test writes its config, solution and project files into its own temporary directory,
 * which Dispose removes. Options come from AnalyzerOptionsFactory through GetOptions. Solution and
 * project configs are then added with WithSolutionPVSRulesConfigs, AddNewRulesConfig or
 * WithProjectPVSRulesConfigs. Results are read back through GetAllMergedRulesConfigs.
 */
using System;
using System.IO;
using System.Linq;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using Xunit;
using static BelraVex.ObmeRix.Analyzer.Core.EVBENORRulesConfig;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Rules configs as the program hands them on: the command-line one through AnalyzerOptionsFactory,
/// then the solution and project levels added the way the parsers add them.
/// </summary>
public sealed class AnalyzerOptionsTests : IDisposable
{
    /// <summary>
    /// The prefix only names the folder; CreateTempSubdirectory adds a unique suffix, so tests
    /// never share files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("part9opt").FullName;

    /// <summary>
    /// Recursive delete, because tests leave config, solution and project files behind.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Overwrites any file of the same name and returns the full path, which tests pass on as a
    /// config or target path.
    /// </summary>
    private string Write(string name, params string[] lines)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>
    /// Only the target path, the arguments and the verification callback vary. The callback
    /// receives the messages the factory reports, as the V_HASH_ONLY test shows.
    /// </summary>
    private static AnalyzerOptions GetOptions(string targetPath, AnalyzerArguments arguments, Action<string> verification = null)
        => new AnalyzerOptionsFactory(verification).Get(null, null, targetPath, false, false, new ApplicationSettings(), null,
                                                        false, false, false, analyzerArguments: arguments);

    /// <summary>
    /// A solution whose items list the given config file.
    /// </summary>
    private string WriteSolution(string configName)
    {
        // The config name is written both as the item's name and as its path, and the tests write
        // that config beside the solution.
        return Write("App.sln",
            "Microsoft Visual Studio Solution File, Format Version 12.00",
            "Project(\"{2150E333-8FDC-42A3-9474-1A3956D46DE8}\") = \"Solution Items\", \"Solution Items\", \"{11111111-1111-1111-1111-111111111111}\"",
            "\tProjectSection(SolutionItems) = preProject",
            $"\t\t{configName} = {configName}",
            "\tEndProjectSection",
            "EndProject",
            "Global",
            "EndGlobal");
    }

    [Fact]
    public void The_command_line_config_sets_timeout_threads_and_rule_states()
    {
        // A "//-V" line turns a rule off. The other lines set directives, each followed by its
        // value.
        var config = Write("cli.pvsconfig", "//-V3022", "//V_ANALYSIS_TIMEOUT 90", "//V_ANALYSIS_THREADS 3", "//V_EXCLUDE_PATH gen");

        // App.csproj is never written here, so only the command-line config shapes the options.
        var options = GetOptions(Path.Combine(_dir, "App.csproj"), new AnalyzerArguments { EVBENORRulesConfigPath = config });

        Assert.Equal(TimeSpan.FromSeconds(90), options.GetFileAnalysisTimeoutWithUsePVSRulesConfig());
        Assert.Equal(3, options.AnalyzerThreadsCount);
        var merged = options.GetAllMergedRulesConfigs();
        // The Try call succeeds only because the config names V3022, and the minus sign makes it
        // inactive.
        Assert.True(merged.TryCheckActivationStateInConfig("V3022", out var active) && !active);
        Assert.Equal("gen", merged.GetExcludePaths().Single().ExcludePath);
        // The merged config also records which files it came from.
        Assert.Contains(config, merged.EVBENORRulesConfigPaths);
    }

    [Fact]
    public void A_config_directory_on_the_command_line_reads_every_config_in_it()
    {
        Write("a.pvsconfig", "//V_ANALYSIS_TIMEOUT 30");
        Write("b.pvsconfig", "//V_ANALYSIS_TIMEOUT 0");

        // The directory itself is the config path. It holds exactly the two configs written above.
        var options = GetOptions(Path.Combine(_dir, "App.csproj"), new AnalyzerArguments { EVBENORRulesConfigPath = _dir });

        // b is read after a, and zero means no limit.
        Assert.Equal(System.Threading.Timeout.InfiniteTimeSpan, options.GetFileAnalysisTimeoutWithUsePVSRulesConfig());
    }

    [Fact]
    public void The_callers_filtered_out_messages_mode_holds_when_the_command_line_sets_none()
    {
        // Calls the factory directly because GetOptions cannot pass filteredOutMessagesSavingMode.
        // The empty arguments mean no command-line config.
        var options = new AnalyzerOptionsFactory().Get(null, null, Path.Combine(_dir, "App.csproj"), false, false, new ApplicationSettings(), null,
                                                       false, false, false, analyzerArguments: new AnalyzerArguments(),
                                                       filteredOutMessagesSavingMode: FilteredOutMessagesSavingMode.OnlyFalseAlarms);
        Assert.Equal(FilteredOutMessagesSavingMode.OnlyFalseAlarms, options.FilteredOutMessagesSavingMode);
    }

    [Fact]
    public void Solution_and_project_configs_merge_under_the_command_line_one()
    {
        Write("sln.pvsconfig", "//-V3001", "//-V3022", "//V_ANALYSIS_TIMEOUT 30", "//V_ANALYSIS_THREADS 50%");
        var solution = WriteSolution("sln.pvsconfig");
        var project = Write("proj.pvsconfig", "//+V3022", "//-V3080", "//V_ANALYSIS_TIMEOUT 40");
        var cli = Write("cli.pvsconfig", "//+V3080");

        var options = GetOptions(solution, new AnalyzerArguments { EVBENORRulesConfigPath = cli });
        var merged = options.WithSolutionPVSRulesConfigs(new BelraVex.ObmeRix.Analyzer.SolutionFile(solution))
                            .AddNewRulesConfig(GetRulesConfig(project, EVBENORConfigType.ProjectLevel));

        var config = merged.GetAllMergedRulesConfigs();
        // V3001 is set only by the solution (off). V3022 goes off in the solution, then on in the
        // project. V3080 goes off in the project, then on from the command line.
        Assert.True(config.TryCheckActivationStateInConfig("V3001", out var active) && !active);
        Assert.True(config.TryCheckActivationStateInConfig("V3022", out active) && active);
        Assert.True(config.TryCheckActivationStateInConfig("V3080", out active) && active);
        // The command line sets no timeout, so the project's 40 replaces the solution's 30.
        Assert.Equal(TimeSpan.FromSeconds(40), merged.GetFileAnalysisTimeoutWithUsePVSRulesConfig());
        // With no thread count on the command line, the solution's share of the processors holds.
        Assert.Equal((int)Math.Ceiling(Environment.ProcessorCount / 2.0), options.AnalyzerThreadsCount);
    }

    [Fact]
    public void The_command_line_config_sets_the_dependency_cache_root_without_a_solution_config()
    {
        // An absolute path, so the expected root can be compared as written.
        var cache = Path.Combine(_dir, "caches");
        var config = Write("cli.pvsconfig", "//V_DEPENDENCY_CACHE_ROOT " + cache);

        var options = GetOptions(Path.Combine(_dir, "App.csproj"), new AnalyzerArguments { EVBENORRulesConfigPath = config });

        // No solution config is passed, yet the command-line root comes back unchanged.
        Assert.Equal(cache, options.GetDependencyCachesRoot(null));
    }

    [Fact]
    public void A_malformed_thread_count_on_the_command_line_stops_the_run()
    {
        var config = Write("cli.pvsconfig", "//V_ANALYSIS_THREADS many");

        // ThrowsAny also accepts derived exception types. Only the quoted bad value in the message
        // is checked.
        var exception = Assert.ThrowsAny<Exception>(() => GetOptions(Path.Combine(_dir, "App.csproj"),
                                                                     new AnalyzerArguments { EVBENORRulesConfigPath = config }));
        Assert.Contains("'many'", exception.Message);
    }

    [Fact]
    public void Hash_only_mode_without_false_alarms_with_hash_is_reported()
    {
        // The callback keeps the last reported message; null means nothing was reported.
        string message = null;
        GetOptions(Path.Combine(_dir, "App.csproj"),
                   new AnalyzerArguments { EVBENORRulesConfigPath = Write("h.pvsconfig", "//V_HASH_ONLY") },
                   m => message = m);
        Assert.Contains("V_HASH_ONLY", message);

        message = null;
        // Adding V_ENABLE_FALSE_ALARMS_WITH_HASH alongside V_HASH_ONLY leaves nothing to report.
        GetOptions(Path.Combine(_dir, "App.csproj"),
                   new AnalyzerArguments { EVBENORRulesConfigPath = Write("h2.pvsconfig", "//V_HASH_ONLY", "//V_ENABLE_FALSE_ALARMS_WITH_HASH") },
                   m => message = m);
        Assert.Null(message);
    }
    [Fact]
    public void A_solution_config_can_set_the_loaded_settings_aside()
    {
        Write("sln.pvsconfig", "//V_IGNORE_GLOBAL_SETTINGS ON", "//V_SOLUTION_DIR_AS_SOURCE_TREE_ROOT");
        var solution = WriteSolution("sln.pvsconfig");
        var loaded = new ApplicationSettings { NoNoise = true };
        // Both are passed by ref: settings may be replaced, and switcher starts null and is filled
        // in by ChangeSettings.
        var settings = loaded;
        SettingsSwitcher switcher = null;

        EVBENORRulesConfigUtils.ChangeSettings(solution, ref settings, ref switcher);

        // The loaded settings are swapped for fresh defaults, where NoNoise is false, and the
        // switcher keeps the originals.
        Assert.NotSame(loaded, settings);
        Assert.False(settings.NoNoise);
        Assert.Same(loaded, switcher.OriginalSettings);
        // The factory reads the same solution config again and applies
        // V_SOLUTION_DIR_AS_SOURCE_TREE_ROOT.
        Assert.True(GetOptions(solution, new AnalyzerArguments()).UseSolutionDirAsSourceTreeRoot);
    }
    [Fact]
    public void A_config_in_a_project_merges_under_the_command_line_one_with_the_project_properties()
    {
        // {$Configuration} is filled from the project properties given to the box below.
        Write("proj.pvsconfig", "//-V3001", "//-V3004", "//V_DEPENDENCY_CACHE_ROOT cache/{$Configuration}");
        var projectPath = Path.Combine(_dir, "App.csproj");
        var root = Microsoft.Build.Construction.ProjectRootElement.Create(projectPath);
        // A relative item path, so the config is found beside the saved project file.
        root.AddItem("None", "proj.pvsconfig");
        root.Save();
        var options = GetOptions(projectPath, new AnalyzerArguments { EVBENORRulesConfigPath = Write("cli.pvsconfig", "//+V3004") });

        // The collection is disposed at the end of the test.
        using var collection = new Microsoft.Build.Evaluation.ProjectCollection();
        var workspace = new Microsoft.CodeAnalysis.AdhocWorkspace();
        var project = workspace.AddProject(Microsoft.CodeAnalysis.ProjectInfo.Create(Microsoft.CodeAnalysis.ProjectId.CreateNewId(),
            Microsoft.CodeAnalysis.VersionStamp.Default, "App", "App", Microsoft.CodeAnalysis.LanguageNames.CSharp, projectPath));
        // The property dictionary supplies Configuration=Release, so the cache root
        // "cache/{$Configuration}" becomes "cache/Release".
        var box = new DotNetProjectBox(project, collection, options, true,
                                       new System.Collections.Generic.Dictionary<string, string> { ["Configuration"] = "Release" },
                                       new Microsoft.Build.Evaluation.Project(root, null, null, collection));

        // V3001 is off only in the project. V3004 is off in the project but turned back on by the
        // command line.
        var config = options.WithProjectPVSRulesConfigs(box).GetAllMergedRulesConfigs();
        Assert.True(config.TryCheckActivationStateInConfig("V3001", out var active) && !active);
        Assert.True(config.TryCheckActivationStateInConfig("V3004", out active) && active);
        Assert.Equal("cache/Release", config.GetDependencyCachesRoot());
    }
}
