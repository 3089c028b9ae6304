/*
 * Runs C# snippets through RuleRunner and checks which lines a rule reports, both for a rule
 * working from built-in annotations and for one that a user annotation file switches on. User
 * annotations are added to the static CSharpMethodAnnotationList.Methods and taken out again by
 * each test. The collection keeps these tests from running alongside others in it that touch the
 * same tables. The last test goes all the way from a project's rules config through SolutionParser
 * into the tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.CommonTypes;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// The jobs: a rule that rests on an annotation reports through it, and a user annotation file
/// changes what a rule reports on the user's own method. The source runs through the rules as the
/// analysis unit runs them (RuleRunner). The tests add to the shared annotation tables, so
/// they run apart.
/// </summary>
[Collection(nameof(UserAnnotationTests))]
public class AnnotationJobTests
{
    [Fact]
    public void A_library_format_method_is_checked_through_its_annotation()
    {
        // The expected 6 is the return line, which passes one argument to a format with two
        // placeholders; the format on the line before it matches its arguments.
        const string source = """
            class C
            {
                string M(string s)
                {
                    var ok = string.Format("{0}", s);
                    return string.Format("{0} {1}", s);
                }
            }
            """;

        Assert.Equal([6], RuleRunner.Lines("V3025", source));
    }

    [Fact]
    public void A_write_through_a_ref_local_updates_the_values_it_refers_to_without_failing_the_walk()
    {
        // s may be null or "a", and it is then overwritten through the ref local r before the
        // format call.
        const string source = """
            class C
            {
                string M(bool c)
                {
                    string s = c ? null : "a";
                    ref string r = ref s;
                    r = "x";
                    return string.Format("{0} {1}", s);
                }
            }
            """;

        var errors = RuleRunner.Run(source);

        // No analyzer-fail error means the walk got through the ref write, and V3025 is still
        // found on the format call after it.
        Assert.DoesNotContain(errors, e => e.ErrorCode == CSharpRulesWalker.AnalyzerFailErrorCode);
        Assert.Contains(errors, e => e.ErrorCode == "V3025");
    }

    [Fact]
    public void A_user_annotation_file_makes_the_rule_report_on_the_users_own_method()
    {
        const string source = """
            namespace Demo
            {
                public class Calc
                {
                    public int Compute(string text, int count) => text.Length + count;
                }
                class Use
                {
                    void M(Calc calc)
                    {
                        calc.Compute("a", 1);
                    }
                }
            }
            """;
        // Without an annotation nothing marks Compute's return value, so V3010 reports nothing.
        Assert.Empty(RuleRunner.Lines("V3010", source));

        var path = Path.Combine(Path.GetTempPath(), $"part6_{Guid.NewGuid()}.json");
        // UseReturn on Demo.Calc.Compute with parameters String and Int32, which match its
        // signature, so the annotation applies to this method.
        File.WriteAllText(path, """
            { "version": 1, "language": "CS", "annotations": [
              { "type": "Method", "namespace_name": "Demo", "type_name": "Calc", "method_name": "Compute",
                "attributes": [ "UseReturn" ], "params": [ { "type_name": "String" }, { "type_name": "Int32" } ] } ] }
            """);
        List<CSharpUserMethodAnnotation> methods;
        using (var logger = new ErrorLoggerToTempDirectory("AnnotationTests"))
            Assert.True(new UserAnnotationsParser(path, logger).TryGetAllUserAnnotations(out methods, out _, out _, null));
        File.Delete(path);

        // The parsed methods go into the shared static list and are taken out in finally, so no
        // later test runs with them.
        CSharpMethodAnnotationList.Methods.AddRange(methods);
        try
        {
            // 11 is the line of the call whose result is dropped.
            Assert.Equal([11], RuleRunner.Lines("V3010", source));
        }
        finally
        {
            methods.ForEach(m => CSharpMethodAnnotationList.Methods.Remove(m));
        }
    }

    /// <summary>
    /// The project's own rules config names the file; parsing the project (as the start does)
    /// reads it into the tables, and a bad file is reported as V019.
    /// </summary>
    [Fact]
    public void A_rules_config_of_the_project_brings_its_annotation_file_in_and_reports_a_bad_one()
    {
        BuildToolsUtils.InitializeBuildToolsEnvironment();
        using var folder = new SampleFolder();
        // The rules config is made part of the project as a None item.
        string project = folder.WriteProject("Annotated", """<ItemGroup><None Include="rules.pvsconfig" /></ItemGroup>""");
        string dir = Path.GetDirectoryName(project)!;
        string good = Path.Combine(dir, "good.json"), bad = Path.Combine(dir, "bad.json");
        File.WriteAllText(good, """
            { "version": 1, "language": "CS", "annotations": [
              { "type": "Method", "namespace_name": "Annotated", "type_name": "Calc", "method_name": "ComputeFromConfig", "attributes": [ "UseReturn" ] } ] }
            """);
        // The bad file has neither a version nor annotations.
        File.WriteAllText(bad, """{ "language": "CS" }""");
        File.WriteAllLines(Path.Combine(dir, "rules.pvsconfig"),
        [
            "//V_EVBENOR_ANNOTATIONS, language:csharp, path:" + good,
            "//V_EVBENOR_ANNOTATIONS, language:csharp, path:" + bad
        ]);
        SampleFolder.Restore(project);
        AnalysisResults.RetrieveSolutionErrors();

        var options = new AnalyzerOptionsFactory().Get("Debug", "Any CPU", project, false, false, new ApplicationSettings(), null,
            false, false, false, false);
        using (var parser = new SolutionParser(new ApplicationSettings(), options, CancellationToken.None,
                   new ProgressReporter(false), new LicenseInfo(), MSBuildUtils.CreateProjectCollection(), false))
            Assert.Equal(AnalysisRunState.Success, parser.ParseSolution(project, out _, out _));

        // The annotations are removed before the asserts, so a failing assert cannot leave them in
        // the shared table.
        var added = CSharpMethodAnnotationList.Methods.OfType<CSharpUserMethodAnnotation>().Where(m => m.MethodName == "ComputeFromConfig").ToList();
        added.ForEach(m => CSharpMethodAnnotationList.Methods.Remove(m));
        // Exactly one annotation came from the good file, and its UseReturn shows as
        // IsGetValueBeSureToUse.
        Assert.True(Assert.Single(added).IsGetValueBeSureToUse);
        Assert.Contains(AnalysisResults.RetrieveSolutionErrors(), e => e.ErrorCode == "V019" && e.Message.Contains(bad));
    }
}
