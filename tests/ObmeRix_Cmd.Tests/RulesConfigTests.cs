/*
 * Writes rules config files into a temporary folder and checks how GetRulesConfig turns each line
 * into a setting for a given config level. It also checks how MergeConfig combines two configs by
 * level and priority. Each test writes its lines with WriteConfig, parses them with a config type
 * (command line, global, solution or project), then queries the result or a merge of two results.
 * xunit creates a new instance for each test, so each test gets its own folder, which Dispose
 * deletes afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.CommonTypes;
using Xunit;
using static BelraVex.ObmeRix.Analyzer.Core.EVBENORRulesConfig;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Rules config files as the analyser reads them: one setting a line, merged by level.
/// </summary>
public sealed class RulesConfigTests : IDisposable
{
    /// <summary>
    /// Each instance gets a fresh temp subdirectory, so no test reads another test's files;
    /// relative paths in a config resolve against this folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("part9cfg").FullName;

    /// <summary>
    /// The recursive delete removes every config file the test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    private string WriteConfig(string name, params string[] lines)
    {
        var path = Path.Combine(_dir, name);
        // WriteAllLines puts each string on its own line, one setting a line as the reader
        // expects.
        File.WriteAllLines(path, lines);
        return path;
    }

    [Fact]
    public void A_config_file_is_read_line_by_line_into_its_settings()
    {
        // Each line covers one setting kind, and the first and last lines are not settings, so the
        // reader must skip them without error.
        var path = WriteConfig("a.pvsconfig",
            "// a plain comment is skipped",
            "//-V3022",
            "//V_EXCLUDE_PATH *\\Generated\\*",
            "//V_EXCLUDE_PROJECT Legacy.Tests",
            "//+V3080:SET_LEVEL:1",
            "//+V3080:RENAME:{dereference}{use}",
            "//+V3080:ADD:{ See the team guide.}",
            "//-V3080:FILTER:{Debug.Assert( x )}",
            "//V_ANALYSIS_TIMEOUT 120",
            "//V_ANALYSIS_THREADS 50%",
            "//V3198_IGNORE_RETURN_VALUE MyNs.MyType.Method",
            "//+V3096:CONFIG:{checkBase:true}",
            "not a setting");

        var config = GetRulesConfig(path, EVBENORConfigType.PassedViaCommandLine);

        // The line //-V3022 gives a plain, unqualified item, which the code-only query reports as
        // inactive.
        Assert.True(config.TryCheckActivationStateInConfig("V3022", out var active));
        Assert.False(active);
        // V3080 has only qualified items such as SET_LEVEL and RENAME, so the code-only query
        // finds no activation state for it.
        Assert.False(config.TryCheckActivationStateInConfig("V3080", out _));
        // The exclude path is kept as written, backslashes and wildcards included.
        Assert.Equal("*\\Generated\\*", config.GetExcludePaths().Single().ExcludePath);
        Assert.Equal("Legacy.Tests", config.GetExcludeProjects().Single().ExcludeProject);
        Assert.Equal(1u, config.GetLevelRedefiners().Single().NewLevel);
        var rename = config.GetRenameMessages().Single();
        Assert.Equal(("dereference", "use"), (rename.OldText, rename.NewText));
        Assert.Equal(" See the team guide.", config.GetAddTextMessages().Single().Text);
        // The filter text is kept with the spaces inside the parentheses dropped.
        Assert.Equal("Debug.Assert(x)", config.GetFilterLines().Single().Text);
        // The value 120 is returned just as written in the file.
        Assert.Equal(120, config.GetAnalysisTimeouts().Single().TimeoutInMiliseconds);
        // 50% of 8 threads gives 4.
        Assert.Equal(4, config.GetAnalysisThreads().Single().GetThreadCount(8));
        // The rule code is kept without its V prefix.
        Assert.Equal("3198", config.GetDiagnosticsCustomization().Single().RuleCode);
        Assert.True(config.GetConfRule().Single().Config["checkBase"]);
        Assert.Equal(new[] { path }, config.EVBENORRulesConfigPaths);
    }

    [Fact]
    public void Later_levels_win_unless_an_earlier_file_has_a_higher_priority()
    {
        var solution = GetRulesConfig(WriteConfig("sln.pvsconfig", "//-V3022", "//-V3001"), EVBENORConfigType.SolutionLevel);
        var cli = GetRulesConfig(WriteConfig("cli.pvsconfig", "//+V3022"), EVBENORConfigType.PassedViaCommandLine);
        // The command-line config is merged second; as a later level its +V3022 overrides the
        // solution's -V3022, while V3001 stays disabled.
        var merged = MergeConfig(solution, cli);

        Assert.True(merged.TryCheckActivationStateInConfig("V3022", out var active) && active);
        Assert.True(merged.TryCheckActivationStateInConfig("V3001", out active) && !active);

        // CONFIG_PRIORITY 5 lets this solution file win over the command line's +V3022.
        var strongSolution = GetRulesConfig(WriteConfig("strong.pvsconfig", "//-V3022", "//CONFIG_PRIORITY::5"), EVBENORConfigType.SolutionLevel);
        Assert.True(MergeConfig(strongSolution, cli).TryCheckActivationStateInConfig("V3022", out active) && !active);
    }

    [Fact]
    public void A_rule_limited_to_a_level_or_a_message_applies_only_to_matching_warnings()
    {
        var config = GetRulesConfig(WriteConfig("p.pvsconfig", "//-V3022:LEVEL:3", "//-V3080:MESSAGE:{possible null}"),
                                    EVBENORConfigType.ProjectLevel);

        // The LEVEL:3 limit matches a warning at level 3 and not one at level 1.
        Assert.True(config.TryCheckActivationStateInConfig("V3022", "any", 3, out var active) && !active);
        Assert.False(config.TryCheckActivationStateInConfig("V3022", "any", 1, out _));
        // The MESSAGE limit matches when the warning text contains "possible null".
        Assert.True(config.TryCheckActivationStateInConfig("V3080", "a possible null dereference", 1, out active) && !active);
        Assert.False(config.TryCheckActivationStateInConfig("V3080", "other", 1, out _));
        // The code-only query that decides which rules are created ignores limited items.
        Assert.False(config.TryCheckActivationStateInConfig("V3022", out _));
    }

    [Fact]
    public void Global_configs_are_dropped_when_another_level_says_so()
    {
        var global = GetRulesConfig(WriteConfig("g.pvsconfig", "//-V3001", "//V_EXCLUDE_PATH global"), EVBENORConfigType.Global);
        var solution = GetRulesConfig(WriteConfig("s.pvsconfig", "//V_IGNORE_GLOBAL_EVBENOR_CONFIG"), EVBENORConfigType.SolutionLevel);

        // Merging with Empty leaves the global settings as they are.
        Assert.Single(MergeConfig(global, Empty).GetExcludePaths());
        var merged = MergeConfig(global, solution);
        // V_IGNORE_GLOBAL_EVBENOR_CONFIG at solution level drops both the global exclude path and
        // the global V3001 switch.
        Assert.Empty(merged.GetExcludePaths());
        Assert.False(merged.TryCheckActivationStateInConfig("V3001", out _));
    }

    [Fact]
    public void Switches_of_a_configurable_rule_merge_into_one_item_per_rule()
    {
        var first = GetRulesConfig(WriteConfig("1.pvsconfig", "//+V3096:CONFIG:{a:true, b:true}"), EVBENORConfigType.SolutionLevel);
        // V3097's value maybe is not a boolean, so no item is kept for it, which is why the merge
        // below has a single item.
        var second = GetRulesConfig(WriteConfig("2.pvsconfig", "//+V3096:CONFIG:{b:false}", "//+V3097:CONFIG:{b:maybe}"), EVBENORConfigType.ProjectLevel);
        var merged = MergeConfig(first, second);

        var item = merged.GetConfRule().Single();
        // Switches merge key by key: the later file's b:false replaces true, and a is carried
        // over.
        Assert.Equal(new Dictionary<string, bool> { ["a"] = true, ["b"] = false }, item.Config);
        // The item read from the first file is left as it was.
        Assert.True(first.GetConfRule().Single().Config["b"]);
    }

    [Fact]
    public void Cache_paths_take_placeholders_and_resolve_against_their_file_when_asked()
    {
        var path = WriteConfig("d.pvsconfig", "//V_DEPENDENCY_CACHE_ROOT caches/{$Configuration}", "//V_DEPENDENCY_CACHE_RESOLVE_RELATIVE_PATHS");
        var config = MergeConfig(GetRulesConfig(path, EVBENORConfigType.SolutionLevel),
                                 GetEmptyRulesConfigWithProjectProperties(new Dictionary<string, string> { ["{$Configuration}"] = "Release" }));

        // {$Configuration} is replaced from the project properties, and because the resolve switch
        // is set, caches/Release is joined to the config file's folder.
        Assert.Equal(Path.Combine(_dir, "caches", "Release"), config.TryResolvePlaceholders().GetDependencyCachesRoot());

        var unresolved = GetRulesConfig(WriteConfig("e.pvsconfig", "//V_DEPENDENCY_CACHE_SOURCE_ROOT src"), EVBENORConfigType.SolutionLevel);
        // Without the resolve switch, the relative path comes back just as written.
        Assert.Equal("src", unresolved.GetDependencyCachesSourceRoot());
    }

    [Fact]
    public void Languages_annotations_and_security_switches_are_read_with_their_level()
    {
        // Only ann.json exists, so the entry pointing at missing.json gets an error message
        // instead of failing the read.
        var annotations = WriteConfig("ann.json", "[]");
        var config = GetRulesConfig(WriteConfig("l.pvsconfig",
                "//-LANG:cs",
                "//V_EVBENOR_ANNOTATIONS, language:csharp, path:ann.json",
                "//V_EVBENOR_ANNOTATIONS, language:csharp, path:missing.json",
                "//V_SECURITY_RELATED_ISSUES ON"),
            EVBENORConfigType.ProjectLevel);

        // -LANG:cs disables only C#; other languages stay enabled.
        Assert.True(config.IsAllRulesOfLanguageDisabledInConfig(AnalyzerLanguage.Cs));
        Assert.False(config.IsAllRulesOfLanguageDisabledInConfig(AnalyzerLanguage.Java));
        var paths = config.GetUserAnnotationsPathsWithConfigType().ToList();
        Assert.Equal(annotations, paths[0].PathToUserAnnotations);
        Assert.Null(paths[0].ErrorMessage);
        Assert.NotNull(paths[1].ErrorMessage);
        var security = config.GetSecurityRelatedIssues().Single();
        Assert.True(security.IsActive);
        // The security switch remembers the level of the file it came from.
        Assert.Equal(EVBENORConfigType.ProjectLevel, security.TypeEVBENORConfig);
    }

    [Fact]
    public void A_bad_thread_count_is_kept_as_an_error_and_a_bad_timeout_is_left_out()
    {
        var config = GetRulesConfig(WriteConfig("bad.pvsconfig", "//V_ANALYSIS_THREADS lots", "//V_ANALYSIS_TIMEOUT soon", "//V_ANALYSIS_THREADS 4"),
                                    EVBENORConfigType.SolutionLevel);

        // A timeout that is not a number is dropped without leaving any error item.
        Assert.Empty(config.GetAnalysisTimeouts());
        var threads = config.GetAnalysisThreads().ToList();
        // A non-numeric thread count is kept as an item whose error message names the bad value.
        Assert.Contains("lots", threads[0].ErrorMessage);
        // A plain number is refused at solution level: only a percentage may stand there.
        Assert.NotNull(threads[1].ErrorMessage);
    }
}
