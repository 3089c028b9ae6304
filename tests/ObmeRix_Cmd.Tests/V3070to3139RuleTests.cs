using System.Linq;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Checks one rule of V3070 to V3139: the faulty source gives the rule's warning once, at its line
/// and level; the same source without the fault gives none.
/// </summary>
internal static class V3070to3139Check
{
    public static void Reports(string code, string faulty, string clean, int line, uint level)
    {
        Assert.Equal(new[] { line }, RuleRunner.Lines(code, faulty));
        Assert.Equal(new[] { level }, RuleRunner.Run(faulty).Where(e => e.ErrorCode == code).Select(e => e.Level));
        Assert.Empty(RuleRunner.Lines(code, clean));
    }
}

/// <summary>
/// Rules V3070 to V3139 that rest on the syntax, the model and the walker alone.
/// </summary>
public class V3070to3139SyntaxRuleTests
{
    [Theory]
    // V3075: the same prefix operator applied twice to a value.
    [InlineData("V3075", "class C {\n bool F(bool b) {\n  return !!b;\n }\n}", "class C {\n bool F(bool b) {\n  return !b;\n }\n}", 3, 3)]
    // V3076: a comparison with NaN, which is never true.
    [InlineData("V3076", "class C {\n bool F(double d) {\n  return d == double.NaN;\n }\n}", "class C {\n bool F(double d) {\n  return double.IsNaN(d);\n }\n}", 3, 1)]
    // V3079: [ThreadStatic] on a field that is not static.
    [InlineData("V3079", "class C {\n [System.ThreadStatic]\n int _x;\n}", "class C {\n [System.ThreadStatic]\n static int _x;\n}", 3, 2)]
    // V3081: the inner loop's counter is unused while the outer one is used twice.
    [InlineData("V3081", "class C {\n int F(int[,] a) {\n  int s = 0;\n  for (int i = 0; i < 3; i++)\n   for (int j = 0; j < 3; j++)\n    s += a[i, i];\n  return s;\n }\n}", "class C {\n int F(int[,] a) {\n  int s = 0;\n  for (int i = 0; i < 3; i++)\n   for (int j = 0; j < 3; j++)\n    s += a[i, j];\n  return s;\n }\n}", 5, 2)]
    // V3091: two assignments of one string, whose word fits only the first target.
    [InlineData("V3091", "class C {\n string _widthText, _heightText;\n void F() {\n  _widthText = \"Width\";\n  _heightText = \"Width\";\n }\n}", "class C {\n string _widthText, _heightText;\n void F() {\n  _widthText = \"Width\";\n  _heightText = \"Height\";\n }\n}", 5, 2)]
    // V3093: & on bools where the right side is a call (no short circuit).
    [InlineData("V3093", "class C {\n bool F(bool a, bool b) {\n  return a & G(b);\n }\n bool G(bool b) => !b;\n}", "class C {\n bool F(bool a, bool b) {\n  return a && G(b);\n }\n bool G(bool b) => !b;\n}", 3, 1)]
    // V3101: a finalizer that stores 'this' (resurrection).
    [InlineData("V3101", "class C {\n public static C Last;\n ~C() {\n  Last = this;\n }\n}", "class C {\n public static C Last;\n ~C() {\n  Last = null;\n }\n}", 3, 2)]
    // V3102: a loop over the array that reads a fixed index.
    [InlineData("V3102", "class C {\n int F(int[] a) {\n  int s = 0;\n  for (int i = 0; i < a.Length; i++)\n   s += a[0];\n  return s;\n }\n}", "class C {\n int F(int[] a) {\n  int s = 0;\n  for (int i = 0; i < a.Length; i++)\n   s += a[i];\n  return s;\n }\n}", 5, 1)]
    // V3107: a compound assignment that repeats its target on the right.
    [InlineData("V3107", "class C {\n int F(int x, int y) {\n  x += x - y;\n  return x;\n }\n}", "class C {\n int F(int x, int y) {\n  x += y - 1;\n  return x;\n }\n}", 3, 1)]
    // V3109: the same term on both sides of a comparison.
    [InlineData("V3109", "class C {\n bool F(int a, int b, int c) {\n  return a + b > c + b;\n }\n}", "class C {\n bool F(int a, int b, int c) {\n  return a + b > c;\n }\n}", 3, 2)]
    // V3111: null comparison of a value of an unconstrained type parameter.
    [InlineData("V3111", "class C {\n bool F<T>(T v) {\n  return v == null;\n }\n}", "class C {\n bool F<T>(T v) where T : class {\n  return v == null;\n }\n}", 3, 3)]
    // V3112: one comparison of a chain breaks the pattern of the others.
    [InlineData("V3112", "class P { public string Name, Age, City; }\nclass C {\n bool F(P x, string name, string age, string city) {\n  return x.Name == name && x.Age == age\n   && x.City == age;\n }\n}", "class P { public string Name, Age, City; }\nclass C {\n bool F(P x, string name, string age, string city) {\n  return x.Name == name && x.Age == age\n   && x.City == city;\n }\n}", 5, 2)]
    // V3119: a virtual field-like event used by the class itself.
    [InlineData("V3119", "class C {\n public virtual event System.EventHandler E;\n public void Raise() {\n  E(this, System.EventArgs.Empty);\n }\n}", "class C {\n public event System.EventHandler E;\n public void Raise() {\n  E(this, System.EventArgs.Empty);\n }\n}", 4, 2)]
    // V3121: a [Flags] enum whose members have no explicit values.
    [InlineData("V3121", "[System.Flags] enum E {\n A, B, C, D\n}", "[System.Flags] enum E {\n A = 1, B = 2, C = 4, D = 8\n}", 1, 2)]
    // V3124: a check on one dictionary, then Add to another of a like name.
    [InlineData("V3124", "using System.Collections.Generic;\nclass C {\n void F(Dictionary<string, int> d1, Dictionary<string, int> d2, string k) {\n  if (d1.ContainsKey(k)) return;\n  else d2.Add(k, 1);\n }\n}", "using System.Collections.Generic;\nclass C {\n void F(Dictionary<string, int> d1, Dictionary<string, int> d2, string k) {\n  if (d1.ContainsKey(k)) return;\n  else d1.Add(k, 1);\n }\n}", 5, 2)]
    // V3130: && inside || without parentheses.
    [InlineData("V3130", "class C {\n bool F(int x, bool b, bool c) {\n  return x > 0 || b && c;\n }\n}", "class C {\n bool F(int x, bool b, bool c) {\n  return (x > 0 || b) && c;\n }\n}", 3, 3)]
    // V3132: '\0x12' in a string, a NUL and not the hex escape.
    [InlineData("V3132", "class C {\n string S = \"a\\0x12b\";\n}", "class C {\n string S = \"a\\x12b\";\n}", 2, 2)]
    // V3133: x = x++, where the increment is lost.
    [InlineData("V3133", "class C {\n int F(int x) {\n  x = x++;\n  return x;\n }\n}", "class C {\n int F(int x) {\n  x = ++x;\n  return x;\n }\n}", 3, 1)]
    // V3135: the inner loop starts at the outer counter and compares a[i] with a[j].
    [InlineData("V3135", "class C {\n int F(int[] a) {\n  int c = 0;\n  for (int i = 0; i < a.Length; i++)\n   for (int j = i; j < a.Length; j++)\n    if (a[i] == a[j]) c++;\n  return c;\n }\n}", "class C {\n int F(int[] a) {\n  int c = 0;\n  for (int i = 0; i < a.Length; i++)\n   for (int j = i + 1; j < a.Length; j++)\n    if (a[i] == a[j]) c++;\n  return c;\n }\n}", 5, 3)]
    public void Rule_reports_the_fault_at_its_line_and_level_and_not_without_it(string code, string faulty, string clean, int line, uint level)
        => V3070to3139Check.Reports(code, faulty, clean, line, level);

    [Fact]
    public void V3075_lower_level_of_a_double_not_stays_with_that_report()
    {
        // "!!" on a value gets level 3; a later "- -x" in the same file keeps the rule's level 2.
        const string source = "class C {\n int F(bool b, int x) {\n  if (!!b) return 0;\n  return - -x;\n }\n}";
        var errors = RuleRunner.Run(source).Where(e => e.ErrorCode == "V3075").OrderBy(e => e.LineNumber).ToList();
        Assert.Equal(new[] { (3, 3u), (4, 2u) }, errors.Select(e => (e.LineNumber, e.Level)));
    }
}

/// <summary>
/// Rules V3070 to V3139 that rest on the values the data-flow engine tracks, or on the state a rule
/// keeps across the walk of a member.
/// </summary>
public class V3070to3139DataFlowRuleTests
{
    [Theory]
    // V3077: a setter that ignores value.
    [InlineData("V3077", "class C {\n int _x;\n public int X {\n  get { return _x; }\n  set { _x = 1; }\n }\n}", "class C {\n int _x;\n public int X {\n  get { return _x; }\n  set { _x = value; }\n }\n}", 5, 2)]
    // V3077: an event's add accessor that ignores value.
    [InlineData("V3077", "class C {\n System.EventHandler _h;\n public event System.EventHandler E {\n  add { _h += null; }\n  remove { _h -= value; }\n }\n}", "class C {\n System.EventHandler _h;\n public event System.EventHandler E {\n  add { _h += value; }\n  remove { _h -= value; }\n }\n}", 4, 2)]
    // V3082: a thread created and never started.
    [InlineData("V3082", "using System.Threading;\nclass C {\n void F() {\n  var t = new Thread(() => { });\n  t.IsBackground = true;\n }\n}", "using System.Threading;\nclass C {\n void F() {\n  var t = new Thread(() => { });\n  t.Start();\n }\n}", 4, 2)]
    // V3095: the object is used, then checked against null.
    [InlineData("V3095", "class C {\n int F(string s) {\n  int n = s.Length;\n  if (s == null) return 0;\n  return n;\n }\n}", "class C {\n int F(string s) {\n  if (s == null) return 0;\n  int n = s.Length;\n  return n;\n }\n}", 3, 1)]
    // V3100: a public field dereferenced in the finalizer.
    [InlineData("V3100", "class C {\n public string S;\n ~C() {\n  System.Console.WriteLine(S.Length);\n }\n}", "class C {\n private readonly string S = \"s\";\n ~C() {\n  System.Console.WriteLine(S.Length);\n }\n}", 4, 3)]
    // V3115: Equals that throws among other statements.
    [InlineData("V3115", "class C {\n int _v;\n public override bool Equals(object o) {\n  if (o is C c) return c._v == _v;\n  throw new System.ArgumentException();\n }\n public override int GetHashCode() => _v;\n}", "class C {\n int _v;\n public override bool Equals(object o) {\n  if (o is C c) return c._v == _v;\n  return false;\n }\n public override int GetHashCode() => _v;\n}", 5, 3)]
    // V3122: a lower-case string compared with an upper-case literal.
    [InlineData("V3122", "class C {\n bool F(bool b) {\n  string t = b ? \"abc\" : \"def\";\n  return t == \"ABC\";\n }\n}", "class C {\n bool F(bool b) {\n  string t = b ? \"abc\" : \"def\";\n  return t == \"abc\";\n }\n}", 4, 1)]
    // V3125: the object is checked against null, then used on every path.
    [InlineData("V3125", "class C {\n int F(string s) {\n  if (s == null) System.Console.WriteLine();\n  return s.Length;\n }\n}", "class C {\n int F(string s) {\n  System.Console.WriteLine();\n  return s.Length;\n }\n}", 4, 2)]
    // V3128: a field read in the constructor before it is set.
    [InlineData("V3128", "class C {\n private readonly string _name;\n public int Len;\n public C(string name) {\n  Len = _name.Length;\n  _name = name;\n }\n}", "class C {\n private readonly string _name;\n public int Len;\n public C(string name) {\n  _name = name;\n  Len = _name.Length;\n }\n}", 5, 2)]
    // V3129: a lambda stored in the loop captures the loop counter.
    [InlineData("V3129", "using System; using System.Collections.Generic;\nclass C {\n void F(List<Action> list) {\n  for (int i = 0; i < 3; i++)\n   list.Add(() => Console.WriteLine(i));\n }\n}", "using System; using System.Collections.Generic;\nclass C {\n void F(List<Action> list) {\n  for (int i = 0; i < 3; i++) {\n   int j = i;\n   list.Add(() => Console.WriteLine(j));\n  }\n }\n}", 5, 1)]
    // V3136: a switch over a value that is a known constant.
    [InlineData("V3136", "class C {\n void F() {\n  int k = 2;\n  switch (k) { case 1: break; default: break; }\n }\n}", "class C {\n void F(int k) {\n  switch (k) { case 1: break; default: break; }\n }\n}", 4, 2)]
    public void Rule_reports_the_fault_at_its_line_and_level_and_not_without_it(string code, string faulty, string clean, int line, uint level)
        => V3070to3139Check.Reports(code, faulty, clean, line, level);

    [Fact]
    public void V3095_two_checks_after_one_use_report_the_use_once()
    {
        const string source = "class C {\n int F(string s) {\n  int n = s.Length;\n  if (s == null) return 0;\n  if (s == null) return 1;\n  return n;\n }\n}";
        Assert.Equal(new[] { 3 }, RuleRunner.Lines("V3095", source));
    }

    [Fact]
    public void V3125_a_check_that_returns_on_null_guards_the_later_use()
    {
        const string source = "class C {\n int F(string s) {\n  if (s == null) return 0;\n  return s.Length;\n }\n}";
        Assert.Empty(RuleRunner.Lines("V3125", source));
    }

    [Fact]
    public void V3100_a_field_dereferenced_in_a_method_the_finalizer_calls()
    {
        const string source = "class C {\n public string S;\n ~C() {\n  Log();\n }\n void Log() { System.Console.WriteLine(S.Length); }\n}";
        Assert.Equal(new[] { 6 }, RuleRunner.Lines("V3100", source));
    }

    [Fact]
    public void V3115_Equals_dereferences_its_argument_when_it_is_null()
    {
        const string source = "class C {\n int _v;\n public override bool Equals(object o) {\n  if (o == null) return o.GetHashCode() == 0;\n  return false;\n }\n public override int GetHashCode() => _v;\n}";
        Assert.Equal(new[] { 4 }, RuleRunner.Lines("V3115", source));
    }

    [Fact]
    public void V3122_ToLower_result_compared_with_an_upper_case_literal()
    {
        const string source = "class C {\n bool F(string s) {\n  return s.ToLower() == \"ABC\";\n }\n}";
        Assert.Equal(new[] { 3 }, RuleRunner.Lines("V3122", source));
    }

    [Fact]
    public void V3124_negated_check_on_one_dictionary_then_Add_to_another()
    {
        const string source = "using System.Collections.Generic;\nclass C {\n void F(Dictionary<string, int> d1, Dictionary<string, int> d2, string k) {\n  if (!d1.ContainsKey(k))\n   d2.Add(k, 1);\n }\n}";
        Assert.Equal(new[] { 5 }, RuleRunner.Lines("V3124", source));
    }
}

/// <summary>
/// The serialization rules of V3070 to V3139 (SerializationCSharpBaseRule).
/// </summary>
public class V3070to3139SerializationRuleTests
{
    [Theory]
    // V3099: GetObjectData leaves a field unserialized.
    [InlineData("V3099", "using System; using System.Runtime.Serialization;\n[Serializable] class C : ISerializable {\n public C() { }\n int _a;\n int _b;\n protected C(SerializationInfo i, StreamingContext c) { }\n public virtual void GetObjectData(SerializationInfo i, StreamingContext c) {\n  i.AddValue(\"a\", _a);\n }\n}", "using System; using System.Runtime.Serialization;\n[Serializable] class C : ISerializable {\n public C() { }\n int _a;\n int _b;\n protected C(SerializationInfo i, StreamingContext c) { }\n public virtual void GetObjectData(SerializationInfo i, StreamingContext c) {\n  i.AddValue(\"a\", _a);\n  i.AddValue(\"b\", _b);\n }\n}", 7, 2)]
    // V3103: a private deserialization constructor in an unsealed type.
    [InlineData("V3103", "using System; using System.Runtime.Serialization;\n[Serializable] class C : ISerializable {\n public C() { }\n C(SerializationInfo i, StreamingContext c) { }\n public virtual void GetObjectData(SerializationInfo i, StreamingContext c) { }\n}", "using System; using System.Runtime.Serialization;\n[Serializable] class C : ISerializable {\n public C() { }\n protected C(SerializationInfo i, StreamingContext c) { }\n public virtual void GetObjectData(SerializationInfo i, StreamingContext c) { }\n}", 4, 2)]
    // V3104: GetObjectData of an unsealed type that is not virtual.
    [InlineData("V3104", "using System; using System.Runtime.Serialization;\n[Serializable] class C : ISerializable {\n public C() { }\n protected C(SerializationInfo i, StreamingContext c) { }\n public void GetObjectData(SerializationInfo i, StreamingContext c) { }\n}", "using System; using System.Runtime.Serialization;\n[Serializable] class C : ISerializable {\n public C() { }\n protected C(SerializationInfo i, StreamingContext c) { }\n public virtual void GetObjectData(SerializationInfo i, StreamingContext c) { }\n}", 5, 3)]
    public void Rule_reports_the_fault_at_its_line_and_level_and_not_without_it(string code, string faulty, string clean, int line, uint level)
        => V3070to3139Check.Reports(code, faulty, clean, line, level);
}
