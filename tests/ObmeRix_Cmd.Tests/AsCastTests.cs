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
/// The null state the data-flow engine gives the result of an 'as' cast, read as a rule reads it
/// (ProbeRule) while the walker goes through the source as the analysis unit does.
/// </summary>
public class AsCastTests
{
    private static string Seen(string body)
    {
        var source = "class C {\n static void Probe(object o) { }\n void M() {\n" + body + "\n }\n}";
        var path = Path.Combine(Path.GetTempPath(), "AsCastSample.cs");
        var tree = CSharpSyntaxTree.ParseText(source, path: path);
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator).Select(p => MetadataReference.CreateFromFile(p));
        var compilation = CSharpCompilation.Create("AsCastSample", [tree], references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        var model = new SemanticModelCachesContainer(compilation, Array.Empty<Document>(), CancellationToken.None).GetModelForCurrentProject(path);
        var options = new AnalyzerOptions();
        var results = new AnalysisResults(new SourceFileInfo("AsCastSample", path, source.Split('\n'), null), options, CancellationToken.None);
        var rules = new RulesContainer([typeof(ProbeRule)]).GetOriginalRulesContainer(new Dictionary<string, Dictionary<string, bool>>());
        ProbeRule.Seen.Value!.Clear();
        using (var walker = new CSharpRulesWalker(model, tree, options, rules, results, CancellationToken.None))
            Assert.True(walker.WalkFullTree());
        return string.Join(" | ", ProbeRule.Seen.Value!);
    }

    [Fact]
    public void As_cast_to_a_type_the_value_may_not_have_may_be_null()
    {
        // A downcast may fail and give null; an upcast of a value that is not null cannot.
        Assert.Equal("maybe null", Seen("object o = System.Console.In;\n Probe(o as string);"));
        Assert.Equal("unknown", Seen("string s = System.Console.ReadLine();\n Probe(s as object);"));
    }
}
