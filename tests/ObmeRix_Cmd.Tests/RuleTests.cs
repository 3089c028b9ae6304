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
/// Runs a source through the rules as the analysis unit does: all rule classes found by reflection
/// over IRule (as DotNetProjectParser.CreateAllRules finds them), grouped by RulesContainer, and
/// walked by CSharpRulesWalker over the file's model.
/// </summary>
internal static class RuleRunner
{
    private static readonly Lazy<RulesContainer> AllRules = new(() =>
        new RulesContainer(typeof(IRule).Assembly.GetTypes().Where(t => t.IsClass && typeof(IRule).IsAssignableFrom(t)), false, true));

    private static readonly MetadataReference[] PlatformReferences =
        ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                                                                    .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p))
                                                                    .ToArray();

    public static List<ErrorInfo> Run(string source, params MetadataReference[] references)
    {
        // A path of its own per run: CallersFindingUtils caches the root types of a file by path
        // for the whole process.
        var path = Path.Combine(Path.GetTempPath(), $"RuleSample{Guid.NewGuid():N}.cs");
        var tree = CSharpSyntaxTree.ParseText(source, path: path);
        var compilation = CSharpCompilation.Create("RuleSample", new[] { tree }, PlatformReferences.Concat(references),
                                                   new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        var caches = new SemanticModelCachesContainer(compilation, Array.Empty<Document>(), CancellationToken.None, TargetFrameworkInfo.Default);
        var model = caches.GetModelForCurrentProject(path);
        var options = new AnalyzerOptions();
        var results = new AnalysisResults(new SourceFileInfo("RuleSample", path, source.Split('\n'), new ApplicationSettings()), options, CancellationToken.None);
        var rules = AllRules.Value.GetOriginalRulesContainer(new Dictionary<string, Dictionary<string, bool>>());

        using (var walker = new CSharpRulesWalker(model, tree, options, rules, results, CancellationToken.None))
            walker.WalkFullTree();

        return results.ListErrorInfo;
    }

    /// <summary>
    /// The lines the rule reports on the source.
    /// </summary>
    public static int[] Lines(string code, string source, params MetadataReference[] references)
    {
        var errors = Run(source, references);
        // A rule that throws is reported as an analyser failure; the test shows its message.
        var failure = errors.FirstOrDefault(e => e.ErrorCode == CSharpRulesWalker.AnalyzerFailErrorCode);
        Assert.True(failure == null, failure?.Message);
        return errors.Where(e => e.ErrorCode == code).Select(e => e.LineNumber).OrderBy(l => l).ToArray();
    }
}

/// <summary>
/// Rules that rest on the syntax, the model and the walker alone; each source has the fault, and
/// the same source without it gives nothing.
/// </summary>
public class SyntaxRuleTests
{
    [Theory]
    // V3001: the same sub-expression on both sides of &&.
    [InlineData("V3001", "class C {\n bool F(int a, int b, int c) {\n  return a == b && a == b;\n }\n}", "class C {\n bool F(int a, int b, int c) {\n  return a == b && a == c;\n }\n}", 3)]
    // V3004: then and else branches are the same.
    [InlineData("V3004", "class C {\n int F(bool b) {\n  int x; if (b) { x = 1; } else { x = 1; }\n  return x;\n }\n}", "class C {\n int F(bool b) {\n  int x; if (b) { x = 1; } else { x = 2; }\n  return x;\n }\n}", 3)]
    // V3012: both results of ?: are the same.
    [InlineData("V3012", "class C {\n int F(bool b, int x, int y) {\n  return b ? x : x;\n }\n}", "class C {\n int F(bool b, int x, int y) {\n  return b ? x : y;\n }\n}", 3)]
    // V3134: a shift count that is not less than the width of the shifted type.
    [InlineData("V3134", "class C {\n int F(int v) {\n  return v << 33;\n }\n}", "class C {\n int F(int v) {\n  return v << 3;\n }\n}", 3)]
    // V3108: ToString() returning null.
    [InlineData("V3108", "class C {\n public override string ToString() {\n  return null;\n }\n}", "class C {\n public override string ToString() {\n  return \"c\";\n }\n}", 3)]
    // V3074: a public Dispose() in a class that does not implement IDisposable.
    [InlineData("V3074", "class C {\n public void Dispose() { }\n}", "class C : System.IDisposable {\n public void Dispose() { }\n}", 1)]
    // V3117: a constructor parameter that is never read.
    [InlineData("V3117", "class C {\n int _a;\n public C(int a, int b) { _a = a; }\n}", "class C {\n int _a;\n public C(int a, int b) { _a = a + b; }\n}", 3)]
    public void Rule_reports_the_fault_at_its_line_and_not_without_it(string code, string faulty, string clean, int line)
    {
        Assert.Equal(new[] { line }, RuleRunner.Lines(code, faulty));
        Assert.Empty(RuleRunner.Lines(code, clean));
    }

    [Fact]
    public void Aliased_rule_reports_under_its_alias_code()
    {
        // V3006: an exception object created but not thrown; the rule reports through its
        // RuleAliases (V5602 / V3006).
        const string faulty = "class C {\n void F(int x) {\n  if (x < 0) new System.ArgumentException(\"x\");\n }\n}";
        var errors = RuleRunner.Run(faulty).Where(e => e.ErrorCode is "V5602" or "V3006").ToList();
        Assert.NotEmpty(errors);
        Assert.All(errors, e => Assert.Equal(3, e.LineNumber));
        Assert.DoesNotContain(RuleRunner.Run(faulty.Replace("if (x < 0) new", "if (x < 0) throw new")),
                              e => e.ErrorCode is "V5602" or "V3006");
    }
}

/// <summary>
/// Rules that rest on the values the data-flow engine tracks.
/// </summary>
public class DataFlowRuleTests
{
    [Fact]
    public void V3195_collection_initializer_of_a_property_that_was_never_created()
    {
        string Source(string items) => "using System.Collections.Generic;\nclass Holder { public List<int> Items { get; set; }" + items + " }\n" +
                                       "class C {\n Holder M() => new Holder { Items = { 1 } };\n}";
        Assert.Equal(new[] { 4 }, RuleRunner.Lines("V3195", Source("")));
        Assert.Empty(RuleRunner.Lines("V3195", Source(" = new List<int>();")));
    }

    [Fact]
    public void V3022_condition_always_true_for_a_tracked_value()
    {
        string Source(string init) => "class C {\n void F(int y) {\n  int x = " + init + ";\n  if (x == 5) { System.Console.WriteLine(); }\n }\n}";
        Assert.Equal(new[] { 4 }, RuleRunner.Lines("V3022", Source("5")));
        Assert.Empty(RuleRunner.Lines("V3022", Source("y")));
    }
}

/// <summary>
/// The serialization rules (SerializationCSharpBaseRule) and the dependency-property rules
/// (DependencyPropertyCSharpRuleBase).
/// </summary>
public class BaseClassRuleTests
{
    private const string DependencyStubs = @"
class DependencyObject { public object GetValue(DependencyProperty p) => null; public void SetValue(DependencyProperty p, object v) { } }
class DependencyProperty { public static DependencyProperty Register(string name, System.Type type, System.Type owner) => null; }
";

    [Fact]
    public void V3094_serializable_type_without_the_deserialization_constructor()
    {
        const string faulty = "using System; using System.Runtime.Serialization;\n[Serializable]\nclass C : ISerializable {\n public C() { }\n public void GetObjectData(SerializationInfo i, StreamingContext c) { }\n}";
        const string clean = "using System; using System.Runtime.Serialization;\n[Serializable]\nclass C : ISerializable {\n public C() { }\n C(SerializationInfo i, StreamingContext c) { }\n public void GetObjectData(SerializationInfo i, StreamingContext c) { }\n}";
        Assert.Equal(new[] { 3 }, RuleRunner.Lines("V3094", faulty));
        Assert.Empty(RuleRunner.Lines("V3094", clean));
    }

    [Fact]
    public void V3096_ISerializable_type_without_the_serializable_attribute()
    {
        const string faulty = "using System.Runtime.Serialization;\nclass C : ISerializable {\n public C() { }\n C(SerializationInfo i, StreamingContext c) { }\n public void GetObjectData(SerializationInfo i, StreamingContext c) { }\n}";
        Assert.Equal(new[] { 2 }, RuleRunner.Lines("V3096", faulty));
        Assert.Empty(RuleRunner.Lines("V3096", "[System.Serializable]\n" + faulty));
    }

    [Fact]
    public void V3097_serializable_type_with_a_member_of_a_type_that_is_not()
    {
        string Source(string attribute) => "using System;\n" + attribute + "class NotSer { }\n[Serializable]\nclass C {\n NotSer _n;\n int _i;\n}";
        Assert.Equal(new[] { 4 }, RuleRunner.Lines("V3097", Source("")));
        Assert.Empty(RuleRunner.Lines("V3097", Source("[Serializable] ")));
    }

    [Fact]
    public void V3045_registered_name_differs_from_the_wrapper_property()
    {
        string Source(string registered) => DependencyStubs + "class Control : DependencyObject {\n" +
            $" public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(\"{registered}\", typeof(int), typeof(Control));\n" +
            " public int Size { get => (int)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }\n}";
        Assert.Equal(new[] { 5 }, RuleRunner.Lines("V3045", Source("Width")));
        Assert.Empty(RuleRunner.Lines("V3045", Source("Size")));
    }
}
