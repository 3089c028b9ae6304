using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Rules and the engine on static methods and operators, which the walker visits as it does other
/// code: each source has the fault, and the same source without it gives nothing.
/// </summary>
public class StaticCodeTests
{
    [Theory]
    // V3145: the target of a weak reference passed to a static method is used with no null check.
    [InlineData("V3145", "class C {\n static int F(System.WeakReference w) {\n  return w.Target.GetHashCode();\n }\n}", "class C {\n static int F(System.WeakReference w) {\n  var s = w.Target;\n  return s == null ? 0 : s.GetHashCode();\n }\n}", 3)]
    public void Rule_reports_the_fault_in_static_code_and_not_without_it(string code, string faulty, string clean, int line)
    {
        Assert.Equal(new[] { line }, RuleRunner.Lines(code, faulty));
        Assert.Empty(RuleRunner.Lines(code, clean));
    }

    [Theory]
    // ?? of two nullable structs (placeholder values), in a static method called from an anonymous object.
    [InlineData("struct S { public int V; }\nclass L { public S Args; }\nclass O { public L List; }\nclass C {\n static S Pick(O a, O b) => (a?.List?.Args ?? b?.List?.Args).GetValueOrDefault();\n object F(O a, O b) => new { p = Pick(a, b) };\n}")]
    // A lambda with a block body in the expression of a foreach, in a static method.
    [InlineData("using System.Linq;\nclass C {\n static int F(string[] names) {\n  var n = 0;\n  foreach (var p in names.Where(x => { var e = x.Length; return e > 0; }))\n   n++;\n  return n;\n }\n}")]
    public void Engine_follows_static_code_without_failing(string source)
    {
        var failure = RuleRunner.Run(source).FirstOrDefault(e => e.ErrorCode == CSharpRulesWalker.AnalyzerFailErrorCode);
        Assert.True(failure == null, failure?.Message);
    }

    /// <summary>
    /// Two files of one project walked one after the other, as the analysis units of a project
    /// share its models: the walk of the first ends cancelled (as at its timeout), and the second
    /// follows a call into a static method of the first.
    /// </summary>
    [Fact]
    public void A_walk_that_ended_cancelled_leaves_no_cancelled_token_on_its_model()
    {
        var dir = Path.Combine(Path.GetTempPath(), $"StaticCodeSample{Guid.NewGuid():N}");
        var first = CSharpSyntaxTree.ParseText("static class A {\n public static int Len(string s) {\n  return s.Length;\n }\n}", path: Path.Combine(dir, "A.cs"));
        var second = CSharpSyntaxTree.ParseText("class B {\n static int F() {\n  string s = null;\n  return A.Len(s);\n }\n}", path: Path.Combine(dir, "B.cs"));
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator).Select(p => MetadataReference.CreateFromFile(p));
        var compilation = CSharpCompilation.Create("StaticCodeSample", new[] { first, second }, references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        var caches = new SemanticModelCachesContainer(compilation, Array.Empty<Document>(), CancellationToken.None, TargetFrameworkInfo.Default);
        var allRules = new RulesContainer(typeof(IRule).Assembly.GetTypes().Where(t => t.IsClass && typeof(IRule).IsAssignableFrom(t)), false, true);

        List<ErrorInfo> Walk(SyntaxTree tree, CancellationToken token)
        {
            var options = new AnalyzerOptions();
            var results = new AnalysisResults(new SourceFileInfo("StaticCodeSample", tree.FilePath, tree.ToString().Split('\n'), new ApplicationSettings()), options, CancellationToken.None);
            using (var walker = new CSharpRulesWalker(caches.GetModelForCurrentProject(tree.FilePath), tree, options,
                       allRules.GetOriginalRulesContainer(new Dictionary<string, Dictionary<string, bool>>()), results, token))
                walker.WalkFullTree();
            return results.ListErrorInfo;
        }

        Walk(first, new CancellationToken(true));
        var errors = Walk(second, CancellationToken.None);

        Assert.DoesNotContain(errors, e => e.ErrorCode == CSharpRulesWalker.AnalyzerFailErrorCode);
        Assert.Contains(errors, e => e.ErrorCode == "V3080" && e.LineNumber == 4);
    }
}
