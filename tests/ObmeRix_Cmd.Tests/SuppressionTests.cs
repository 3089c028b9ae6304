/*
 * Drives SuppressionBaseHelper the way the command-line jobs do. Each test writes a small project
 * that lists one suppress file, writes a JSON report of fixed warnings, runs a job, and then
 * checks the suppress file through Retired, which marks fresh copies of the warnings the way a
 * later analysis would. SuppressionBaseHelper keeps process-wide caches of projects and suppress
 * paths, so the constructor and RetiredIn clear them, Projects unloads everything before
 * reloading, and the class runs in its own serial collection. Warnings are always cloned before
 * they are handed over, so no job ever changes the test's fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.CommonTypes;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>A temporary folder with the reports, projects and suppress files a test makes.</summary>
internal sealed class ReportFolder : IDisposable
{
    /// <summary>
    /// Each instance gets a fresh temp directory, and the indexer only joins a bare name onto it
    /// without creating anything.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("part8_").FullName;

    public string this[string name] => Path.Combine(Root, name);

    /// <summary>
    /// Lazy runs the build-tools setup once per process, however many test classes ask for it.
    /// </summary>
    private static readonly Lazy<bool> _buildTools = new(() => { BuildToolsUtils.InitializeBuildToolsEnvironment(); return true; });

    /// <summary>Sets up MSBuild as Program does before a suppression verb, once a process.</summary>
    public static void InitializeBuildTools() => _ = _buildTools.Value;

    /// <summary>
    /// Builds a warning with every field a report and a suppress file use. The three code hashes
    /// are hash, hash+1 and hash+2, so the default 7 gives 7, 8 and 9, and the two positions are at
    /// line and line+2.
    /// </summary>
    public static ErrorInfo Warning(string code, string file, int line, string message, uint level = 1, string project = "Lib",
        uint hash = 7, bool falseAlarm = false) => new()
    {
        ErrorCode = code,
        AnalyzerType = AnalyzerTypeUtils.GetAnalyzerType(code),
        FileName = file,
        LineNumber = line,
        Message = message,
        Level = level,
        FalseAlarmMark = falseAlarm,
        CodePrev = hash,
        CodeCurrent = hash + 1,
        CodeNext = hash + 2,
        CweId = 476,
        Positions = new SourceFilePositions(new List<SourceFilePosition> { new(file, line), new(file, line + 2) }),
        ProjectNames = new SortedSet<string> { project },
    };

    /// <summary>
    /// Writes the warnings as a JSON report under name, replacing any earlier one, and closes the
    /// writer before returning the path, so the file is complete when it is read.
    /// </summary>
    public string WriteJsonReport(string name, params ErrorInfo[] warnings)
    {
        var report = new JsonEvbenorReport();
        report.AddRange(warnings);
        using (var writer = new StreamWriter(this[name]))
            report.Serialize(writer);
        return this[name];
    }

    /// <summary>
    /// Loads a report through the same loader the program uses, and fails the test if the report
    /// can't be read.
    /// </summary>
    public static List<ErrorInfo> Load(string path)
    {
        Assert.True(AnalyzerReportLoader.Create(path).TryLoadPlog(out IEnumerable<ErrorInfo> errors, new ApplicationSettings()));
        return errors.ToList();
    }

    public void Dispose()
    {
        // An IOException, such as from a file still in use, is ignored so that cleanup doesn't
        // hide the test's own result.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>
/// The suppression jobs as Program runs them, on a project whose suppress files the test makes.
/// SuppressionBaseHelper keeps its caches for the process, so these tests run one after another.
/// </summary>
[Collection(Collection)]
public class SuppressionTests : IDisposable
{
    /// <summary>
    /// Classes that name this collection run one after another, so they don't share
    /// SuppressionBaseHelper's caches mid-test.
    /// </summary>
    public const string Collection = "SuppressionBaseHelper";

    private readonly ReportFolder _folder = new();
    private readonly ApplicationSettings _settings = new();
    private readonly string _project;

    /// <summary>
    /// Three warnings to filter on: first (level 1) and second (level 2) are both in A.cs with
    /// different codes, and third is V4001 in B.cs. Their distinct hashes keep their suppress
    /// entries apart.
    /// </summary>
    private readonly ErrorInfo _high = ReportFolder.Warning("V3001", "A.cs", 1, "first", level: 1, hash: 10);
    private readonly ErrorInfo _medium = ReportFolder.Warning("V3002", "A.cs", 5, "second", level: 2, hash: 20);
    private readonly ErrorInfo _optimization = ReportFolder.Warning("V4001", "B.cs", 9, "third", level: 1, hash: 30);

    /// <summary>
    /// The static constructor sets up the build tools before any instance loads a project.
    /// </summary>
    static SuppressionTests() => ReportFolder.InitializeBuildTools();

    public SuppressionTests()
    {
        // Clears the cached project-to-suppress-path map, so each test reads its own project.
        SuppressionBaseHelper.ClearProjectNamesToSuppressPaths();
        _project = _folder["Lib.csproj"];
        WriteProject();
    }

    /// <summary>
    /// Writes a project whose only item is the suppress file, so the helper finds that file through
    /// the project. The name may end in .suppress or .suppress.json.
    /// </summary>
    private void WriteProject(string suppressFile = "Lib.suppress") =>
        File.WriteAllText(_project, $"<Project><ItemGroup><None Include=\"{suppressFile}\" /></ItemGroup></Project>");

    private List<EvaluationProjectBox> Projects()
    {
        // Unloading first makes LoadProject read the project file as it is on disk now, because a
        // test may rewrite it between jobs.
        SuppressionBaseHelper.ProjectCollection.UnloadAllProjects();
        return new() { new EvaluationProjectBox(SuppressionBaseHelper.ProjectCollection.LoadProject(_project)) };
    }

    private string Report(params ErrorInfo[] warnings) => _folder.WriteJsonReport("report.json", warnings.Select(w => w.Clone()).ToArray());

    /// <summary>Marks the warnings as a later analysis of the project does, and gives the retired ones.</summary>
    private string[] Retired(params ErrorInfo[] warnings) => RetiredIn("Lib", warnings);

    /// <summary>
    /// Clears the path cache so the suppress file is read again, marks clones of the warnings as if
    /// they came from projectName, and returns the messages of the retired ones in input order.
    /// </summary>
    private string[] RetiredIn(string projectName, params ErrorInfo[] warnings)
    {
        SuppressionBaseHelper.ClearProjectNamesToSuppressPaths();
        var errors = warnings.Select(w => w.Clone()).ToList();
        SuppressionBaseHelper.MarkSuppressedMessages(_project, errors, projectName, _project, new Dictionary<string, string>(), false);
        return errors.Where(e => e.IsRetired).Select(e => e.Message).ToArray();
    }

    /// <summary>
    /// Runs the suppression verb on a report of all three warnings. suppress true adds entries and
    /// false removes them, while the groups, codes and files lists narrow which warnings the verb
    /// acts on.
    /// </summary>
    private AnalysisRunState Verb(bool suppress, string[] groups = null, string[] codes = null, string[] files = null) =>
        SuppressionBaseHelper.AddToOrRemoveFromMessagesFromSuppressFiles(Report(_high, _medium, _optimization), false, false, false,
            Projects(), _project, _settings, suppress, groups ?? Array.Empty<string>(), codes ?? Array.Empty<string>(),
            files ?? Array.Empty<string>(), null, out _, out _, false);

    public void Dispose() => _folder.Dispose();

    [Theory]
    [InlineData("Lib.suppress")]
    [InlineData("Lib.suppress.json")]
    public void Suppress_only_mode_marks_the_report_and_a_later_run_retires_those_warnings(string suppressFile)
    {
        WriteProject(suppressFile);
        // The false alarm is also put in the report, to show that it stays out of the suppress
        // file.
        ErrorInfo falseAlarm = ReportFolder.Warning("V3003", "A.cs", 7, "false alarm", falseAlarm: true);

        Assert.Equal(AnalysisRunState.Success,
            SuppressionBaseHelper.SuppressMessagesFromLog(Report(_high, falseAlarm), false, false, Projects(), _project, _settings));

        // The job created the suppress file that the project names.
        Assert.True(File.Exists(_folder[suppressFile]));
        // Two variants of the first warning: one differs only in line number, the other only in
        // the current line's hash.
        ErrorInfo moved = _high.Clone();
        moved.LineNumber = 40;
        ErrorInfo edited = _high.Clone();
        edited.CodeCurrent = 99;
        // The line number is no part of the key, the line's hash is; false alarms are never suppressed.
        Assert.Equal(new[] { "first" }, Retired(moved, edited, falseAlarm, _medium));
        // A message is suppressed for the projects the file names with it.
        Assert.Empty(RetiredIn("Other", _high));
    }

    [Fact]
    public void The_suppression_verb_suppresses_and_unsuppresses_what_the_filters_let_through()
    {
        // Of the three warnings, the GA:1 group filter lets only first through: second is level 2,
        // and third, though level 1, falls outside the group.
        Assert.Equal(AnalysisRunState.Success, Verb(true, groups: new[] { "GA:1" }));
        Assert.Equal(new[] { "first" }, Retired(_high, _medium, _optimization));

        // Suppressing by code adds third, and first is still in the file from before.
        Assert.Equal(AnalysisRunState.Success, Verb(true, codes: new[] { "V4001" }));
        Assert.Equal(new[] { "first", "third" }, Retired(_high, _medium, _optimization));

        // Removing with a filter on A.cs takes first out, while third, in B.cs, stays suppressed.
        Assert.Equal(AnalysisRunState.Success, Verb(false, files: new[] { "A.cs*1,2" }));
        Assert.Equal(new[] { "third" }, Retired(_high, _medium, _optimization));

        // A filter that leaves no warning stops the verb.
        Assert.Equal(AnalysisRunState.GeneralException, Verb(true, codes: new[] { "V9999" }));
        // None of the three warnings is in the OWASP group, so this verb also stops with
        // GeneralException.
        Assert.Equal(AnalysisRunState.GeneralException, Verb(true, groups: new[] { "OWASP" }));
    }

    [Fact]
    public void Filter_count_update_and_sort_modes_work_on_the_suppressed_messages()
    {
        // Suppresses first and third, so the modes below work on a file with two entries.
        Verb(true, codes: new[] { "V3001", "V4001" });
        string report = Report(_high, _medium, _optimization);

        // Filter mode returns only the report warnings that the suppress file doesn't cover.
        Assert.Equal(AnalysisRunState.Success, SuppressionBaseHelper.FilterMessagesFromSuppress(report, false, Projects(),
            out IEnumerable<ErrorInfo> unsuppressed, false, _project, _settings));
        Assert.Equal(new[] { "second" }, unsuppressed.Select(e => e.Message));

        SuppressionBaseHelper.GetCountSuppressedMessages(report, false, false, Projects(), _project, _settings, out int all, out int active);
        // Both suppressed messages are counted, and both count as active, giving (2, 2).
        Assert.Equal((2, 2), (all, active));

        // Update drops the suppressed messages that the report no longer has.
        Assert.Equal(AnalysisRunState.Success, SuppressionBaseHelper.UpdateSuppressMessages(Report(_high, _medium), false, false,
            Projects(), _project, _settings, out IEnumerable<string> modified));
        // Update returns the path of each suppress file it rewrote.
        Assert.Equal(new[] { _folder["Lib.suppress"] }, modified);
        Assert.Equal(new[] { "first" }, Retired(_high, _medium, _optimization));

        // Messages added while sorting is off stay in the order added, until the sort mode.
        SuppressionBaseHelper.IsDisableSuppressFileSorting = true;
        // third is added before second, so while sorting is disabled, third comes first in the
        // text.
        Verb(true, codes: new[] { "V4001" });
        Verb(true, codes: new[] { "V3002" });
        string text = File.ReadAllText(_folder["Lib.suppress"]);
        Assert.True(text.IndexOf("third") < text.IndexOf("second"));
        // After the sort, the text order is first, second, third.
        Assert.Equal(AnalysisRunState.Success, SuppressionBaseHelper.SortSuppressedMessages(false, false, Projects(), _project));
        text = File.ReadAllText(_folder["Lib.suppress"]);
        Assert.True(text.IndexOf("first") < text.IndexOf("second") && text.IndexOf("second") < text.IndexOf("third"));
    }

    [Fact]
    public void Creating_empty_suppress_files_adds_the_named_file_to_the_project()
    {
        // A project with no items, so it lists no suppress file yet.
        File.WriteAllText(_project, "<Project />");

        // With the project name Lib, $(ProjectName)_base gives Lib_base, and the file made is
        // Lib_base.suppress.
        Assert.Equal(AnalysisRunState.Success, SuppressionBaseHelper.AddEmptySuppressFilesItemsToProjectsFiles(_project, false, false, true,
            Projects(), "$(ProjectName)_base", out var projectXml, out IEnumerable<string> modified));

        // The changed project XML comes back keyed by project path and holds the new item.
        Assert.Contains("Lib_base.suppress", projectXml[_project].RawXml);
        Assert.Equal(new[] { _folder["Lib_base.suppress"] }, modified);
        Assert.True(File.Exists(_folder["Lib_base.suppress"]));
    }

    [Fact]
    public void A_broken_or_newer_suppress_file_retires_nothing_and_is_kept()
    {
        // A suppress file that isn't valid XML.
        File.WriteAllText(_folder["Lib.suppress"], "<broken");
        try
        {
            Assert.Empty(Retired(_high));
            // The read error is recorded in ErrorWasEncountered, and nothing is thrown to the
            // caller.
            Assert.True(SuppressionBaseHelper.ErrorWasEncountered);
            SuppressionBaseHelper.SaveAllChanges();
            // Saving afterwards leaves the broken file byte for byte as it was, so its content
            // isn't overwritten.
            Assert.Equal("<broken", File.ReadAllText(_folder["Lib.suppress"]));

            WriteProject("Lib.suppress.json");
            // A JSON suppress file whose version is newer than the reader handles is also skipped,
            // and nothing is retired.
            File.WriteAllText(_folder["Lib.suppress.json"], "{\"version\": 99, \"messages\": []}");
            Assert.Empty(Retired(_high));
        }
        finally
        {
            // The flag is process-wide, so it is reset through reflection, even if an assert
            // fails, to let later tests start clear.
            typeof(SuppressionBaseHelper).GetProperty(nameof(SuppressionBaseHelper.ErrorWasEncountered)).SetValue(null, false);
        }
    }
}
