using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Rules that rest on the syntax helpers for usage between nodes, returned values and access
/// expressions; each source has the fault, and the same source without it gives nothing.
/// </summary>
public class SyntaxHelperRuleTests
{
    [Theory]
    // V3018: "} if" on one line after an if, with an else: an else may be missing.
    [InlineData("V3018", "class C {\n int F(int x) {\n  int r = 0;\n  if (x > 0) {\n   r = 1;\n  } if (x > 5) {\n   r = 2;\n  } else {\n   r = 3;\n  }\n  return r;\n }\n}",
        "class C {\n int F(int x) {\n  int r = 0;\n  if (x > 0) {\n   r = 1;\n  }\n  if (x > 5) {\n   r = 2;\n  } else {\n   r = 3;\n  }\n  return r;\n }\n}", 6)]
    // V3018: conditions that exclude each other, on a variable that nothing changes in between.
    [InlineData("V3018", "class C {\n int F(int x) {\n  int r = 0;\n  if (x == 1) {\n   x = 2;\n  } if (x == 2) {\n   r = 2;\n  } else {\n   r = 3;\n  }\n  return r;\n }\n}",
        "class C {\n int F(int x) {\n  int r = 0;\n  if (x == 1) {\n   r = 1;\n  } if (x == 2) {\n   r = 2;\n  } else {\n   r = 3;\n  }\n  return r;\n }\n}", 6)]
    // V3029: two adjacent ifs with the same condition; changing the variable in the first body
    // makes the second check meaningful.
    [InlineData("V3029", "class C {\n int F(int x) {\n  int r = 0;\n  if (x > 0) { r = 1; }\n  if (x > 0) { r = 2; }\n  return r;\n }\n}",
        "class C {\n int F(int x) {\n  int r = 0;\n  if (x > 0) { r = 1; x = 0; }\n  if (x > 0) { r = 2; }\n  return r;\n }\n}", 4)]
    // V3062: an object passed to its own method, here through a conditional access.
    [InlineData("V3062", "class C {\n int F(string a, string b) {\n  return a?.CompareTo(a) ?? 0;\n }\n}",
        "class C {\n int F(string a, string b) {\n  return a?.CompareTo(b) ?? 0;\n }\n}", 3)]
    // V3114: a disposable local that is never disposed.
    [InlineData("V3114", "using System.IO;\nclass C {\n void F() {\n  var s = new StreamReader(\"a\");\n  s.ReadLine();\n }\n}",
        "using System.IO;\nclass C {\n void F() {\n  var s = new StreamReader(\"a\");\n  s.ReadLine();\n  s.Dispose();\n }\n}", 4)]
    // V3114: a call on the disposable that returns a new object does not use it up; one that
    // returns its own field hands out its inside, which counts as a use.
    [InlineData("V3114", "using System;\nusing System.Collections.Generic;\nclass W : IDisposable {\n List<int> items = new List<int>();\n public List<int> Items() { return new List<int>(); }\n public void Dispose() { }\n}\nclass C {\n void F(List<List<int>> all) {\n  var w = new W();\n  all.Add(w.Items());\n }\n}",
        "using System;\nusing System.Collections.Generic;\nclass W : IDisposable {\n List<int> items = new List<int>();\n public List<int> Items() { return this.items; }\n public void Dispose() { }\n}\nclass C {\n void F(List<List<int>> all) {\n  var w = new W();\n  all.Add(w.Items());\n }\n}", 10)]
    // V3159: an increment whose new value is never read.
    [InlineData("V3159", "class C {\n int F(int x) {\n  int y = x * 2;\n  x++;\n  return y;\n }\n}",
        "class C {\n int F(int x) {\n  int y = x * 2;\n  x++;\n  return y + x;\n }\n}", 4)]
    // V3159: a postfix increment of a local in the returned expression.
    [InlineData("V3159", "class C {\n int F(int x) {\n  return x++;\n }\n}",
        "class C {\n int F(int x) {\n  return ++x;\n }\n}", 3)]
    public void Rule_reports_the_fault_at_its_line_and_not_without_it(string code, string faulty, string clean, int line)
    {
        Assert.Equal(new[] { line }, RuleRunner.Lines(code, faulty));
        Assert.Empty(RuleRunner.Lines(code, clean));
    }

    [Fact]
    public void Usage_analysis_between_two_checks_sees_a_write_of_the_variable()
    {
        // V3030 (a check repeated inside the first) asks whether the variable is written between
        // the two checks: an assignment there makes the second check meaningful.
        const string source = "class C {\n int F(int x) {\n  if (x > 0) {\n   x = x - 5;\n   if (x > 0) return 1;\n  }\n  return 0;\n }\n}";
        Assert.Equal(new[] { 5 }, RuleRunner.Lines("V3030", source.Replace("x = x - 5;", "F(x);")));
        Assert.Empty(RuleRunner.Lines("V3030", source));
    }
}
