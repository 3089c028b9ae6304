/*
 * Drives the warning pipeline with hand-made inputs and checks what comes out. FilterLineTests
 * writes a rules config with a FILTER line, a two-line analysed file and a six-line second file
 * into a fresh folder. It then appends warnings that point into the longer file and reads their
 * false-alarm marks. CallerTextTests runs one rule over a source string through RuleRunner.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.CommonTypes;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// A config filter checks the line of the warning's own file, even when that file is not the
/// analysed one and is longer than it.
/// </summary>
public sealed class FilterLineTests : IDisposable
{
    /// <summary>
    /// The smallest rule the results accept; only its code V3001 matters, because that is the code
    /// the FILTER line names.
    /// </summary>
    private sealed class Rule : IRuleInfo
    {
        public string ErrorCode => "V3001";
        public uint Level => 2;
        public uint CWEId => 0;
        public AnalyzerType AnalyzerType => AnalyzerType.GA;
    }

    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own folder, and Dispose removes it
    /// recursively afterwards.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("filterline").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void A_filter_checks_the_line_of_a_warning_that_lies_in_another_longer_file()
    {
        var config = Path.Combine(_dir, "cli.pvsconfig");
        File.WriteAllLines(config, new[] { "//-V3001:FILTER:{Debug.Assert(}" });
        string[] source = { "class C {", "}" };
        var sourcePath = Path.Combine(_dir, "C.cs");
        File.WriteAllLines(sourcePath, source);
        var otherPath = Path.Combine(_dir, "D.cs");
        File.WriteAllLines(otherPath, new[] { "class D {", "  void M(int x) {", "    x++;", "    Debug.Assert( x == x );", "  }", "}" });
        var settings = new ApplicationSettings();
        var options = new AnalyzerOptionsFactory().Get(null, null, Path.Combine(_dir, "App.csproj"), false, false, settings, null,
                                                       false, false, false,
                                                       analyzerArguments: new AnalyzerArguments { EVBENORRulesConfigPath = config });
        var results = new AnalysisResults(new SourceFileInfo("App", sourcePath, source, settings), options, CancellationToken.None);

        results.AppendError(new Rule(), new[] { new SourceFilePosition(otherPath, 4) }, "m");
        results.AppendError(new Rule(), new[] { new SourceFilePosition(otherPath, 3) }, "m");

        // Marks are compared in the order the warnings were appended: filtered first, kept second.
        Assert.Equal(new[] { true, false }, results.ListErrorInfo.Select(e => e.FalseAlarmMark));
    }
}

/// <summary>
/// Rule messages that name the caller of a call chain written over several lines.
/// </summary>
public class CallerTextTests
{
    [Fact]
    public void A_chain_over_several_lines_is_named_by_its_caller_on_one_line()
    {
        var source = "using System.Collections.Generic; using System.Linq;\nclass C {\n int F() {\n  var items = new List<int>();\n  return items\n\n\n\n     .First();\n }\n}";

        Assert.Equal(new[] { 5 }, RuleRunner.Lines("V3179", source));
        Assert.Contains("'items' collection", RuleRunner.Run(source).Single(e => e.ErrorCode == "V3179").Message);
    }
}
