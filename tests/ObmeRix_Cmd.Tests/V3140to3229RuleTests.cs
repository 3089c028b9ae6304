using System.Linq;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Rules V3140 to V3229 that rest on the syntax, the model and the walker alone; each source has
/// the fault, and the same source without it gives nothing.
/// </summary>
public class V3140to3229SyntaxRuleTests
{
    [Theory]
    // V3142: a statement after return is never reached.
    [InlineData("V3142", "class C {\n void F() {\n  return;\n  System.Console.WriteLine();\n }\n}", "class C {\n void F(bool b) {\n  if (b) return;\n  System.Console.WriteLine();\n }\n}", 4)]
    // V3143: the setter's value parameter is overwritten.
    [InlineData("V3143", "class C {\n int _v;\n public int V {\n  get => _v;\n  set { value = 0; }\n }\n}", "class C {\n int _v;\n public int V {\n  get => _v;\n  set { _v = value; }\n }\n}", 5)]
    // V3144: a source file under a strong copyleft licence.
    [InlineData("V3144", "// SPDX-License-Identifier: GPL-3.0-only\nclass C { }", "// SPDX-License-Identifier: MIT\nclass C { }", 1)]
    // V3147: a volatile field is changed by a non-atomic operation.
    [InlineData("V3147", "class C {\n volatile int _n;\n void F() {\n  _n++;\n }\n}", "class C {\n volatile int _n;\n void F() {\n  lock (this) _n++;\n }\n}", 4)]
    // V3160: HasFlag with an argument of another enum type.
    [InlineData("V3160", "enum A { X = 1 }\nenum B { Y = 1 }\nclass C {\n bool F(A a) {\n  return a.HasFlag(B.Y);\n }\n}", "enum A { X = 1 }\nenum B { Y = 1 }\nclass C {\n bool F(A a) {\n  return a.HasFlag(A.X);\n }\n}", 5)]
    // V3161: ReferenceEquals with a value-type argument.
    [InlineData("V3161", "class C {\n bool F(int a, object b) {\n  return ReferenceEquals(a, b);\n }\n}", "class C {\n bool F(object a, object b) {\n  return ReferenceEquals(a, b);\n }\n}", 3)]
    // V3170: both operands of ?? are the same.
    [InlineData("V3170", "class C {\n string F(string a, string b) {\n  return a ?? a;\n }\n}", "class C {\n string F(string a, string b) {\n  return a ?? b;\n }\n}", 3)]
    // V3172: a one-line if body followed by a block that looks like its body.
    [InlineData("V3172", "class C {\n void F(bool b) {\n  if (b) G();\n  {\n   G();\n  }\n }\n void G() { }\n}", "class C {\n void F(bool b) {\n  if (b) { G(); }\n  {\n   G();\n  }\n }\n void G() { }\n}", 3)]
    // V3175: an await between Monitor.Enter and Monitor.Exit.
    [InlineData("V3175", "using System.Threading;\nusing System.Threading.Tasks;\nclass C {\n object _o = new object();\n async Task F() {\n  Monitor.Enter(_o);\n  await Task.Delay(1);\n  Monitor.Exit(_o);\n }\n}", "using System.Threading;\nusing System.Threading.Tasks;\nclass C {\n object _o = new object();\n async Task F() {\n  Monitor.Enter(_o);\n  Monitor.Exit(_o);\n  await Task.Delay(1);\n }\n}", 7)]
    // V3177: the literal binds to the operator, not to ??.
    [InlineData("V3177", "class C {\n bool F(bool? a, bool b) {\n  return a ?? true && b;\n }\n}", "class C {\n bool F(bool? a, bool b) {\n  return (a ?? true) && b;\n }\n}", 3)]
    // V3194: OfType with a type no item can have.
    [InlineData("V3194", "using System.Linq;\nclass C {\n object F(System.Collections.Generic.List<int> l) {\n  return l.OfType<string>();\n }\n}", "using System.Linq;\nclass C {\n object F(System.Collections.Generic.List<int> l) {\n  return l.OfType<int>();\n }\n}", 4)]
    // V3196: a parameter left unused while a member of a like name is read.
    [InlineData("V3196", "class C {\n int _count;\n int F(int count) {\n  return _count;\n }\n}", "class C {\n int _count;\n int F(int count) {\n  return count;\n }\n}", 3)]
    // V3204: an overflow check on the sum of two bytes, which is an int and never overflows.
    [InlineData("V3204", "class C {\n bool F(byte a, byte b) {\n  return a + b < a;\n }\n}", "class C {\n bool F(byte a, byte b) {\n  return (byte)(a + b) < a;\n }\n}", 3)]
    // V3221: the collection is changed inside the foreach over it.
    [InlineData("V3221", "class C {\n void F(System.Collections.Generic.List<int> l) {\n  foreach (var i in l)\n   l.Add(i);\n }\n}", "using System.Linq;\nclass C {\n void F(System.Collections.Generic.List<int> l) {\n  foreach (var i in l.ToArray())\n   l.Add(i);\n }\n}", 4)]
    // V3207: 'not' binds only to the first pattern of 'or'.
    [InlineData("V3207", "class C {\n bool F(int x) {\n  return x is not 1 or 2;\n }\n}", "class C {\n bool F(int x) {\n  return x is not (1 or 2);\n }\n}", 3)]
    public void Rule_reports_the_fault_at_its_line_and_not_without_it(string code, string faulty, string clean, int line)
    {
        Assert.Equal(new[] { line }, RuleRunner.Lines(code, faulty));
        Assert.Empty(RuleRunner.Lines(code, clean));
    }

    [Theory]
    // V3163 / V5606: an empty catch clause.
    [InlineData("V3163", "V5606", "class C {\n void F() {\n  try { F(); }\n  catch { }\n }\n}", "class C {\n void F() {\n  try { F(); }\n  catch { throw; }\n }\n}", 4)]
    // V3164 / V5607: an exception class that is not public.
    [InlineData("V3164", "V5607", "class MyEx : System.Exception { }", "public class MyEx : System.Exception { }", 1)]
    public void Aliased_rule_reports_the_fault_under_its_codes(string code, string alias, string faulty, string clean, int line)
    {
        var errors = RuleRunner.Run(faulty).Where(e => e.ErrorCode == code || e.ErrorCode == alias).ToList();
        Assert.NotEmpty(errors);
        Assert.All(errors, e => Assert.Equal(line, e.LineNumber));
        Assert.DoesNotContain(RuleRunner.Run(clean), e => e.ErrorCode == code || e.ErrorCode == alias);
    }
}

/// <summary>
/// Unity rules V3140 to V3229: they rest on the UnityEngine types, declared here in the source.
/// </summary>
public class V3140to3229UnityRuleTests
{
    private const string Unity = "namespace UnityEngine {\n public class Object { public static void Destroy(Object o) { } }\n" +
        " public class Component : Object { public T GetComponent<T>() => default; }\n public class Transform : Component { }\n" +
        " public class MonoBehaviour : Component { public void Invoke(string m, float t) { } public object StartCoroutine(System.Collections.IEnumerator e) => null; }\n" +
        " public class Awaitable { public System.Runtime.CompilerServices.TaskAwaiter GetAwaiter() => default; }\n}\n";

    [Theory]
    // V3205: a MonoBehaviour created with new.
    [InlineData("V3205", "class B : UnityEngine.MonoBehaviour { }\nclass C {\n object F() {\n  return new B();\n }\n}", "class B { }\nclass C {\n object F() {\n  return new B();\n }\n}", 4)]
    // V3206: a coroutine called directly instead of through StartCoroutine.
    [InlineData("V3206", "class B : UnityEngine.MonoBehaviour {\n System.Collections.IEnumerator Co() { yield return null; }\n void F() {\n  Co();\n }\n}", "class B : UnityEngine.MonoBehaviour {\n System.Collections.IEnumerator Co() { yield return null; }\n void F() {\n  StartCoroutine(Co());\n }\n}", 4)]
    // V3208: a weak reference to a Unity object.
    [InlineData("V3208", "class C {\n object F(UnityEngine.Component c) {\n  return new System.WeakReference(c);\n }\n}", "class C {\n object F(object c) {\n  return new System.WeakReference(c);\n }\n}", 3)]
    // V3209: the same Awaitable awaited twice.
    [InlineData("V3209", "class C {\n async System.Threading.Tasks.Task F() {\n  var a = new UnityEngine.Awaitable();\n  await a;\n  await a;\n }\n}", "class C {\n async System.Threading.Tasks.Task F() {\n  var a = new UnityEngine.Awaitable();\n  await a;\n }\n}", 4)]
    // V3210: Destroy called on a Transform.
    [InlineData("V3210", "class C {\n void F(UnityEngine.Transform t, UnityEngine.Component c) {\n  UnityEngine.Object.Destroy(t);\n }\n}", "class C {\n void F(UnityEngine.Transform t, UnityEngine.Component c) {\n  UnityEngine.Object.Destroy(c);\n }\n}", 3)]
    // V3212: 'is null' on a Unity object bypasses its overloaded == null.
    [InlineData("V3212", "class C {\n void F(UnityEngine.Component c) {\n  if (c is null) return;\n }\n}", "class C {\n void F(UnityEngine.Component c) {\n  if (c == null) return;\n }\n}", 3)]
    // V3213: GetComponent with a type that is not a component.
    [InlineData("V3213", "class C {\n object F(UnityEngine.Component c) {\n  return c.GetComponent<string>();\n }\n}", "class C {\n object F(UnityEngine.Component c) {\n  return c.GetComponent<UnityEngine.Transform>();\n }\n}", 3)]
    // V3215: a method named by a string literal.
    [InlineData("V3215", "class B : UnityEngine.MonoBehaviour {\n void Go() { }\n void F() {\n  Invoke(\"Go\", 1f);\n }\n}", "class B : UnityEngine.MonoBehaviour {\n void Go() { }\n void F() {\n  Invoke(nameof(Go), 1f);\n }\n}", 4)]
    public void Rule_reports_the_fault_at_its_line_and_not_without_it(string code, string faulty, string clean, int line)
    {
        var offset = Unity.Count(c => c == '\n');
        Assert.Equal(new[] { line + offset }, RuleRunner.Lines(code, Unity + faulty));
        Assert.Empty(RuleRunner.Lines(code, Unity + clean));
    }
}

/// <summary>
/// Rules V3140 to V3229 that rest on the values the data-flow engine tracks or on the annotations.
/// </summary>
public class V3140to3229DataFlowRuleTests
{
    [Theory]
    // V3141: a value that is null is thrown.
    [InlineData("V3141", "class C {\n void F() {\n  System.Exception x = null;\n  throw x;\n }\n}", "class C {\n void F() {\n  System.Exception x = new System.Exception();\n  throw x;\n }\n}", 4)]
    // V3148: a null value cast to a value type.
    [InlineData("V3148", "class C {\n int F() {\n  object o = null;\n  return (int)o;\n }\n}", "class C {\n int F() {\n  object o = 1;\n  return (int)o;\n }\n}", 4)]
    // V3155: an operation with a neutral operand (x + 0).
    [InlineData("V3155", "class C {\n int F(int x) {\n  int z = 0;\n  return x + z;\n }\n}", "class C {\n int F(int x) {\n  int z = 1;\n  return x + z;\n }\n}", 4)]
    // V3157: the divisor is always greater than the dividend, so the quotient is 0.
    [InlineData("V3157", "class C {\n int F() {\n  int a = 3;\n  return a / 10;\n }\n}", "class C {\n int F() {\n  int a = 30;\n  return a / 10;\n }\n}", 4)]
    // V3158: the operands of % are always equal, so the result is 0.
    [InlineData("V3158", "class C {\n int F() {\n  int a = 5;\n  return a % 5;\n }\n}", "class C {\n int F() {\n  int a = 6;\n  return a % 5;\n }\n}", 4)]
    // V3168: a null task is awaited.
    [InlineData("V3168", "using System.Threading.Tasks;\nclass C {\n async Task F() {\n  Task t = null;\n  await t;\n }\n}", "using System.Threading.Tasks;\nclass C {\n async Task F() {\n  Task t = Task.CompletedTask;\n  await t;\n }\n}", 5)]
    // V3198: a variable is assigned the value it already holds.
    [InlineData("V3198", "class C {\n int F() {\n  int x = 3;\n  int y = 3;\n  y = x;\n  return y;\n }\n}", "class C {\n int F() {\n  int x = 3;\n  int y = 4;\n  y = x;\n  return y;\n }\n}", 5)]
    // V3171: an array created with a negative size.
    [InlineData("V3171", "class C {\n int[] F() {\n  return new int[-1];\n }\n}", "class C {\n int[] F() {\n  return new int[1];\n }\n}", 3)]
    // V3176: &= with an operand that is always false.
    [InlineData("V3176", "class C {\n bool F(bool x) {\n  x &= false;\n  return x;\n }\n}", "class C {\n bool F(bool x, bool y) {\n  x &= y;\n  return x;\n }\n}", 3)]
    // V3185: a path-like argument passed where the method takes the text, and the text where it takes the path.
    [InlineData("V3185", "class C {\n void F(string text, string path) {\n  System.IO.File.WriteAllText(text, path);\n }\n}", "class C {\n void F(string text, string path) {\n  System.IO.File.WriteAllText(path, text);\n }\n}", 3)]
    public void Rule_reports_the_fault_at_its_line_and_not_without_it(string code, string faulty, string clean, int line)
    {
        Assert.Equal(new[] { line }, RuleRunner.Lines(code, faulty));
        Assert.Empty(RuleRunner.Lines(code, clean));
    }

    [Fact]
    public void V3153_foreach_over_a_conditional_access_that_may_be_null() =>
        Rule_reports_the_fault_at_its_line_and_not_without_it("V3153", "class C {\n void F(int[] l) {\n  foreach (var i in (int[])l?.Clone()) { }\n }\n}",
            "class C {\n void F(int[] l) {\n  foreach (var i in (int[])l?.Clone() ?? new int[0]) { }\n }\n}", 3);

    [Fact]
    public void V3166_SingleOrDefault_on_a_collection_with_two_items() =>
        Rule_reports_the_fault_at_its_line_and_not_without_it("V3166", "using System.Linq;\nclass C {\n int F() {\n  var l = new int[] { 1, 2 };\n  return l.SingleOrDefault();\n }\n}",
            "using System.Linq;\nclass C {\n int F() {\n  var l = new int[] { 1 };\n  return l.SingleOrDefault();\n }\n}", 5);

    [Fact]
    public void V3180_HasFlag_with_a_zero_argument() =>
        Rule_reports_the_fault_at_its_line_and_not_without_it("V3180", "enum E { None = 0, A = 1 }\nclass C {\n bool F(E e) {\n  return e.HasFlag(E.None);\n }\n}",
            "enum E { None = 0, A = 1 }\nclass C {\n bool F(E e) {\n  return e.HasFlag(E.A);\n }\n}", 4);

    [Fact]
    public void V3181_enum_and_with_a_zero_operand() =>
        Rule_reports_the_fault_at_its_line_and_not_without_it("V3181", "[System.Flags] enum E { None = 0, A = 1 }\nclass C {\n E F(E e) {\n  return e & E.None;\n }\n}",
            "[System.Flags] enum E { None = 0, A = 1 }\nclass C {\n E F(E e) {\n  return e & E.A;\n }\n}", 4);

    [Fact]
    public void V3171_array_created_with_a_size_that_is_negative() =>
        Rule_reports_the_fault_at_its_line_and_not_without_it("V3171", "class C {\n int[] F() {\n  int n = -1;\n  return new int[n];\n }\n}",
            "class C {\n int[] F() {\n  int n = 1;\n  return new int[n];\n }\n}", 4);

    [Fact]
    public void V3201_return_value_dropped_where_the_other_calls_use_it() =>
        Rule_reports_the_fault_at_its_line_and_not_without_it("V3201",
            "class C {\n int G(int x) => x + 1;\n void H(int a, int b, int c) { }\n void F(int a) {\n  H(G(1), G(2), G(3));\n  H(G(4), G(5), G(6));\n  H(G(7), G(8), G(9));\n  H(1, 2, 3);\n  H(4, 5, 6);\n  G(a);\n }\n}",
            "class C {\n int G(int x) => x + 1;\n void H(int a, int b, int c) { }\n void F(int a) {\n  H(G(1), G(2), G(3));\n  H(G(4), G(5), G(6));\n  H(G(7), G(8), G(9));\n  H(1, 2, 3);\n  H(4, 5, 6);\n  H(G(a), 0, 0);\n }\n}", 10);

    // The query itself is printed, never run; passing q as an argument would hand it on (the
    // engine drops the mark there), so the fault is the call of ToString on it.
    [Fact]
    public void V3220_lazy_query_that_is_never_run() =>
        Rule_reports_the_fault_at_its_line_and_not_without_it("V3220", "using System.Linq;\nclass C {\n void F(System.Collections.Generic.List<int> l) {\n  var q = l.Select(x => x * 2);\n  System.Console.WriteLine(q.ToString());\n }\n}",
            "using System.Linq;\nclass C {\n void F(System.Collections.Generic.List<int> l) {\n  var q = l.Select(x => x * 2);\n  System.Console.WriteLine(q.ToList());\n }\n}", 5);

    [Fact]
    public void V3226_dispose_inside_try_that_an_exception_skips() =>
        Rule_reports_the_fault_at_its_line_and_not_without_it("V3226", "class C {\n void F() {\n  try {\n   var s = new System.IO.MemoryStream();\n   s.WriteByte(1);\n   s.WriteByte(2);\n   s.Close();\n  } catch { }\n }\n}",
            "class C {\n void F() {\n  try {\n   using var s = new System.IO.MemoryStream();\n   s.WriteByte(1);\n   s.WriteByte(2);\n   s.Close();\n  } catch { }\n }\n}", 7);

    [Fact]
    public void V3203_a_parameter_that_the_method_never_reads() =>
        Rule_reports_the_fault_at_its_line_and_not_without_it("V3203", "class C {\n public int F(int x, int y) {\n  return x * 2;\n }\n}",
            "class C {\n public int F(int x, int y) {\n  return x * y;\n }\n}", 2);
}
