/*
 * Each test writes a rules config and a small C# source into a fresh temp directory, then builds
 * an AnalysisResults over them through GetResults. It then appends warnings with AppendError and
 * checks what ListErrorInfo holds. The config lines decide whether a warning is dropped, reworded
 * or marked as a false alarm, judged against the source text at the warning's line. xUnit creates
 * a new instance per test, so each test gets its own directory, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// A command-line rules config applied to the warnings of a file, as AnalysisResults applies it.
/// </summary>
public sealed class WarningTweaksTests : IDisposable
{
    /// <summary>
    /// Minimal rule stub in which only ErrorCode varies, so config lines match by code alone.
    /// </summary>
    private sealed class Rule : IRuleInfo
    {
        public Rule(string code) => ErrorCode = code;
        public string ErrorCode { get; }
        public uint Level => 2;
        public uint CWEId => 0;
        public AnalyzerType AnalyzerType => AnalyzerType.GA;
    }

    private readonly string _dir = Directory.CreateTempSubdirectory("part9res").FullName;

    /// <summary>
    /// Recursive delete also removes the config and source files written by GetResults.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    private static readonly string[] Source =
    {
        "class C {",
        "  void M(int x) {",
        "    if (x == x) { }",
        "    Debug.Assert( x == x );",
        "  }",
        "}",
    };

    private AnalysisResults GetResults(params string[] configLines)
    {
        var config = Path.Combine(_dir, "cli.pvsconfig");
        File.WriteAllLines(config, configLines);
        var sourcePath = Path.Combine(_dir, "C.cs");
        File.WriteAllLines(sourcePath, Source);
        var settings = new ApplicationSettings();
        var options = new AnalyzerOptionsFactory().Get(null, null, Path.Combine(_dir, "App.csproj"), false, false, settings, null,
                                                       false, false, false,
                                                       analyzerArguments: new AnalyzerArguments { EVBENORRulesConfigPath = config });
        // The same Source array is passed as the file's lines, so a filter can read the text at a
        // warning's line.
        return new AnalysisResults(new SourceFileInfo("App", sourcePath, Source, settings), options, CancellationToken.None);
    }

    [Fact]
    public void Config_renames_and_extends_messages_and_turns_rules_off()
    {
        // RENAME swaps "identical" for "same" and ADD appends " (team rule)". The "-V3022" line
        // turns that rule off, so its warning is dropped and Single finds exactly one.
        var results = GetResults("//+V3001:RENAME:{identical}{same}", "//+V3001:ADD:{ (team rule)}", "//-V3022");

        results.AppendError(new Rule("V3001"), new[] { 3 }, "There are identical sub-expressions.");
        results.AppendError(new Rule("V3022"), new[] { 3 }, "Expression is always true.");

        var warning = results.ListErrorInfo.Single();
        Assert.Equal("V3001", warning.ErrorCode);
        Assert.Equal("There are same sub-expressions. (team rule)", warning.Message);
        Assert.False(warning.FalseAlarmMark);
    }

    [Fact]
    public void A_config_filter_marks_the_warnings_of_its_rule_on_matching_lines_as_false_alarms()
    {
        var results = GetResults("//-V3001:FILTER:{Debug.Assert(}");

        results.AppendError(new Rule("V3001"), new[] { 4 }, "m");
        results.AppendError(new Rule("V3001"), new[] { 3 }, "m");
        results.AppendError(new Rule("V3022"), new[] { 4 }, "m");

        Assert.Equal(new[] { true, false, false }, results.ListErrorInfo.Select(e => e.FalseAlarmMark));
    }

    [Fact]
    public void A_rule_turned_off_only_for_one_level_keeps_its_other_warnings()
    {
        // Only the level-3 V3001 warning is removed, so the level-2 one remains.
        var results = GetResults("//-V3001:LEVEL:3");

        results.AppendError(new Rule("V3001"), new[] { 3 }, "m", level: 3);
        results.AppendError(new Rule("V3001"), new[] { 3 }, "m", level: 2);

        Assert.Equal(2u, results.ListErrorInfo.Single().Level);
    }
}
