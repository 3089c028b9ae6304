using System.Linq;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Rules on sources that gave a wrong warning, missed one or crashed the rule.
/// </summary>
public class RuleWarningCasesTests
{
    [Theory]
    // V3035 / V3036: a bare 'x =+y' or 'x =- y', where the right side parses as a unary operator.
    [InlineData("V3035", "class C {\n int F(int y) {\n  int x = 0;\n  x =+y;\n  return x;\n }\n}", 4)]
    [InlineData("V3036", "class C {\n int F(int y) {\n  int x = 0;\n  x =- y;\n  return x;\n }\n}", 4)]
    // V3103: a private deserialization constructor in an abstract type.
    [InlineData("V3103", "using System; using System.Runtime.Serialization;\n[Serializable] abstract class C : ISerializable {\n public C() { }\n C(SerializationInfo i, StreamingContext c) { }\n public virtual void GetObjectData(SerializationInfo i, StreamingContext c) { }\n}", 4)]
    // V3115: operator == dereferences its second operand when it is null.
    [InlineData("V3115", "class C {\n int _v;\n public static bool operator ==(C a, C b) {\n  if ((object)b == null) return b._v == 0;\n  return false;\n }\n public static bool operator !=(C a, C b) => !(a == b);\n public override bool Equals(object o) => false;\n public override int GetHashCode() => _v;\n}", 4)]
    // V3007: the statement after an empty loop body starts with a comment on its own line (two
    // whitespace trivia on that line) and is indented deeper.
    [InlineData("V3007", "class C {\n void F(int[] a) {\n  for (int i = 0; i < a.Length; i++);\n    /* c */ a[0] = 1;\n }\n}", 3)]
    // V3159: the discarded increment sits in a constructor, the last member of the file.
    [InlineData("V3159", "class C {\n C(int x) {\n  x++;\n }\n}", 3)]
    // V3159: the discarded increment is returned from an indexer, the last member of the file.
    [InlineData("V3159", "class C {\n public int this[int i] {\n  get { return i++; }\n }\n}", 3)]
    // V3093: '|' mixed with '||', where a '!' (not an increment) stands in the operands.
    [InlineData("V3093", "class C {\n bool _a, _b;\n bool A() => _a;\n bool B() => _b;\n bool F(bool c) {\n  if (c || !A() | B()) return true;\n  return false;\n }\n}", 6)]
    public void Rule_reports_the_fault(string code, string source, int line) =>
        Assert.Equal(new[] { line }, RuleRunner.Lines(code, source));

    [Theory]
    // V3002: 'case E.A or E.B' covers both members.
    [InlineData("V3002", "enum E { A, B, C, D }\nclass C {\n int F(E e) {\n  switch (e) { case E.A or E.B: return 1; case E.C: return 3; case E.D: return 4; }\n  return 0;\n }\n}")]
    // V3021: a volatile field may change between the two checks.
    [InlineData("V3021", "class C {\n volatile bool _done;\n int F() {\n  if (_done) return 1;\n  if (_done) return 2;\n  return 0;\n }\n}")]
    // V3027: a user method named IsNullOrEmpty with two arguments crashed the rule.
    [InlineData("V3027", "class C {\n static bool IsNullOrEmpty(string a, string b) => a == null;\n bool F(string s, string t) {\n  return s.Length > 0 && C.IsNullOrEmpty(s, t);\n }\n}")]
    // V3070: a getter with an arrow body is computed, not an auto-property.
    [InlineData("V3070", "class C {\n static int A = P + 1;\n static int P { get => 2; }\n}")]
    // V3099: the field behind an expression-bodied property passed to AddValue is serialized.
    [InlineData("V3099", "using System; using System.Runtime.Serialization;\n[Serializable] class C : ISerializable {\n public C() { }\n int _a;\n int _b;\n int B => _b;\n protected C(SerializationInfo i, StreamingContext c) { }\n public virtual void GetObjectData(SerializationInfo i, StreamingContext c) {\n  i.AddValue(\"a\", _a);\n  i.AddValue(\"b\", B);\n }\n}")]
    // V3122: Contains and Replace told to ignore case.
    [InlineData("V3122", "using System;\nclass C {\n bool F(bool b) {\n  string t = b ? \"abc\" : \"def\";\n  return t.Contains(\"ABC\", StringComparison.OrdinalIgnoreCase);\n }\n}")]
    [InlineData("V3122", "using System;\nclass C {\n string F(bool b) {\n  string t = b ? \"abc\" : \"def\";\n  return t.Replace(\"ABC\", \"x\", true, null);\n }\n}")]
    // V3093: '|' in a return where both sides increment: both need evaluating.
    [InlineData("V3093", "class C {\n int _i, _j;\n bool F() {\n  return _i++ > 0 | _j++ > 0;\n }\n}")]
    // V3194: the items of a List<dynamic> are objects at run time and may be strings.
    [InlineData("V3194", "using System.Collections.Generic; using System.Linq;\nclass C {\n object F(List<dynamic> d) {\n  return d.OfType<string>();\n }\n}")]
    // V3012: '-0.0' and '0.0' are distinct floating-point zeros.
    [InlineData("V3012", "class C {\n double F(bool b) {\n  return b ? -0.0 : 0.0;\n }\n}")]
    public void Rule_gives_no_wrong_warning(string code, string source) =>
        Assert.Empty(RuleRunner.Lines(code, source));

    [Fact]
    public void V3029_a_lowered_level_does_not_carry_over_to_the_next_report()
    {
        const string source = "interface I { void G(); }\nclass C {\n int _f;\n int F(I i) {\n  int r = 0;\n  if (_f > 0) { i.G(); }\n  if (_f > 0) { r = 2; }\n  return r;\n }\n int H(int x) {\n  int r = 0;\n  if (x > 0) { r = 1; }\n  if (x > 0) { r = 2; }\n  return r;\n }\n}";
        Assert.Equal(new uint[] { 3, 2 }, RuleRunner.Run(source).Where(e => e.ErrorCode == "V3029").OrderBy(e => e.LineNumber).Select(e => e.Level));
    }
}
