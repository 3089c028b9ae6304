using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BelraVex.ObmeRix.Analyzer.Core;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Rules V3135 to V3226 on sources that a listed fault met: each gives the warnings (or none) that
/// the rule means to give, without an analyser failure.
/// </summary>
public class RuleReportedLinesTests
{
    private const string Unity = "using UnityEngine;\nnamespace UnityEngine { public class Object { } public class Component : Object { } public class MonoBehaviour : Component { } public class Transform : Component { } }\n";

    [Theory]
    // V3135: the outer loop counts a member of another object and the inner one starts at a field
    // of this one; the initialiser is a plain name, not a member access.
    [InlineData("V3135", "class D { public int k; }\nclass C {\n int k;\n int F(int[] a, D o) {\n  int c = 0;\n  for (o.k = 0; o.k < a.Length; o.k++)\n   for (int j = k; j < a.Length; j++)\n    if (a[o.k] == a[j]) c++;\n  return c;\n }\n}")]
    // V3144: the licence identifier stands on the second line of a block comment.
    [InlineData("V3144", "/*\n * SPDX-License-Identifier: GPL-3.0-only\n */\nclass C { }", 2)]
    // V3151: the divisor is compared with zero after the division, outside any if or loop.
    [InlineData("V3151", "class C {\n bool F(int x) {\n  int r = 10 / x;\n  return x == 0;\n }\n}", 3)]
    // V3196: the field of a like name is read as the receiver of a member access.
    [InlineData("V3196", "class C {\n string _name;\n int F(string name) {\n  return _name.Length;\n }\n}", 3)]
    // V3216: passing the field as a plain argument does not reassign it.
    [InlineData("V3216", Unity + "class C : MonoBehaviour {\n public Transform t;\n void U(Transform x) { }\n void G() { U(t); }\n string F() {\n  return t?.ToString();\n }\n}", 8)]
    // V3226: an inner try ends before the outer finally disposes the stream.
    [InlineData("V3226", "class C {\n void F() {\n  System.IO.MemoryStream s = null;\n  try {\n   s = new System.IO.MemoryStream();\n   s.WriteByte(1);\n   s.WriteByte(2);\n   s.Close();\n   try { } catch { }\n  } finally {\n   s.Dispose();\n  }\n }\n}")]
    public void Rule_reports_only_the_meant_lines(string code, string source, params int[] lines)
        => Assert.Equal(lines, RuleRunner.Lines(code, source));

    // V3225: a call of an abstract method gives level 3, a later one of a concrete method level 1.
    [Fact]
    public void V3225_level_of_one_report_does_not_carry_over_to_the_next() =>
        Assert.Equal(new uint[] { 3, 1 }, RuleRunner.Run("class C {\n bool F(System.IO.Stream s, System.IO.MemoryStream m, byte[] b) {\n  bool x = s.Read(b, 0, 4) == -1;\n  bool y = m.Read(b, 0, 4) == -1;\n  return x && y;\n }\n}")
            .Where(e => e.ErrorCode == "V3225").OrderBy(e => e.LineNumber).Select(e => e.Level));
}

/// <summary>
/// V5625: a version of an assembly without findings leaves another version of the same name
/// checked.
/// </summary>
[Collection(ConsoleCollection.Name)]
public class VulnerablePackageCacheTests
{
    [Fact]
    public void V5625_clean_version_seen_first_leaves_the_vulnerable_one_reported()
    {
        // The test host's own Newtonsoft.Json (13.0.0.0) is clean in the store.
        RuleRunner.Run("class C {\n string F() => Newtonsoft.Json.JsonConvert.SerializeObject(1);\n}");
        var run = typeof(VulnerablePackageRuleTests).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Single((List<ErrorInfo>)run.Invoke(null, new object[] { "12.0.3" })!);
    }
}
