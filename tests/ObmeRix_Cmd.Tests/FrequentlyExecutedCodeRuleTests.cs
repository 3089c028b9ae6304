using System.Linq;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// The optimization rules (V4001-V4008): they report costly code only inside a frequently executed
/// method (Update of a MonoBehaviour); the same body in Start gives nothing.
/// </summary>
public class FrequentlyExecutedCodeRuleTests
{
    private const string Unity =
        "namespace UnityEngine { public class Object { public static void Destroy(Object o) { } } public class Component : Object { } " +
        "public class Behaviour : Component { } public class MonoBehaviour : Behaviour { } public class Mesh : Object { public int[] triangles => new int[3]; } " +
        "public class Camera : Behaviour { public static Camera main => null; } public struct Vector3 { public static Vector3 operator *(Vector3 a, float b) => a; } " +
        "public class Physics { public static int[] RaycastAll(int r) => new int[r]; public static int RaycastNonAlloc(int r, int[] h) => 0; } }\n";

    internal static string Source(string method, string body, string extra = "") =>
        Unity + "class C : UnityEngine.MonoBehaviour {\n UnityEngine.Mesh mesh; UnityEngine.Vector3 v; int n;\n void " + method + "() {\n  " + body + "\n }\n" + extra + "}";

    [Theory]
    // V4001: boxing of a value into an object.
    [InlineData("V4001", "object o = n;")]
    // V4003: a lambda that captures a local.
    [InlineData("V4003", "int k = n; System.Func<int> f = () => k;")]
    // V4004: a property that builds a new array, read twice with no write between.
    [InlineData("V4004", "var t = mesh.triangles; var u = mesh.triangles;")]
    // V4005: a heavy property read twice.
    [InlineData("V4005", "var c = UnityEngine.Camera.main; var d = UnityEngine.Camera.main;")]
    // V4006: a chain of math on a non-base type.
    [InlineData("V4006", "var r = v * 2f * 3f;")]
    // V4007: destroying a Unity object.
    [InlineData("V4007", "UnityEngine.Object.Destroy(mesh);")]
    // V4008: an allocating physics cast with a non-alloc counterpart.
    [InlineData("V4008", "var h = UnityEngine.Physics.RaycastAll(n);")]
    public void Rule_reports_in_frequently_executed_code_only(string code, string body)
    {
        Assert.Equal(new[] { 5 }, RuleRunner.Lines(code, Source("Update", body)));
        Assert.Empty(RuleRunner.Lines(code, Source("Start", body)));
    }

    [Fact]
    public void Costly_call_reached_through_a_call_is_reported_at_the_call()
    {
        // V4008 through the events that the data-flow engine records in the callee G.
        var faulty = Source("Update", "int r = G();", " int G() { var h = UnityEngine.Physics.RaycastAll(n); return h.Length; }\n");
        Assert.Equal(new[] { 5 }, RuleRunner.Lines("V4008", faulty));
        Assert.Empty(RuleRunner.Lines("V4008", Source("Update", "G();", " void G() { var h = UnityEngine.Physics.RaycastNonAlloc(n, null); }\n")));
    }
}

/// <summary>
/// Rules that rest on the syntax, the model and the usage helpers;
/// each source has the fault, and the same source without it gives nothing.
/// </summary>
public class StatementRuleTests
{
    [Theory]
    // V3005: a variable assigned to itself.
    [InlineData("V3005", "class C {\n int x;\n void F() {\n  x = x;\n }\n}", "class C {\n int x;\n void F() {\n  x = 1;\n }\n}", 4)]
    // V3017: a condition repeated inside the opposite operator (ParseBooleanBinaryExpression).
    [InlineData("V3017", "class C {\n bool F(bool a, bool b, bool c) {\n  return a && (a || b);\n }\n}", "class C {\n bool F(bool a, bool b, bool c) {\n  return a && (c || b);\n }\n}", 3)]
    // V3030: the same check inside a block it already guards.
    [InlineData("V3030", "class C {\n void F(int x) {\n  if (x > 5) {\n   if (x > 5) { System.Console.WriteLine(); }\n  }\n }\n}", "class C {\n void F(int x) {\n  if (x > 5) {\n   if (x > 6) { System.Console.WriteLine(); }\n  }\n }\n}", 4)]
    // V3067: the statement of an else is commented out, so the next line becomes it (TryGetTabsAndWSCount).
    [InlineData("V3067", "class C {\n void F(bool b) {\n  if (b)\n   System.Console.WriteLine(1);\n  else\n   //System.Console.WriteLine(2);\n  System.Console.WriteLine(3);\n }\n}", "class C {\n void F(bool b) {\n  if (b)\n   System.Console.WriteLine(1);\n  else\n   System.Console.WriteLine(2);\n  System.Console.WriteLine(3);\n }\n}", 7)]
    // V3069: the statement of an if is commented out.
    [InlineData("V3069", "class C {\n void F(bool b) {\n  if (b)\n  //  System.Console.WriteLine(1);\n\n  System.Console.WriteLine(3);\n }\n}", "class C {\n void F(bool b) {\n  if (b)\n    System.Console.WriteLine(1);\n\n  System.Console.WriteLine(3);\n }\n}", 3)]
    // V3138: a string with {x} that lacks the $ (FirstAncestorOrSelf with a stop).
    [InlineData("V3138", "class C {\n string F(int x) {\n  return \"value {x}\";\n }\n}", "class C {\n string F(int x) {\n  return $\"value {x}\";\n }\n}", 3)]
    // V3027: the null check comes after the use (IsInsideNameof).
    [InlineData("V3027", "class C {\n bool F(string s) {\n  return s.Length > 0 || s == null;\n }\n}", "class C {\n bool F(string s) {\n  return s == null || s.Length > 0;\n }\n}", 3)]
    // V3167: a cancellation token received and not passed on (IsVirtual / IsOverrideOrImplementationForInterface).
    [InlineData("V3167", "class C {\n System.Threading.Tasks.Task F(System.Threading.CancellationToken token) {\n  return G();\n }\n System.Threading.Tasks.Task G(System.Threading.CancellationToken token = default) => System.Threading.Tasks.Task.CompletedTask;\n}", "class C {\n System.Threading.Tasks.Task F(System.Threading.CancellationToken token) {\n  return G(token);\n }\n System.Threading.Tasks.Task G(System.Threading.CancellationToken token = default) => System.Threading.Tasks.Task.CompletedTask;\n}", 2)]
    // V3137: a value assigned and never read.
    [InlineData("V3137", "class C {\n void F() {\n  int x = 1;\n  x = 2;\n }\n}", "class C {\n void F() {\n  int x = 1;\n  System.Console.WriteLine(x);\n }\n}", 4)]
    public void Rule_reports_the_fault_at_its_line_and_not_without_it(string code, string faulty, string clean, int line)
    {
        Assert.Equal(new[] { line }, RuleRunner.Lines(code, faulty));
        Assert.Empty(RuleRunner.Lines(code, clean));
    }

    [Fact]
    public void V3167_skips_an_override()
    {
        // The same unused token in an override gives nothing: the contract fixes the signature.
        const string source = "abstract class B {\n public abstract System.Threading.Tasks.Task F(System.Threading.CancellationToken token);\n}\nclass C : B {\n public override System.Threading.Tasks.Task F(System.Threading.CancellationToken token) {\n  return G();\n }\n System.Threading.Tasks.Task G(System.Threading.CancellationToken token = default) => System.Threading.Tasks.Task.CompletedTask;\n}";
        Assert.Empty(RuleRunner.Lines("V3167", source));
    }

    [Fact]
    public void V3150_is_silent_on_a_counted_loop()
    {
        Assert.Empty(RuleRunner.Lines("V3150", "class C {\n void F() {\n  for (int i = 0; i < 10; i++) { }\n }\n}"));
    }
}

/// <summary>
/// Taint rules: user input reaching the rule's sink is reported at the sink's
/// line; a constant in its place gives nothing.
/// </summary>
public class CommandInjectionRuleTests
{
    [Theory]
    // V5616: command injection through Process.Start.
    [InlineData("V5616", "System.Diagnostics.Process.Start(s)")]
    public void Input_reaching_the_sink_is_reported(string code, string sink)
    {
        Assert.Equal(new[] { 5 }, RuleRunner.Lines(code, V4000to5629TaintRuleTests.Source("", sink, "System.Console.ReadLine()")));
        Assert.Empty(RuleRunner.Lines(code, V4000to5629TaintRuleTests.Source("", sink, "\"a\"")));
    }
}

/// <summary>
/// Null-argument and null-dereference rules, on the data-flow engine.
/// </summary>
public class NullArgumentRuleTests
{
    [Fact]
    public void V3156_null_passed_where_the_annotation_requires_a_value()
    {
        const string faulty = "class C {\n bool F(string p) {\n  string s = null;\n  return System.Text.RegularExpressions.Regex.IsMatch(s, p);\n }\n}";
        Assert.Equal(new[] { 4 }, RuleRunner.Lines("V3156", faulty));
        Assert.Empty(RuleRunner.Lines("V3156", faulty.Replace("s = null", "s = \"a\"")));
    }

    [Theory]
    // An extension call after ?. and a call that leaves an optional parameter out (Debug.Assert's
    // message) have fewer written arguments than annotated ones.
    [InlineData("using System.Linq;\nclass C {\n bool F(System.Collections.Generic.List<int> l) {\n  return l?.Where(x => x > 1).Any() == true;\n }\n}")]
    [InlineData("class C {\n void F(int x) {\n  System.Diagnostics.Debug.Assert(x != 0);\n }\n}")]
    public void V3156_checks_only_the_written_arguments(string source) => Assert.Empty(RuleRunner.Lines("V3156", source));

    [Fact]
    public void V3080_dereference_after_a_null_check_that_lets_null_through()
    {
        // The earlier check against null makes the unknown parameter potentially null
        // (considerConditionals); returning on null leaves nothing to report.
        const string faulty = "class C {\n int F(string s) {\n  if (s == null) System.Console.WriteLine();\n  return s.Length;\n }\n}";
        Assert.Equal(new[] { 4 }, RuleRunner.Lines("V3080", faulty));
        Assert.Empty(RuleRunner.Lines("V3080", faulty.Replace("System.Console.WriteLine()", "return 0")));
    }
}
