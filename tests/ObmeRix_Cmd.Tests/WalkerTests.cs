/*
 * Runs the program's whole rule set over single C# sources. AnalysedFile writes a source file and
 * an empty project to a temp folder, builds a Roslyn AdhocWorkspace compilation that references
 * only the assemblies of object and Console, wraps it in the project box, semantic-model caches
 * and rules container the analyser uses, and exposes one CSharpAnalysisUnit. Tests call Analyse
 * and check the warnings by code and line, along with Successed. FailingRule and SlowRule live
 * outside the rule assembly, so only the tests that pass them as extra rules see them, and they
 * show how the walker treats a throwing check and a check that outlasts the timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// One C# file in a temporary project, analysed by CSharpAnalysisUnit as DotNetProjectParser sets
/// it up: the rules found by reflection over IRule, grouped by RulesContainer.
/// </summary>
internal sealed class AnalysedFile : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("part4_").FullName;

    public CSharpAnalysisUnit Unit { get; }

    /// <summary>
    /// When rulesConfigLines are given, they become a rules config file whose path reaches the
    /// analyser through AnalyzerArguments; without them, no arguments are passed.
    /// </summary>
    public AnalysedFile(string source, IEnumerable<Type> extraRules = null, params string[] rulesConfigLines)
    {
        string projectPath = Path.Combine(_folder, "Sample.csproj");
        string filePath = Path.Combine(_folder, "Sample.cs");
        File.WriteAllText(filePath, source);
        // The saved empty project root is later turned into the evaluated MSBuild Project that the
        // project box receives.
        var projectRoot = Microsoft.Build.Construction.ProjectRootElement.Create(projectPath);
        projectRoot.Save();

        AnalyzerArguments arguments = null;
        if (rulesConfigLines.Length > 0)
        {
            string configPath = Path.Combine(_folder, "Sample.pvsconfig");
            File.WriteAllLines(configPath, rulesConfigLines);
            arguments = new AnalyzerArguments { EVBENORRulesConfigPath = configPath };
        }

        var options = new AnalyzerOptions(null, null, projectPath, false, false, null, null, false, false, false,
            analyzerArguments: arguments);

        var workspace = new AdhocWorkspace();
        // The only references are the core library and the console assembly, enough for the
        // samples' System.Console calls and string methods to bind.
        var project = workspace.AddProject(ProjectInfo.Create(ProjectId.CreateNewId(), VersionStamp.Default, "Sample", "Sample",
                LanguageNames.CSharp, projectPath,
                compilationOptions: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary),
                metadataReferences: new[] { typeof(object), typeof(Console) }.Select(t => MetadataReference.CreateFromFile(t.Assembly.Location))));
        var document = workspace.AddDocument(DocumentInfo.Create(DocumentId.CreateNewId(project.Id), "Sample.cs",
            loader: TextLoader.From(TextAndVersion.Create(Microsoft.CodeAnalysis.Text.SourceText.From(source), VersionStamp.Default)),
            filePath: filePath));
        project = document.Project;
        // The compilation is taken from document.Project, after the document was added, so it
        // includes Sample.cs.
        var compilation = project.GetCompilationAsync().Result;

        // The MSBuild collection is disposed when the constructor ends, after the unit has been
        // built.
        using var collection = new Microsoft.Build.Evaluation.ProjectCollection();
        var box = new DotNetProjectBox(project, collection, options, true,
            evalProject: new Microsoft.Build.Evaluation.Project(projectRoot, null, null, collection));
        var caches = new SemanticModelCachesContainer(compilation, project.Documents, CancellationToken.None, box.TargetFramework);

        // As DotNetProjectParser does: every rule class of the program, in one container.
        var ruleTypes = typeof(IRule).Assembly.GetTypes().Where(t => t.IsClass && typeof(IRule).IsAssignableFrom(t));
        var rules = new RulesContainer(ruleTypes.Concat(extraRules ?? Type.EmptyTypes), false, true);

        Unit = new CSharpAnalysisUnit(options, box, compilation, document, new ApplicationSettings(), caches, rules, null);
    }

    public List<ErrorInfo> Analyse(CancellationToken cancellationToken = default)
    {
        // Runs the unit to completion on this thread, then copies out the warnings collected in
        // AnalysisResults.
        Unit.Execute(cancellationToken, false);
        return Unit.AnalysisResults.ListErrorInfo.ToList();
    }

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}

/// <summary>A rule whose check fails on every call it sees.</summary>
public class FailingRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule
{
    /// <summary>
    /// An error code that no test here expects from the real rules, so this rule's own output stays
    /// separate.
    /// </summary>
    public string ErrorCode => "V9401";
    public uint Level => 1;
    public uint CWEId => 0;
    public AnalyzerType AnalyzerType => AnalyzerType.General;

    /// <summary>
    /// Throws on every invocation, so each call in a sample leads to one analyser-failure report.
    /// </summary>
    public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
        => throw new InvalidOperationException("broken check");
}

/// <summary>A rule that takes as long as the walker lets it on each method it sees.</summary>
public class SlowRule : ISingleErrorCodeRule, IVisitMethodDeclarationRule
{
    /// <summary>
    /// Counts visits across all instances, and the timeout test sets it to zero before analysing.
    /// </summary>
    public static int Visits;
    public string ErrorCode => "V9402";
    public uint Level => 1;
    public uint CWEId => 0;
    public AnalyzerType AnalyzerType => AnalyzerType.General;

    public void VisitMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, MethodDeclarationSyntax node, AnalysisResults results)
    {
        Interlocked.Increment(ref Visits);
        // Waits on the walker's combined timeout and cancellation token for at most 20 seconds, so
        // the rule returns as soon as the walker cancels.
        var token = visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken;
        SpinWait.SpinUntil(() => token.IsCancellationRequested, TimeSpan.FromSeconds(20));
    }
}

public class WalkerTests
{
    /// <summary>
    /// Two calls on separate lines (5 and 6) and an operand duplicated in a == b &amp;&amp; a == b.
    /// </summary>
    private const string IdenticalOperands = """
        class Sample
        {
            bool Same(int a, int b)
            {
                System.Console.WriteLine(a);
                System.Console.WriteLine(b);
                return a == b && a == b;
            }
        }
        """;

    [Fact]
    public void Analysis_ReportsRuleWarningWithCodeLevelAndLine()
    {
        using var file = new AnalysedFile("""
            class Sample
            {
                int Pick(bool first, int a)
                {
                    int x;
                    if (first)
                        x = a + 1;
                    else
                        x = a + 1;
                    return x;
                }
            }
            """);

        var errors = file.Analyse();

        var warning = Assert.Single(errors, e => e.ErrorCode == "V3004");
        Assert.Equal(6, warning.LineNumber);
        Assert.Equal(1u, warning.Level);
        Assert.False(string.IsNullOrEmpty(warning.Message));
        Assert.True(file.Unit.Successed);
    }

    [Theory]
    [InlineData("true", true)]
    [InlineData("a > b", false)]
    public void CodeAfterReturnUnderIf_IsUnreachableOnlyWhenTheIfIsAlwaysTaken(string condition, bool unreachable)
    {
        using var file = new AnalysedFile($$"""
            class Sample
            {
                int Pick(int a, int b)
                {
                    if ({{condition}})
                        return a;
                    System.Console.WriteLine(b);
                    return b;
                }
            }
            """);

        var errors = file.Analyse().Where(e => e.ErrorCode == "V3142").ToList();

        if (unreachable)
            Assert.Equal(7, Assert.Single(errors).LineNumber);
        else
            Assert.Empty(errors);
    }

    [Fact]
    public void CodeAfterIfWhoseBranchesBothReturn_IsUnreachable()
    {
        using var file = new AnalysedFile("""
            class Sample
            {
                int Pick(int a, int b)
                {
                    if (a > b)
                        return a;
                    else
                        return b;
                    System.Console.WriteLine(b);
                }
            }
            """);

        Assert.Equal(9, Assert.Single(file.Analyse(), e => e.ErrorCode == "V3142").LineNumber);
    }

    [Fact]
    public void FailingRule_IsReportedAsAnalyserFailureAndTheWalkGoesOn()
    {
        using var file = new AnalysedFile(IdenticalOperands, new[] { typeof(FailingRule) });

        var errors = file.Analyse();

        // One failure a call: the walk went on after the first one.
        var failures = errors.Where(e => e.ErrorCode == CSharpRulesWalker.AnalyzerFailErrorCode).ToList();
        // One failure is reported on each of the two call lines, 5 and 6, in IdenticalOperands.
        Assert.Equal(new[] { 5, 6 }, failures.Select(e => e.LineNumber));
        Assert.All(failures, e => Assert.Contains("broken check", e.Message));
        // A throwing rule doesn't mark the unit as failed.
        Assert.True(file.Unit.Successed);
    }

    [Fact]
    public void FileOverItsTimeout_StopsCleanlyWithTimeoutReport()
    {
        // The config line gives the file an analysis timeout of 1, and SlowRule outlasts it on the
        // first method it sees.
        using var file = new AnalysedFile(IdenticalOperands + "\nclass Second { void M() { } }\n",
            new[] { typeof(SlowRule) }, "//V_ANALYSIS_TIMEOUT 1");
        // Visits is static, so it is reset right before this run.
        SlowRule.Visits = 0;

        var errors = file.Analyse();

        Assert.False(file.Unit.Successed);
        Assert.Contains(errors, e => e.ErrorCode == CSharpRulesWalker.AnalysisTimeoutErrorCode);
        // The walk stopped at the first method: the second one was never visited.
        Assert.Equal(1, SlowRule.Visits);
        // The duplicated operand in the first method also goes unreported.
        Assert.DoesNotContain(errors, e => e.ErrorCode == "V3001");
    }

    [Fact]
    public void CancelledAnalysis_StopsWithoutTimeoutReport()
    {
        using var file = new AnalysedFile(IdenticalOperands);
        using var cancelled = new CancellationTokenSource();
        // The token is cancelled before Analyse starts, so the walk stops at once, and unlike a
        // timeout, no timeout report is added.
        cancelled.Cancel();

        var errors = file.Analyse(cancelled.Token);

        Assert.False(file.Unit.Successed);
        Assert.DoesNotContain(errors, e => e.ErrorCode == CSharpRulesWalker.AnalysisTimeoutErrorCode);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void StaticMethodsAndOperators_ReachTheRulesAndTheEngine(bool faulty)
    {
        // faulty adds a possible null dereference, an ignored Replace result, and identical
        // operands in Same and in operator ==, and the other source removes each of these.
        using var file = new AnalysedFile($$"""
            class Sample
            {
                static void Main(string[] args)
                {
                    string name = args.Length > 0 ? args[0] : {{(faulty ? "null" : "\"\"")}};
                    System.Console.WriteLine(name.Length);
                    {{(faulty ? "" : "name = ")}}"abc".Replace("a", "b");
                }
                static bool Same(int a, int b, int c) => a == b && a == {{(faulty ? "b" : "c")}};
                int V, W;
                public static bool operator ==(Sample x, Sample y) => x.V == y.V && x.{{(faulty ? "V" : "W")}} == y.{{(faulty ? "V" : "W")}};
                public static bool operator !=(Sample x, Sample y) => !(x == y);
                public override bool Equals(object o) => false;
                public override int GetHashCode() => 0;
            }
            """);

        var found = file.Analyse().Where(e => e.ErrorCode is "V3080" or "V3010" or "V3001")
                        .Select(e => (e.ErrorCode, e.LineNumber)).OrderBy(e => e.LineNumber).ToArray();

        Assert.Equal(faulty ? new[] { ("V3080", 6), ("V3010", 7), ("V3001", 9), ("V3001", 11) } : Array.Empty<(string, int)>(), found);
    }
}
