using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Rules that rest on the syntax and the model: each source has the fault, and the same source
/// without it gives nothing.
/// </summary>
public class ConditionAndArgumentRuleTests
{
    [Theory]
    // V3011: the inner condition contradicts the outer one, so it is never true.
    [InlineData("V3011", "class C {\n void F(int x) {\n  if (x > 0) {\n   if (x <= 0) System.Console.WriteLine();\n  }\n }\n}", "class C {\n void F(int x) {\n  if (x > 0) {\n   if (x > 5) System.Console.WriteLine();\n  }\n }\n}", 4)]
    // V3066: the arguments are passed in the swapped order of the parameters of the same names.
    [InlineData("V3066", "class C {\n void F(int first, int second) { }\n void G(int first, int second) {\n  F(second, first);\n }\n}", "class C {\n void F(int first, int second) { }\n void G(int first, int second) {\n  F(first, second);\n }\n}", 4)]
    // V3196: an unused parameter that could stand where a field of a like name is read; the
    // field's type must take the parameter's (object takes string, string does not take object).
    [InlineData("V3196", "class C {\n object _value;\n object F(string value) {\n  return _value;\n }\n}", "class C {\n string _value;\n string F(object value) {\n  return _value;\n }\n}", 3)]
    public void Rule_reports_the_fault_at_its_line_and_not_without_it(string code, string faulty, string clean, int line)
    {
        Assert.Equal(new[] { line }, RuleRunner.Lines(code, faulty));
        Assert.Empty(RuleRunner.Lines(code, clean));
    }

    [Fact]
    public void V3054_double_checked_lock_reports_under_its_alias()
    {
        // The field read twice around the lock; a volatile field makes the pattern safe.
        string Source(string modifier) => "class C {\n " + modifier + "object _o; object _lock = new object();\n object Get() {\n  if (_o == null) {\n" +
                                          "   lock (_lock) {\n    if (_o == null) _o = new object();\n   }\n  }\n  return _o;\n }\n}";
        int[] Lines(string source) => RuleRunner.Run(source).Where(e => e.ErrorCode is "V5604" or "V3054").Select(e => e.LineNumber).ToArray();
        Assert.Equal(new[] { 6 }, Lines(Source("")));
        Assert.Empty(Lines(Source("volatile ")));
    }
}

/// <summary>
/// Rules that rest on the values the data-flow engine tracks.
/// </summary>
public class TrackedValueRuleTests
{
    [Theory]
    // V3116: the counter moves away from the bound, so the loop never ends.
    [InlineData("V3116", "class C {\n void F() {\n  for (int i = 10; i > 0; i++) {\n   System.Console.WriteLine(i);\n  }\n }\n}", "class C {\n void F() {\n  for (int i = 10; i > 0; i--) {\n   System.Console.WriteLine(i);\n  }\n }\n}", 3)]
    // V3149: the result of an 'as' between unrelated types is used without a null check.
    [InlineData("V3149", "class C {\n int F(System.IComparable d) {\n  var s = d as System.Exception;\n  return s.HResult;\n }\n}", "class C {\n int F(System.IComparable d) {\n  var s = d as System.Exception;\n  if (s == null) return 0;\n  return s.HResult;\n }\n}", 4)]
    // V3152: a division by a value that was compared with zero before.
    [InlineData("V3152", "class C {\n int F(int x) {\n  if (x == 0) System.Console.WriteLine();\n  return 10 / x;\n }\n}", "class C {\n int F(int x) {\n  if (x == 0) return 0;\n  return 10 / x;\n }\n}", 4)]
    // V3162: a collection that is always empty is returned.
    [InlineData("V3162", "using System.Collections.Generic;\nclass C {\n List<int> F(int n) {\n  var list = new List<int>();\n  System.Console.WriteLine(n);\n  return list;\n }\n}", "using System.Collections.Generic;\nclass C {\n List<int> F(int n) {\n  var list = new List<int>();\n  list.Add(n);\n  return list;\n }\n}", 6)]
    // V3217: the sum overflows for the value the variable holds.
    [InlineData("V3217", "class C {\n int F() {\n  int a = 2147483000;\n  return a + 1000;\n }\n}", "class C {\n int F() {\n  int a = 2147483000;\n  return a + 100;\n }\n}", 4)]
    // V3145: the target of a weak reference is used with no null check.
    [InlineData("V3145", "class C {\n System.WeakReference _w;\n int F() {\n  var s = _w.Target;\n  return s.GetHashCode();\n }\n}", "class C {\n System.WeakReference _w;\n int F() {\n  var s = _w.Target;\n  return s == null ? 0 : s.GetHashCode();\n }\n}", 5)]
    // V3145: only an IsAlive check before the use silences it, not any member in the condition.
    [InlineData("V3145", "class C {\n System.WeakReference _w; string _n;\n int F() {\n  var s = _w.Target;\n  if (_n.Length > 0) return s.GetHashCode();\n  return 0;\n }\n}", "class C {\n System.WeakReference _w; string _n;\n int F() {\n  var s = _w.Target;\n  if (_w.IsAlive) return s.GetHashCode();\n  return 0;\n }\n}", 5)]
    public void Rule_reports_the_fault_at_its_line_and_not_without_it(string code, string faulty, string clean, int line)
    {
        Assert.Equal(new[] { line }, RuleRunner.Lines(code, faulty));
        Assert.Empty(RuleRunner.Lines(code, clean));
    }
}

/// <summary>
/// Rules that rest on the built-in annotations of library members, and the taint rule on XML
/// parsers.
/// </summary>
public class LibraryCallRuleTests
{
    [Theory]
    // V3186: GetRange takes more elements than the list holds.
    [InlineData("V3186", "using System.Collections.Generic;\nclass C {\n List<int> F() {\n  var l = new List<int>();\n  return l.GetRange(0, 1);\n }\n}", "using System.Collections.Generic;\nclass C {\n List<int> F() {\n  var l = new List<int>();\n  return l.GetRange(0, 0);\n }\n}", 5)]
    // V3186: LastIndexOf searches back over more chars than lie before its start.
    [InlineData("V3186", "class C {\n int F(string s) {\n  return s.LastIndexOf('a', 1, 3);\n }\n}", "class C {\n int F(string s) {\n  return s.LastIndexOf('a', 1, 2);\n }\n}", 3)]
    // V3225: Stream.Read returns 0 at the end, never -1.
    [InlineData("V3225", "class C {\n bool F(System.IO.Stream s, byte[] b) {\n  return s.Read(b, 0, 4) == -1;\n }\n}", "class C {\n bool F(System.IO.Stream s, byte[] b) {\n  return s.Read(b, 0, 4) == 0;\n }\n}", 3)]
    // V5617: a request timeout of more than two hours.
    [InlineData("V5617", "class C {\n void F(System.Net.WebRequest r) {\n  r.Timeout = 10000000;\n }\n}", "class C {\n void F(System.Net.WebRequest r) {\n  r.Timeout = 60000;\n }\n}", 3)]
    // V5615: input read by a parser that expands entities without a limit.
    [InlineData("V5615", "class C {\n void F() {\n  var s = System.Console.ReadLine();\n  var r = new System.Xml.XmlTextReader(new System.IO.StringReader(s));\n  r.Read();\n }\n}", "class C {\n void F() {\n  var s = System.Console.ReadLine();\n  var r = new System.Xml.XmlTextReader(new System.IO.StringReader(s)) { DtdProcessing = System.Xml.DtdProcessing.Prohibit };\n  r.Read();\n }\n}", 5)]
    public void Rule_reports_the_fault_at_its_line_and_not_without_it(string code, string faulty, string clean, int line)
    {
        Assert.Equal(new[] { line }, RuleRunner.Lines(code, faulty));
        Assert.Empty(RuleRunner.Lines(code, clean));
    }
}

/// <summary>
/// V5625 reads the package references of the project: a file of a temporary project, analysed by
/// CSharpAnalysisUnit, whose project-level warnings the project box hands to the solution errors.
/// </summary>
[Collection(ConsoleCollection.Name)]
public class VulnerablePackageRuleTests
{
    // The test host's own Newtonsoft.Json is left out: the sample references the one built below.
    private static readonly MetadataReference[] PlatformReferences =
        ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                                                                    .Where(p => Path.GetFileName(p) != "Newtonsoft.Json.dll")
                                                                    .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p))
                                                                    .ToArray();

    [Fact]
    public void V5625_call_into_a_package_version_the_store_lists_as_vulnerable()
    {
        // The store lists Newtonsoft.Json 12.0.3 (assembly 12.0.0.0); the same assembly from a
        // package version it does not list gives nothing.
        Assert.Contains("Newtonsoft.Json", Assert.Single(Run("12.0.3")).Message);
        Assert.Empty(Run("13.0.1"));
    }

    private static List<ErrorInfo> Run(string packageVersion)
    {
        var folder = Directory.CreateTempSubdirectory("part10sca_").FullName;
        try
        {
            var library = CSharpCompilation.Create("Newtonsoft.Json",
                new[] { CSharpSyntaxTree.ParseText("[assembly: System.Reflection.AssemblyVersion(\"12.0.0.0\")]\nnamespace Newtonsoft.Json { public static class JsonConvert { public static string SerializeObject(object o) => \"\"; } }") },
                PlatformReferences, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            using var image = new MemoryStream();
            Assert.True(library.Emit(image).Success);

            string projectPath = Path.Combine(folder, "Sca.csproj"), filePath = Path.Combine(folder, "Sca.cs");
            const string source = "class C {\n string F() => Newtonsoft.Json.JsonConvert.SerializeObject(1);\n}";
            File.WriteAllText(filePath, source);
            var projectRoot = Microsoft.Build.Construction.ProjectRootElement.Create(projectPath);
            projectRoot.AddItem("PackageReference", "Newtonsoft.Json", new[] { new KeyValuePair<string, string>("Version", packageVersion) });
            projectRoot.Save();

            var options = new AnalyzerOptions(null, null, projectPath, false, false, null, null, false, false, false);
            var workspace = new AdhocWorkspace();
            var project = workspace.AddProject(ProjectInfo.Create(ProjectId.CreateNewId(), VersionStamp.Default, "Sca", "Sca", LanguageNames.CSharp, projectPath,
                compilationOptions: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary),
                metadataReferences: PlatformReferences.Append(MetadataReference.CreateFromImage(image.ToArray()))));
            var document = workspace.AddDocument(DocumentInfo.Create(DocumentId.CreateNewId(project.Id), "Sca.cs",
                loader: TextLoader.From(TextAndVersion.Create(Microsoft.CodeAnalysis.Text.SourceText.From(source), VersionStamp.Default)), filePath: filePath));
            project = document.Project;
            var compilation = project.GetCompilationAsync().Result;

            using var collection = new Microsoft.Build.Evaluation.ProjectCollection();
            var box = new DotNetProjectBox(project, collection, options, true, evalProject: new Microsoft.Build.Evaluation.Project(projectRoot, null, null, collection));
            var caches = new SemanticModelCachesContainer(compilation, project.Documents, CancellationToken.None, box.TargetFramework);
            var rules = new RulesContainer(typeof(IRule).Assembly.GetTypes().Where(t => t.IsClass && typeof(IRule).IsAssignableFrom(t)), false, true);
            var unit = new CSharpAnalysisUnit(options, box, compilation, document, new ApplicationSettings(), caches, rules, null);
            unit.Execute(CancellationToken.None, false);
            Assert.DoesNotContain(unit.AnalysisResults.ListErrorInfo, e => e.ErrorCode == Analyzer.Core.Walkers.CSharpRulesWalker.AnalyzerFailErrorCode);

            box.AppendProjectLevelErrors();
            return AnalysisResults.RetrieveSolutionErrors().Where(e => e.ErrorCode == "V5625" && e.ProjectNames.Contains(box.Name)).ToList();
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
