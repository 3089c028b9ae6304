using System.Linq;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Rules V3001 to V3069: each source
/// has the rule's fault and is reported at its line; the same source without the fault gives nothing.
/// </summary>
public class V3001to3069RuleTests
{
    private const string DependencyStubs =
        "class DependencyObject { public object GetValue(DependencyProperty p) => null; public void SetValue(DependencyProperty p, object v) { } }\n" +
        "class DependencyProperty { public static DependencyProperty Register(string name, System.Type type, System.Type owner) => null; " +
        "public static DependencyProperty Register(string name, System.Type type, System.Type owner, PropertyMetadata m) => null; }\n" +
        "class PropertyMetadata { public PropertyMetadata(object defaultValue) { } }\n";

    private static void AssertFaultOnlyAt(string code, string faulty, string clean, int line)
    {
        Assert.Equal(new[] { line }, RuleRunner.Lines(code, faulty));
        Assert.Empty(RuleRunner.Lines(code, clean));
    }

    /// <summary>
    /// Rules that rest on the syntax and the walker, with little of the model.
    /// </summary>
    [Theory]
    // V3003: the same condition twice in one else-if chain.
    [InlineData("V3003", "class C {\n int F(int x) {\n  if (x == 1) return 1;\n  else if (x == 2) return 2;\n  else if (x == 1) return 3;\n  return 0;\n }\n}", "class C {\n int F(int x) {\n  if (x == 1) return 1;\n  else if (x == 2) return 2;\n  else if (x == 3) return 3;\n  return 0;\n }\n}", 3)]
    // V3007: a for loop whose body is an empty statement, followed by a block.
    [InlineData("V3007", "class C {\n void F(int n) {\n  for (int i = 0; i < n; i++);\n  { G(); }\n }\n void G() { }\n}", "class C {\n void F(int n) {\n  for (int i = 0; i < n; i++)\n  { G(); }\n }\n void G() { }\n}", 3)]
    // V3007: the same, with the loop at the start of its line after a comment.
    [InlineData("V3007", "class C {\nvoid F(int n) {\n// loop\nfor (int i = 0; i < n; i++);\n{ G(); }\n}\nvoid G() { }\n}", "class C {\nvoid F(int n) {\n// loop\nfor (int i = 0; i < n; i++)\n{ G(); }\n}\nvoid G() { }\n}", 4)]
    // V3033: an else aligned with the outer if.
    [InlineData("V3033", "class C {\n void F(bool a, bool b) {\n  if (a)\n   if (b) G();\n  else G();\n }\n void G() { }\n}", "class C {\n void F(bool a, bool b) {\n  if (a)\n   if (b) G();\n   else G();\n }\n void G() { }\n}", 5)]
    // V3034: 'x =!y' where '!=' was meant.
    [InlineData("V3034", "class C {\n bool F(bool y) {\n  bool x;\n  x =!y;\n  return x;\n }\n}", "class C {\n bool F(bool y) {\n  bool x;\n  x = !y;\n  return x;\n }\n}", 4)]
    // V3035: 'x =+' where '+=' was meant.
    [InlineData("V3035", "class C {\n int F(int y) {\n  int x = 0;\n  x =+y + 1;\n  return x;\n }\n}", "class C {\n int F(int y) {\n  int x = 0;\n  x += y + 1;\n  return x;\n }\n}", 4)]
    // V3036: 'x =-' where '-=' was meant.
    [InlineData("V3036", "class C {\n int F(int y) {\n  int x = 0;\n  x =- y + 1;\n  return x;\n }\n}", "class C {\n int F(int y) {\n  int x = 0;\n  x -= y + 1;\n  return x;\n }\n}", 4)]
    // V3043: a statement indented as if it were in the if's body.
    [InlineData("V3043", "class C {\n void F(bool b) {\n  if (b)\n   G();\n   G();\n }\n void G() { }\n}", "class C {\n void F(bool b) {\n  if (b)\n   G();\n  G();\n }\n void G() { }\n}", 5)]
    // V3055: an assignment used as a condition.
    [InlineData("V3055", "class C {\n void F(bool a, bool b) {\n  if (a = b) { }\n }\n}", "class C {\n void F(bool a, bool b) {\n  if (a == b) { }\n }\n}", 3)]
    // V3021: two ifs in a row with the same condition, the first one returning.
    [InlineData("V3021", "class C {\n int F(int x) {\n  if (x == 1) return 1;\n  if (x == 1) return 2;\n  return 0;\n }\n}", "class C {\n int F(int x) {\n  if (x == 1) return 1;\n  if (x == 2) return 2;\n  return 0;\n }\n}", 3)]
    public void Syntax_rule_reports_the_fault_at_its_line_and_not_without_it(string code, string faulty, string clean, int line) =>
        AssertFaultOnlyAt(code, faulty, clean, line);

    /// <summary>
    /// Rules that rest on the semantic model (symbols, types, constants).
    /// </summary>
    [Theory]
    // V3002: a switch over an enum that leaves out one member (a default label holds it back).
    [InlineData("V3002", "enum E { A, B, C, D }\nclass C {\n int F(E e) {\n  switch (e) { case E.A: return 1; case E.B: return 2; case E.C: return 3; }\n  return 0;\n }\n}", "enum E { A, B, C, D }\nclass C {\n int F(E e) {\n  switch (e) { case E.A: return 1; case E.B: return 2; case E.C: return 3; default: return 0; }\n  return 0;\n }\n}", 4)]
    // V3002: a switch expression over an enum that leaves out one member.
    [InlineData("V3002", "enum E { A, B, C, D }\nclass C {\n int F(E e) =>\n  e switch { E.A => 1, E.B => 2, E.C => 3 };\n}", "enum E { A, B, C, D }\nclass C {\n int F(E e) =>\n  e switch { E.A => 1, E.B => 2, E.C => 3, _ => 4 };\n}", 4)]
    // V3010: the result of a pure method left unused.
    [InlineData("V3010", "class C {\n int Sum(int a, int b) { return a + b; }\n void F() {\n  Sum(1, 2);\n }\n}", "class C {\n int Sum(int a, int b) { return a + b; }\n int F() {\n  return Sum(1, 2);\n }\n}", 4)]
    // V3019: the source of an 'as' checked for null instead of its result.
    [InlineData("V3019", "class C {\n void F(object o) {\n  var s = o as string;\n  if (o == null) return;\n  System.Console.WriteLine(s.Length);\n }\n}", "class C {\n void F(object o) {\n  var s = o as string;\n  if (s == null) return;\n  System.Console.WriteLine(s.Length);\n }\n}", 4)]
    // V3025: a format string with more items than arguments.
    [InlineData("V3025", "class C {\n string F(int a) {\n  return string.Format(\"{0} {1}\", a);\n }\n}", "class C {\n string F(int a) {\n  return string.Format(\"{0}\", a);\n }\n}", 3)]
    // V3026: a written-out approximation of Math.PI.
    [InlineData("V3026", "class C {\n double F(double r) {\n  return r * 3.14159;\n }\n}", "class C {\n double F(double r) {\n  return r * System.Math.PI;\n }\n}", 3)]
    // V3028: a for counter started at its own bound.
    [InlineData("V3028", "class C {\n void F(int n) {\n  for (int i = n; i < n; i++) { }\n }\n}", "class C {\n void F(int n) {\n  for (int i = 0; i < n; i++) { }\n }\n}", 3)]
    // V3032: a busy wait on a field that is not volatile.
    [InlineData("V3032", "class C {\n bool _done;\n void F() {\n  while (!_done) ;\n }\n}", "class C {\n volatile bool _done;\n void F() {\n  while (!_done) ;\n }\n}", 4)]
    // V3032: a loop that only sleeps while a field that is not volatile stays unset.
    [InlineData("V3032", "class C {\n bool _done;\n void F() {\n  while (!_done) System.Threading.Thread.Sleep(10);\n }\n}", "class C {\n volatile bool _done;\n void F() {\n  while (!_done) System.Threading.Thread.Sleep(10);\n }\n}", 4)]
    // V3041: an integer division assigned to a double.
    [InlineData("V3041", "class C {\n double F(int a, int b) {\n  double d = a / b;\n  return d;\n }\n}", "class C {\n double F(int a, int b) {\n  double d = (double)a / b;\n  return d;\n }\n}", 3)]
    // V3061: a parameter overwritten before it is read.
    [InlineData("V3061", "class C {\n int F(int a) {\n  a = 5;\n  return a * 2;\n }\n}", "class C {\n int F(int a) {\n  a = a + 5;\n  return a * 2;\n }\n}", 3)]
    // V3065: a parameter left unused while its twin is used twice.
    [InlineData("V3065", "class C {\n int F(int x1,\n  int x2) {\n  return x1 * x1;\n }\n}", "class C {\n int F(int x1,\n  int x2) {\n  return x1 * x2;\n }\n}", 3)]
    public void Semantic_rule_reports_the_fault_at_its_line_and_not_without_it(string code, string faulty, string clean, int line) =>
        AssertFaultOnlyAt(code, faulty, clean, line);

    /// <summary>
    /// Rules that rest on the values the data-flow engine tracks and on the method annotations.
    /// </summary>
    [Theory]
    // V3039: an absolute file path passed to File.Delete.
    [InlineData("V3039", "class C {\n void F() {\n  System.IO.File.Delete(\"/tmp/a.txt\");\n }\n}", "class C {\n void F() {\n  System.IO.File.Delete(\"tmp/a.txt\");\n }\n}", 3)]
    // V3064: a division by a local known to be zero.
    [InlineData("V3064", "class C {\n int F(int a) {\n  int d = 0;\n  return a / d;\n }\n}", "class C {\n int F(int a) {\n  int d = 2;\n  return a / d;\n }\n}", 4)]
    // V3064: zero passed to a parameter that the callee divides by.
    [InlineData("V3064", "class C {\n int Div(int a, int b) { return a / b; }\n int F(int a) {\n  return Div(a, 0);\n }\n}", "class C {\n int Div(int a, int b) { return a / b; }\n int F(int a) {\n  return Div(a, 2);\n }\n}", 4)]
    // V3042: a member reached through ?. and then through . in one expression.
    [InlineData("V3042", "class C {\n string P;\n string F(C c) {\n  return c?.P + c.P;\n }\n}", "class C {\n string P;\n string F(C c) {\n  return c?.P + c?.P;\n }\n}", 4)]
    public void Data_flow_rule_reports_the_fault_at_its_line_and_not_without_it(string code, string faulty, string clean, int line)
    {
        // Only this rule's own failure counts here: another rule failing on the same source is
        // that rule's case.
        int[] Lines(string source)
        {
            var errors = RuleRunner.Run(source);
            Assert.DoesNotContain(errors, e => e.ErrorCode == "V003" && e.Message.Contains(code + "CSharpRule"));
            return errors.Where(e => e.ErrorCode == code).Select(e => e.LineNumber).ToArray();
        }

        Assert.Equal(new[] { line }, Lines(faulty));
        Assert.Empty(Lines(clean));
    }

    /// <summary>
    /// The dependency-property rules (DependencyPropertyCSharpRuleBase); the sources start with
    /// three lines of stand-in types.
    /// </summary>
    [Theory]
    // V3044: a wrapper whose getter and setter use different dependency properties.
    [InlineData("V3044", "class Ctl : DependencyObject {\n public static readonly DependencyProperty AProperty = DependencyProperty.Register(\"A\", typeof(int), typeof(Ctl));\n public static readonly DependencyProperty BProperty = DependencyProperty.Register(\"B\", typeof(int), typeof(Ctl));\n public int A { get => (int)GetValue(AProperty); set => SetValue(BProperty, value); }\n}", "class Ctl : DependencyObject {\n public static readonly DependencyProperty AProperty = DependencyProperty.Register(\"A\", typeof(int), typeof(Ctl));\n public static readonly DependencyProperty BProperty = DependencyProperty.Register(\"B\", typeof(int), typeof(Ctl));\n public int A { get => (int)GetValue(AProperty); set => SetValue(AProperty, value); }\n}", 7)]
    // V3046: a dependency property registered with another type than its wrapper.
    [InlineData("V3046", "class Ctl : DependencyObject {\n public static readonly DependencyProperty AProperty = DependencyProperty.Register(\"A\", typeof(string), typeof(Ctl));\n public int A { get => (int)GetValue(AProperty); set => SetValue(AProperty, value); }\n}", "class Ctl : DependencyObject {\n public static readonly DependencyProperty AProperty = DependencyProperty.Register(\"A\", typeof(int), typeof(Ctl));\n public int A { get => (int)GetValue(AProperty); set => SetValue(AProperty, value); }\n}", 5)]
    // V3046: a metadata default value of another type than the registered one.
    [InlineData("V3046", "class Ctl : DependencyObject {\n public static readonly DependencyProperty AProperty = DependencyProperty.Register(\"A\", typeof(int), typeof(Ctl), new PropertyMetadata(\"x\"));\n public int A { get => (int)GetValue(AProperty); set => SetValue(AProperty, value); }\n}", "class Ctl : DependencyObject {\n public static readonly DependencyProperty AProperty = DependencyProperty.Register(\"A\", typeof(int), typeof(Ctl), new PropertyMetadata(1));\n public int A { get => (int)GetValue(AProperty); set => SetValue(AProperty, value); }\n}", 5)]
    // V3047: a dependency property registered with another owner type.
    [InlineData("V3047", "class Other { }\nclass Ctl : DependencyObject {\n public static readonly DependencyProperty AProperty = DependencyProperty.Register(\"A\", typeof(int), typeof(Other));\n public int A { get => (int)GetValue(AProperty); set => SetValue(AProperty, value); }\n}", "class Other { }\nclass Ctl : DependencyObject {\n public static readonly DependencyProperty AProperty = DependencyProperty.Register(\"A\", typeof(int), typeof(Ctl));\n public int A { get => (int)GetValue(AProperty); set => SetValue(AProperty, value); }\n}", 6)]
    // V3048: two dependency properties registered under one name.
    [InlineData("V3048", "class Ctl : DependencyObject {\n public static readonly DependencyProperty AProperty = DependencyProperty.Register(\"A\", typeof(int), typeof(Ctl));\n public static readonly DependencyProperty BProperty = DependencyProperty.Register(\"A\", typeof(int), typeof(Ctl));\n}", "class Ctl : DependencyObject {\n public static readonly DependencyProperty AProperty = DependencyProperty.Register(\"A\", typeof(int), typeof(Ctl));\n public static readonly DependencyProperty BProperty = DependencyProperty.Register(\"B\", typeof(int), typeof(Ctl));\n}", 5)]
    public void Dependency_property_rule_reports_the_fault_at_its_line_and_not_without_it(string code, string faulty, string clean, int line) =>
        AssertFaultOnlyAt(code, DependencyStubs + faulty, DependencyStubs + clean, line);

    [Fact]
    public void V3052_catch_that_throws_a_new_exception_without_the_caught_one()
    {
        // The rule reports through its aliases (V5603 / V3052).
        string Source(string thrown) => "using System;\nclass C {\n void F() {\n  try { G(); }\n  catch (System.IO.IOException e) { throw new InvalidOperationException(" + thrown + "); }\n }\n void G() { }\n}";
        var errors = RuleRunner.Run(Source("\"x\"")).Where(e => e.ErrorCode is "V5603" or "V3052").ToList();
        Assert.NotEmpty(errors);
        Assert.All(errors, e => Assert.Equal(5, e.LineNumber));
        Assert.DoesNotContain(RuleRunner.Run(Source("\"x\", e")), e => e.ErrorCode is "V5603" or "V3052");
    }
}
