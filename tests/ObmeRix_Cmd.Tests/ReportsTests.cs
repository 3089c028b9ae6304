/*
 * Round-trips analyzer warnings through the report writer and loader in both plog and json form.
 * The tests check the side files for suppressed and false-alarm warnings, the merging of one
 * warning found in two projects, the run state a report yields, the suppress-file cycle and the
 * one-line stdout form. Each test builds warnings with ReportFolder.Warning inside a disposable
 * ReportFolder. It queues them on a Plog with EnqueueErrors, writes them with WritePlog and reads
 * them back through ReportFolder.Load, so writer and loader are always checked against each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.CommonTypes;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Joining this xunit collection keeps these tests from running in parallel with that collection's
/// tests, since they touch static state such as SuppressionBaseHelper's project collection and
/// JsonEvbenorReport.AnalysisConfigurationsGlobal.
/// </summary>
[Collection(SuppressionTests.Collection)]
public class ReportTests
{
    /// <summary>Writes the warnings as the analyzer writes its report, and gives the run state.</summary>
    private static AnalysisRunState WriteReport(ReportFolder folder, string path, params ErrorInfo[] warnings)
    {
        // The plog is created for the same path it is then written to, and the theories vary only
        // this path's extension, so that extension alone decides which of the two formats is
        // written.
        Plog plog = Plog.Create(path, new ApplicationSettings(), CancellationToken.None);
        // All warnings are queued as one batch under Lib.csproj with the name Lib, whatever
        // project each warning was built with.
        plog.EnqueueErrors(folder["Lib.csproj"], "Lib", warnings.ToList());
        // The suppress test below passes true at the boolean argument to fill the suppress file,
        // while every call through this helper passes false; the returned state is what the
        // run-state tests compare.
        return plog.WritePlog(path, folder["App.sln"], "17.0", false, new AnalyzerOptions());
    }

    [Theory]
    [InlineData(".plog")]
    [InlineData(".json")]
    public void A_run_writes_the_report_that_the_loader_reads_back(string extension)
    {
        using var folder = new ReportFolder();
        string path = folder["report" + extension];
        ErrorInfo warning = ReportFolder.Warning("V3001", "src/A.cs", 12, "Identical sub-expressions.");

        // One ordinary warning is enough to turn the run into AnalysisDiff rather than Success.
        Assert.Equal(AnalysisRunState.AnalysisDiff, WriteReport(folder, path, warning));

        ErrorInfo read = Assert.Single(ReportFolder.Load(path));
        // Comparing tuples checks every scalar field in one assertion, so a mismatch prints both
        // sides whole; these values must come back unchanged from either format.
        Assert.Equal(("V3001", "src/A.cs", 12, "Identical sub-expressions.", 1u, 476u), (read.ErrorCode, read.FileName, read.LineNumber, read.Message, read.Level, read.CweId));
        Assert.Equal((7u, 8u, 9u), (read.CodePrev, read.CodeCurrent, read.CodeNext));
        Assert.Equal(new[] { 12, 14 }, read.Positions.Select(p => p.LineNumber));
        Assert.Equal(new[] { "Lib" }, read.ProjectNames);
        Assert.Equal(AnalyzerType.General, read.AnalyzerType);
        // With no suppressed warnings no side file is written at all, not even an empty one.
        Assert.False(File.Exists(folder["report_OnlySuppressedMessages" + extension]));
    }

    [Theory]
    [InlineData(".plog")]
    [InlineData(".json")]
    public void Suppressed_warnings_leave_the_report_for_the_side_files(string extension)
    {
        using var folder = new ReportFolder();
        string path = folder["report" + extension];
        ErrorInfo kept = ReportFolder.Warning("V3001", "A.cs", 1, "kept");
        ErrorInfo suppressed = ReportFolder.Warning("V3002", "A.cs", 2, "suppressed");
        // Setting IsRetired is what marks this warning as suppressed for the writer.
        suppressed.IsRetired = true;

        WriteReport(folder, path, kept, suppressed);

        // The main report keeps only the warning that is not suppressed, and the
        // _OnlySuppressedMessages file holds only the suppressed one.
        Assert.Equal(new[] { "kept" }, ReportFolder.Load(path).Select(e => e.Message));
        Assert.Equal(new[] { "suppressed" }, ReportFolder.Load(folder["report_OnlySuppressedMessages" + extension]).Select(e => e.Message));
        // The _WithSuppressedMessages file holds both; the messages are sorted because the order
        // in that file is not part of the check.
        Assert.Equal(new[] { "kept", "suppressed" }, ReportFolder.Load(folder["report_WithSuppressedMessages" + extension]).Select(e => e.Message).OrderBy(m => m));
    }

    [Fact]
    public void A_json_report_lists_each_analysis_configuration_once_and_points_each_warning_at_its_own()
    {
        using var folder = new ReportFolder();
        string path = folder["report.json"];
        var debug = new AnalysisConfiguration(new Host("Linux", "x64"), new Target("Linux", "x64", "gnu"), "Debug");
        // The with-expression copies Host and Target, so the two configurations differ only in
        // their Configuration string.
        var release = debug with { Configuration = "Release" };
        ErrorInfo[] warnings = { ReportFolder.Warning("V3001", "A.cs", 1, "d1"), ReportFolder.Warning("V3002", "A.cs", 2, "r"), ReportFolder.Warning("V3003", "A.cs", 3, "d2") };
        // Two warnings share the debug configuration, which the report must still list only once.
        warnings[0].AnalysisConfiguration = warnings[2].AnalysisConfiguration = debug;
        warnings[1].AnalysisConfiguration = release;

        WriteReport(folder, path, warnings);

        var report = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path));
        var configurations = report["configurations"].Select(c => (string)c["Configuration"]).ToList();
        Assert.Equal(new[] { "Debug", "Release" }, configurations.OrderBy(c => c));
        // Each warning's configIdx is looked up in the configurations array as written, so the
        // check holds whatever order the writer lists them in.
        Assert.All(report["warnings"], w => Assert.Equal((string)w["message"] == "r" ? "Release" : "Debug", configurations[(int)w["configIdx"]]));
        // The static list must be empty once writing ends, so no configuration carries over into
        // another json test.
        Assert.Empty(JsonEvbenorReport.AnalysisConfigurationsGlobal);
    }

    [Fact]
    public void The_saving_mode_writes_the_filtered_out_warnings_of_a_plog_to_their_side_files()
    {
        using var folder = new ReportFolder();
        string path = folder["report.plog"];
        ErrorInfo kept = ReportFolder.Warning("V3001", "A.cs", 1, "kept");
        ErrorInfo suppressed = ReportFolder.Warning("V3002", "A.cs", 2, "suppressed");
        suppressed.IsRetired = true;
        ErrorInfo falseAlarm = ReportFolder.Warning("V3003", "A.cs", 3, "false alarm", falseAlarm: true);
        // Only analyzerArguments matters here: AllFilteredOutMessages asks for every side file
        // checked below.
        var options = new AnalyzerOptions(null, null, null, false, false, null, null, false, false, false,
            analyzerArguments: new AnalyzerArguments { SaveFilteredOutMessages = FilteredOutMessagesSavingMode.AllFilteredOutMessages });

        Plog plog = Plog.Create(path, new ApplicationSettings(), CancellationToken.None);
        plog.EnqueueErrors(folder["Lib.csproj"], "Lib", new List<ErrorInfo> { kept, suppressed, falseAlarm });
        plog.WritePlog(path, folder["App.sln"], "17.0", false, options);

        // The local helper sorts the messages so the assertions do not depend on the order of
        // writing.
        string[] Messages(string suffix) => ReportFolder.Load(folder["report" + suffix + ".plog"]).Select(e => e.Message).OrderBy(m => m).ToArray();
        // In this mode the false alarm stays in the main plog, while the suppressed warning leaves
        // it.
        Assert.Equal(new[] { "false alarm", "kept" }, Messages(""));
        Assert.Equal(new[] { "suppressed" }, Messages("_OnlySuppressed"));
        Assert.Equal(new[] { "false alarm" }, Messages("_OnlyFalseAlarms"));
        Assert.Equal(new[] { "false alarm", "suppressed" }, Messages("_SuppressedAndFalseAlarms"));
        // This mode names its side files differently from the default run, so the
        // _OnlySuppressedMessages file of the earlier test must not appear.
        Assert.False(File.Exists(folder["report_OnlySuppressedMessages.plog"]));
    }

    [Theory]
    [InlineData(".plog")]
    [InlineData(".json")]
    public void The_same_warning_of_two_projects_is_written_once_with_both(string extension)
    {
        using var folder = new ReportFolder();
        string path = folder["report" + extension];

        // The two warnings differ only in their project, so the writer merges them into one entry.
        WriteReport(folder, path, ReportFolder.Warning("V3001", "A.cs", 1, "m", project: "Lib"), ReportFolder.Warning("V3001", "A.cs", 1, "m", project: "App"));

        Assert.Equal(new[] { "App", "Lib" }, Assert.Single(ReportFolder.Load(path)).ProjectNames.OrderBy(p => p));
    }

    [Theory]
    [InlineData(".plog")]
    [InlineData(".json")]
    public void Only_a_real_analyzer_warning_makes_the_run_a_diff(string extension)
    {
        using var folder = new ReportFolder();
        // Each of these four warnings is left out of the run state in its own way: a false alarm,
        // level 0, the code V051 and a suppressed one.
        ErrorInfo falseAlarm = ReportFolder.Warning("V3001", "A.cs", 1, "a", falseAlarm: true);
        ErrorInfo info = ReportFolder.Warning("V3002", "A.cs", 2, "b", level: 0);
        ErrorInfo failure = ReportFolder.Warning("V051", "A.cs", 3, "c");
        ErrorInfo suppressed = ReportFolder.Warning("V3003", "A.cs", 4, "d");
        suppressed.IsRetired = true;

        // With only such warnings in the report, the run ends as Success rather than AnalysisDiff.
        Assert.Equal(AnalysisRunState.Success, WriteReport(folder, folder["r" + extension], falseAlarm, info, failure, suppressed));
    }

    [Fact]
    public void Analyze_and_suppress_fills_the_suppress_file_that_filter_from_suppress_then_applies()
    {
        // The static map from project names to suppress paths is cleared so that entries from an
        // earlier test cannot redirect this one.
        ReportFolder.InitializeBuildTools();
        SuppressionBaseHelper.ClearProjectNamesToSuppressPaths();
        using var folder = new ReportFolder();
        string project = folder["Lib.csproj"];
        // The project names Lib.suppress as an item, the suppress file that this run is to fill.
        File.WriteAllText(project, "<Project><ItemGroup><None Include=\"Lib.suppress\" /></ItemGroup></Project>");
        string path = folder["run.json"];
        ErrorInfo warning = ReportFolder.Warning("V3001", "A.cs", 1, "first");
        Plog plog = Plog.Create(path, new ApplicationSettings(), CancellationToken.None);
        // A clone is queued so that the original warning stays untouched for the later report.
        plog.EnqueueErrors(project, "Lib", new List<ErrorInfo> { warning.Clone() }, new Dictionary<string, string>());

        // Passing true runs analyze-and-suppress; SaveAllChanges is then called to write the
        // collected suppressions to disk.
        plog.WritePlog(path, project, "17.0", true, new AnalyzerOptions());
        SuppressionBaseHelper.SaveAllChanges();

        // The later report repeats the first warning and adds a second with its own hash, so only
        // the second should survive filtering.
        string report = folder.WriteJsonReport("later.json", warning, ReportFolder.Warning("V3002", "A.cs", 5, "second", hash: 20));
        // Unloading every project makes LoadProject read the project afresh from disk, after the
        // suppress file was saved.
        SuppressionBaseHelper.ProjectCollection.UnloadAllProjects();
        var projects = new List<EvaluationProjectBox> { new(SuppressionBaseHelper.ProjectCollection.LoadProject(project)) };
        Assert.Equal(AnalysisRunState.Success, SuppressionBaseHelper.FilterMessagesFromSuppress(report, false, projects,
            out IEnumerable<ErrorInfo> unsuppressed, false, project, new ApplicationSettings()));

        // Program writes what is left beside the report.
        plog = Plog.Create(report, new ApplicationSettings(), CancellationToken.None);
        // The watcher is stopped before the remaining warnings are added to this plog directly.
        plog.StopWatcher();
        plog.AddErrors(unsuppressed);
        // GetFilteredReportPath maps later.json to later_filtered.json, the file the assertion
        // below reads.
        plog.WritePlog(SuppressionBaseHelper.GetFilteredReportPath(report), project, "17.0", false, new AnalyzerOptions());
        Assert.Equal(new[] { "second" }, ReportFolder.Load(folder["later_filtered.json"]).Select(e => e.Message));
    }

    [Fact]
    public void A_report_in_a_wrong_format_is_refused()
    {
        using var folder = new ReportFolder();
        // The plog is left with an unclosed tag and the json file below holds an invalid value, so
        // neither can be parsed.
        File.WriteAllText(folder["bad.plog"], "<not closed");
        File.WriteAllText(folder["bad.json"], "{ \"warnings\": x }");
        var logged = new List<Exception>();

        Assert.False(AnalyzerReportLoader.Create(folder["bad.plog"]).TryLoadPlog(out _, new ApplicationSettings(), logged.Add));
        Assert.False(AnalyzerReportLoader.Create(folder["bad.json"]).TryLoadPlog(out _, new ApplicationSettings(), logged.Add));
        // Each refused load hands its exception to the callback once, so two bad files give
        // exactly two entries.
        Assert.Equal(2, logged.Count);
    }

    [Fact]
    public void Stdout_lines_carry_each_warning_as_one_json_line_that_reads_back()
    {
        ErrorInfo warning = ReportFolder.Warning("V3080", "/src/A.cs", 5, "Possible null dereference.");
        // The warning must become a single line, because a saved stdout stream is read one line at
        // a time.
        string line = new RawJson(warning).ToJson();

        Assert.DoesNotContain('\n', line);
        ErrorInfo read = RawJson.ToErrorInfo(line, null, "Lib", null);
        Assert.Equal((warning.ErrorCode, warning.Message, warning.LineNumber, warning.CodeCurrent), (read.ErrorCode, read.Message, read.LineNumber, read.CodeCurrent));
        // The positions read back must match the original ones entry for entry.
        Assert.Equal(warning.Positions, read.Positions);

        // A saved stdout stream is a raw report: its warning lines load, other lines are left out.
        using var folder = new ReportFolder();
        // The line that is not a warning is skipped, and the load still succeeds.
        File.WriteAllText(folder["run.log"], line + "\nnot a warning\n");
        Assert.Equal(new[] { "V3080" }, ReportFolder.Load(folder["run.log"]).Select(e => e.ErrorCode));

        // A line hash left at 0 is taken from the line's text, so equal text gives equal hashes
        // whatever its trailing white space.
        ErrorInfo fromText = RawJson.ToErrorInfo("{\"code\":\"V3001\",\"currLine\":\"int a = b;  \",\"positions\":[{\"file\":\"A.cs\",\"lines\":[1]}]}", null, "Lib", null);
        // The hash of the trimmed text must equal the hash computed from the padded currLine.
        Assert.Equal(ErrorInfo.GetHashCodeEVBENOR("int a = b;"), fromText.CodeCurrent);
    }
}
