using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

public class TimeoutTests
{
    /// <summary>
    /// V3022 evaluates the returned condition with an evaluator given no token, and follows the call
    /// in it into another file of the project through minutes of nested evaluation, where the walks
    /// of the called bodies evaluate their arguments again with no token: that evaluation ends when
    /// the time of the walked file is up.
    /// </summary>
    [Fact]
    public void RuleEvaluationIntoAnotherFile_EndsWithTheTimeOfTheWalkedFile()
    {
        var dir = Path.Combine(Path.GetTempPath(), $"TimeoutSample{Guid.NewGuid():N}");
        var check = CSharpSyntaxTree.ParseText("partial class C {\n static bool Check(int y) {\n  return A4(y) | y > 0;\n }\n}", path: Path.Combine(dir, "Check.cs"));
        var calls = CSharpSyntaxTree.ParseText("using System.Collections.Generic;\npartial class C {\n static bool A0(int x) => x > 5;\n static bool Use(bool b, int x) => b;\n" + string.Concat(Enumerable.Range(1, 4).Select(k =>
            $" static bool A{k}(int x) {{ var s = new List<int>(); s.Add(A{k - 1}(x * 2) ? 1 : 0); return Use(A{k - 1}(x * 2 + 1), s.Count); }}\n")) + "}", path: Path.Combine(dir, "Calls.cs"));
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator).Select(p => MetadataReference.CreateFromFile(p));
        var compilation = CSharpCompilation.Create("TimeoutSample", new[] { check, calls }, references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        var caches = new SemanticModelCachesContainer(compilation, Array.Empty<Document>(), CancellationToken.None, TargetFrameworkInfo.Default);
        var rules = new RulesContainer(typeof(IRule).Assembly.GetTypes().Where(t => t.IsClass && typeof(IRule).IsAssignableFrom(t)), false, true)
            .GetOriginalRulesContainer(new Dictionary<string, Dictionary<string, bool>>());
        var options = new AnalyzerOptions();
        var results = new AnalysisResults(new SourceFileInfo("TimeoutSample", check.FilePath, check.ToString().Split('\n'), new ApplicationSettings()), options, CancellationToken.None);
        using var timeUp = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        using var walker = new CSharpRulesWalker(caches.GetModelForCurrentProject(check.FilePath), check, options, rules, results, timeUp.Token);

        var walk = Task.Run(walker.WalkFullTree);

        Assert.True(walk.Wait(TimeSpan.FromSeconds(30)), "the walk ran on far past the time of the file");
        Assert.False(walk.Result);
    }
}
