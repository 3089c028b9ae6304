using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// A rule that reads the tracked values the way the program's rules do
/// (VirtualValuesUtils.GetXxxVirtualValue over visitInfo.ParentContainer) at each call
/// Probe(expr) of the walked source, and records what it sees.
/// </summary>
public class ProbeRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule
{
    public static readonly ThreadLocal<List<string>> Seen = new(() => new());

    public string ErrorCode => "P5PROBE";
    public uint Level => 3;
    public uint CWEId => 0;
    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
    {
        if (node.Expression is not IdentifierNameSyntax { Identifier.ValueText: "Probe" } || node.ArgumentList.Arguments.Count != 1)
            return;

        var argument = node.ArgumentList.Arguments[0].Expression;
        var type = model.GetTypeSymbol(argument);
        string seen;
        if (type?.SpecialType == SpecialType.System_Boolean)
        {
            // As V3022 decides a condition.
            var container = VirtualValuesFinder.Create(model, visitInfo.ParentContainer, argument).GetVirtualValuesContainer(argument);
            seen = new BooleanVirtualValuesEvaluator(model, argument, container).Evaluate() switch { true => "always true", false => "always false", _ => "either" };
        }
        else if (type?.SpecialType == SpecialType.System_Int32)
        {
            var value = VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfo.ParentContainer, argument);
            seen = (value.IsAbstractValue ? value.State + " " : "") + $"{value.GetMinBound()}..{value.GetMaxBound()}";
        }
        else
        {
            var value = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, argument);
            // "maybe null" is a value that may be null on some path (what V3080 reports); "unknown"
            // is one the engine knows nothing of.
            seen = value?.ValueNullState switch
            {
                NullState.Null => "null",
                NullState.NotNull => "not null",
                NullState.PotentialNull => "maybe null",
                _ => "unknown"
            };
            if (value != null && XmlParsersAnalysisUtils.IsXMLParserVulnerableToXXE(value))
                seen += ", XXE";
            if (value != null && XmlParsersAnalysisUtils.IsXMLParserVulnerableToXEE(value))
                seen += ", XEE";
            if (value?.FindAnnotation(OriginType.VulnerableRegexPattern) != null)
                seen += ", ReDoS";
        }
        Seen.Value!.Add(seen);
    }
}

/// <summary>
/// Values tracked through a short source as a rule sees them: the source is walked by
/// CSharpRulesWalker, as CSharpAnalysisUnit walks a file, with the probe rule.
/// </summary>
public class DataFlowTests
{
    private static readonly MetadataReference[] PlatformReferences =
        ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
                                                                     .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p))
                                                                     .ToArray();

    private static readonly Lazy<RulesContainer> Rules = new(() => new RulesContainer([typeof(ProbeRule)]));

    /// <summary>
    /// What the probe saw at each Probe(...) call of the method body, in walk order.
    /// </summary>
    private static List<string> Walk(string body, string members = "")
    {
        var source = "using System;\nclass C {\n static void Probe(object o) { }\n" + members + "\n void M(bool c, int k, string p) {\n" + body + "\n }\n}";
        var path = Path.Combine(Path.GetTempPath(), "DataFlowSample.cs");
        var tree = CSharpSyntaxTree.ParseText(source, path: path);
        var compilation = CSharpCompilation.Create("DataFlowSample", [tree], PlatformReferences, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        Assert.Empty(compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));
        var caches = new SemanticModelCachesContainer(compilation, Array.Empty<Document>(), CancellationToken.None);
        var model = caches.GetModelForCurrentProject(path);
        var options = new AnalyzerOptions();
        var results = new AnalysisResults(new SourceFileInfo("DataFlowSample", path, source.Split('\n'), null), options, CancellationToken.None);

        ProbeRule.Seen.Value!.Clear();
        using (var walker = new CSharpRulesWalker(model, tree, options, Rules.Value.GetOriginalRulesContainer(new Dictionary<string, Dictionary<string, bool>>()), results, CancellationToken.None))
            Assert.True(walker.WalkFullTree());
        return ProbeRule.Seen.Value!.ToList();
    }

    private static string Seen(string body, string members = "") => string.Join(" | ", Walk(body, members));

    [Theory]
    // A value assigned on one branch only may still be the old null after the if; assigned on
    // both branches it is not.
    [InlineData("string s = null;\n if (c) s = \"a\";\n Probe(s);", "maybe null")]
    [InlineData("string s = null;\n if (c) s = \"a\"; else s = \"b\";\n Probe(s);", "not null")]
    // A branch that leaves the method takes its state with it.
    [InlineData("Probe(p);\n if (p == null) return;\n Probe(p);", "unknown | not null")]
    [InlineData("Probe(p);\n if (p == null) throw new Exception();\n Probe(p);", "unknown | not null")]
    [InlineData("string s = c ? null : \"a\";\n if (s != null) Probe(s);\n Probe(s);", "not null | maybe null")]
    public void Branches_merge_at_the_end_of_an_if(string body, string expected)
    {
        Assert.Equal(expected, Seen(body));
    }

    [Theory]
    // The shape of V3022: a comparison that its operands' values decide, and one they do not.
    [InlineData("int x = 5;\n Probe(x > 3);\n Probe(x > 7);\n Probe(x > k);", "always true | always false | either")]
    [InlineData("int x = c ? 1 : 20;\n Probe(x == 1 || x == 20);\n Probe(x != 1);", "always true | either")]
    [InlineData("if (k > 10) { Probe(k > 5); Probe(k < 20); }", "always true | either")]
    [InlineData("Probe(p == null);\n if (p != null) Probe(p == null);", "either | always false")]
    public void Conditions_are_decided_by_the_tracked_values(string body, string expected)
    {
        Assert.Equal(expected, Seen(body));
    }

    [Theory]
    [InlineData("int x = 0;\n while (c) { x = 5; }\n Probe(x);", "0..5")]
    [InlineData("int x = 0;\n while (c) { Probe(x); }", "0..0")]
    [InlineData("int i = 0;\n while (i < 10) { Probe(i); i++; }", "0..9")]
    [InlineData("for (int i = 0; i < 10; i++) { Probe(i); }", "0..9")]
    [InlineData("string s = null;\n foreach (var a in new[] { 1 }) { s = \"a\"; }\n Probe(s);", "maybe null")]
    public void A_loop_body_adds_its_values_to_the_state_after_and_inside_the_loop(string body, string expected)
    {
        Assert.Equal(expected, Seen(body).Replace("Unknown ", ""));
    }

    [Theory]
    // The call may throw before the assignment, so after an empty catch the value is no longer
    // known to be null or not; a catch that leaves the method leaves only the assigned state.
    [InlineData("string s = null;\n try { s = Make(); } catch (Exception) { }\n Probe(s);", "unknown")]
    [InlineData("string s = null;\n try { s = Make(); } catch (Exception) { return; }\n Probe(s);", "not null")]
    [InlineData("string s = \"a\";\n try { Make(); } catch (Exception) { s = null; }\n Probe(s);", "maybe null")]
    public void Try_and_catch_states_join_after_the_try(string body, string expected)
    {
        Assert.Equal(expected, Seen(body, "static string Make() => \"m\";"));
    }

    [Theory]
    [InlineData("string s = null;\n switch (k) { case 1: s = \"a\"; break; default: s = \"b\"; break; }\n Probe(s);", "not null")]
    [InlineData("string s = null;\n switch (k) { case 1: s = \"a\"; break; }\n Probe(s);", "maybe null")]
    [InlineData("int x = 0;\n switch (k) { case 1: x = 1; Probe(x); break; }\n Probe(x);", "1..1 | 0..1")]
    [InlineData("switch (k) { case 1: Probe(k); break; }", "1..1")]
    public void Switch_sections_join_after_the_switch(string body, string expected)
    {
        Assert.Equal(expected, Seen(body).Replace("Unknown ", ""));
    }

    [Theory]
    [InlineData("static string Make() => null;", "null")]
    [InlineData("static string Make() => \"m\";", "not null")]
    [InlineData("static string Make() => DateTime.Now.Second > 30 ? null : \"m\";", "maybe null")]
    public void A_called_method_of_the_file_gives_the_value_it_returns(string members, string expected)
    {
        Assert.Equal(expected, Seen("string s = Make();\n Probe(s);", members));
    }

    [Theory]
    // The settings of an XML parser object are tracked from its creation and the assignments to
    // it (V5614, V5615 read them): DTD parsing with a resolver resolves external entities, with no
    // entity limit it expands them.
    [InlineData("var x = new System.Xml.XmlReaderSettings();\n x.DtdProcessing = System.Xml.DtdProcessing.Parse;\n x.XmlResolver = new System.Xml.XmlUrlResolver();\n Probe(x);", "XXE, XEE")]
    [InlineData("var x = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Parse };\n Probe(x);", "XEE")]
    [InlineData("var x = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Parse, MaxCharactersFromEntities = 1024 };\n Probe(x);", "")]
    [InlineData("var x = new System.Xml.XmlReaderSettings();\n x.XmlResolver = new System.Xml.XmlUrlResolver();\n Probe(x);", "")]
    // A regular expression built from a pattern with a repeated group that repeats (V5626).
    [InlineData("var r = new System.Text.RegularExpressions.Regex(\"^(a+)+$\");\n Probe(r);", "ReDoS")]
    [InlineData("var r = new System.Text.RegularExpressions.Regex(\"^a+(b|c)*$\");\n Probe(r);", "")]
    public void Parser_settings_and_regex_patterns_are_tracked_on_the_created_object(string body, string expected)
    {
        // Only the marks after the null state.
        Assert.Equal(expected, Seen(body).Split(", ", 2).ElementAtOrDefault(1) ?? "");
    }

    [Fact]
    public void Arguments_flow_into_the_called_method_and_its_result_back()
    {
        Assert.Equal("6..6", Seen("int x = Twice(3);\n Probe(x);", "static int Twice(int v) => v * 2;"));
        Assert.Equal("null", Seen("string s = Same(null);\n Probe(s);", "static string Same(string v) => v;"));
    }
}
