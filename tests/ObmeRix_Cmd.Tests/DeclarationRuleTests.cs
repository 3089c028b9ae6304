using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Rules that rest on the syntax and the model alone: each source has the fault, and the same
/// source without it gives nothing.
/// </summary>
public class DeclarationRuleTests
{
    [Theory]
    // V3068: a public constructor of an unsealed class calls a virtual method.
    [InlineData("V3068", "class C {\n public C() {\n  Init();\n }\n protected virtual void Init() { }\n}", "class C {\n public C() {\n  Init();\n }\n protected void Init() { }\n}", 3, 3)]
    // V3070: a static field read by an initializer above its own declaration.
    [InlineData("V3070", "class C {\n static int A = B + 1;\n static int B = 2;\n}", "class C {\n static int B = 2;\n static int A = B + 1;\n}", 2, 1)]
    // V3071: the object of a using is returned, already disposed.
    [InlineData("V3071", "class C {\n object F() {\n  using (var s = new System.IO.MemoryStream()) {\n   return s;\n  }\n }\n}", "class C {\n object F() {\n  using (var s = new System.IO.MemoryStream()) {\n   return s.Length;\n  }\n }\n}", 4, 1)]
    // V3071: the same through a using declaration, disposed at the end of its block.
    [InlineData("V3071", "class C {\n object F() {\n  using var s = new System.IO.MemoryStream();\n  return s;\n }\n}", "class C {\n object F() {\n  using var s = new System.IO.MemoryStream();\n  return s.Length;\n }\n}", 4, 1)]
    // V3078: a second OrderBy discards the first sort.
    [InlineData("V3078", "using System.Linq;\nclass C {\n object F(int[] a) {\n  return a.OrderBy(x => x).OrderBy(x => -x);\n }\n}", "using System.Linq;\nclass C {\n object F(int[] a) {\n  return a.OrderBy(x => x).ThenBy(x => -x);\n }\n}", 4, 2)]
    // V3078: the same with two orderby clauses of a query.
    [InlineData("V3078", "using System.Linq;\nclass C {\n object F(int[] a) {\n  return from x in a orderby x\n   orderby -x select x;\n }\n}", "using System.Linq;\nclass C {\n object F(int[] a) {\n  return from x in a orderby x\n   , -x select x;\n }\n}", 5, 2)]
    // V3126: IEquatable<T> implemented without overriding GetHashCode.
    [InlineData("V3126", "class C : System.IEquatable<C> {\n public bool Equals(C o) => o != null;\n}", "class C : System.IEquatable<C> {\n public bool Equals(C o) => o != null;\n public override int GetHashCode() => 0;\n}", 1, 2)]
    public void Rule_reports_the_fault_at_its_line_and_level_and_not_without_it(string code, string faulty, string clean, int line, uint level)
        => Reports(code, faulty, clean, line, level);

    internal static void Reports(string code, string faulty, string clean, int line, uint level)
    {
        Assert.Equal(new[] { line }, RuleRunner.Lines(code, faulty));
        Assert.Equal(new[] { level }, RuleRunner.Run(faulty).Where(e => e.ErrorCode == code).Select(e => e.Level));
        Assert.Empty(RuleRunner.Lines(code, clean));
    }
}

/// <summary>
/// Rules that rest on the built-in annotations of library members: the argument flags of a call,
/// and the disposing methods of a field's type.
/// </summary>
public class MemberAnnotationRuleTests
{
    [Theory]
    // V3057: Substring takes an index that is never negative.
    [InlineData("V3057", "class C {\n string F(string s) {\n  return s.Substring(-1);\n }\n}", "class C {\n string F(string s) {\n  return s.Substring(1);\n }\n}", 3, 1)]
    // V3072: a disposable field in a class that is not IDisposable.
    [InlineData("V3072", "class C {\n System.IO.FileStream _s = new System.IO.FileStream(\"f\", System.IO.FileMode.Open);\n}", "class C {\n System.IO.FileStream _s = new System.IO.FileStream(\"f\", System.IO.FileMode.Open);\n void Close() { _s.Dispose(); }\n}", 1, 2)]
    // V3073: Dispose leaves a disposable field undisposed.
    [InlineData("V3073", "class C : System.IDisposable {\n System.IO.FileStream _s = new System.IO.FileStream(\"f\", System.IO.FileMode.Open);\n public void Dispose() { }\n}", "class C : System.IDisposable {\n System.IO.FileStream _s = new System.IO.FileStream(\"f\", System.IO.FileMode.Open);\n public void Dispose() { _s.Dispose(); }\n}", 1, 2)]
    public void Rule_reports_the_fault_at_its_line_and_level_and_not_without_it(string code, string faulty, string clean, int line, uint level)
        => DeclarationRuleTests.Reports(code, faulty, clean, line, level);
}

/// <summary>
/// Rules that rest on the values the data-flow engine tracks.
/// </summary>
public class CheckRuleTests
{
    private const string Unity = "using UnityEngine;\nnamespace UnityEngine { public class Object { } public class Component : Object { } public class MonoBehaviour : Component { } public class Transform : Component { } }\n";

    [Theory]
    // V3063: a part of the condition is always true once the other part holds.
    [InlineData("V3063", "class C {\n void F(int x) {\n  if (x > 5 && x > 3) System.Console.WriteLine();\n }\n}", "class C {\n void F(int x) {\n  if (x > 5 && x > 7) System.Console.WriteLine();\n }\n}", 3, 2)]
    // V3151: the divisor is compared with zero only after the division.
    [InlineData("V3151", "class C {\n int F(int x) {\n  int r = 10 / x;\n  if (x == 0) return 0;\n  return r;\n }\n}", "class C {\n int F(int x) {\n  if (x == 0) return 0;\n  int r = 10 / x;\n  return r;\n }\n}", 3, 1)]
    // V3216: a Unity object set in the inspector is checked with '?.', which misses a destroyed object.
    [InlineData("V3216", Unity + "class C : MonoBehaviour {\n public Transform t;\n string F() {\n  return t?.ToString();\n }\n}", Unity + "class C : MonoBehaviour {\n public Transform t;\n string F() {\n  return t != null ? t.ToString() : null;\n }\n}", 6, 2)]
    public void Rule_reports_the_fault_at_its_line_and_level_and_not_without_it(string code, string faulty, string clean, int line, uint level)
        => DeclarationRuleTests.Reports(code, faulty, clean, line, level);
}

/// <summary>
/// V5628 (taint): no built-in annotation names an archive source or an extraction sink, so a user
/// annotation file marks both, read and added to the shared tables as the project parser does; it
/// runs in the user-annotation collection, apart.
/// </summary>
[Collection("UserAnnotationTests")]
public class ZipSlipRuleTests
{
    [Fact]
    public void V5628_entry_name_of_an_archive_reaching_an_extraction_path()
    {
        var path = Path.Combine(Path.GetTempPath(), $"part10last_{Guid.NewGuid()}.json");
        File.WriteAllText(path, "{ \"version\": 1, \"language\": \"CS\", \"annotations\": [ " +
            "{ \"type\": \"Method\", \"namespace_name\": \"Zip\", \"type_name\": \"Io\", \"method_name\": \"Entry\", \"returns\": { \"attributes\": [ \"AlwaysTaint\" ] } }, " +
            "{ \"type\": \"Method\", \"namespace_name\": \"Zip\", \"type_name\": \"Io\", \"method_name\": \"Extract\", \"params\": [ { \"attributes\": [ \"ZipslipTarget\" ] } ] } ] }");
        List<CSharpUserMethodAnnotation> methods;
        using (var logger = new ErrorLoggerToTempDirectory("RuleTests"))
            Assert.True(new UserAnnotationsParser(path, logger).TryGetAllUserAnnotations(out methods, out _, out _, null));
        File.Delete(path);

        string Source(string target) => "namespace Zip { public static class Io { public static extern System.IO.Compression.ZipArchiveEntry Entry(); public static extern void Extract(string p); } }\n" +
                                        "class C {\n void F() {\n  var e = Zip.Io.Entry();\n  Zip.Io.Extract(" + target + ");\n }\n}";
        CSharpMethodAnnotationList.Methods.AddRange(methods);
        try
        {
            Assert.Equal(new[] { 5 }, RuleRunner.Lines("V5628", Source("e.FullName")));
            Assert.Empty(RuleRunner.Lines("V5628", Source("\"out\"")));
        }
        finally
        {
            methods.ForEach(m => CSharpMethodAnnotationList.Methods.Remove(m));
        }
    }
}
