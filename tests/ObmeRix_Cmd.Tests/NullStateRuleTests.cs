using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Rules that rest on the null state and count of tracked reference values; each source has the
/// fault, and the same source without it gives nothing.
/// </summary>
public class NullStateRuleTests
{
    [Theory]
    // V3169: the single return of a method yields a local that is always null.
    [InlineData("V3169", "class C {\n object F() {\n  object x = null;\n  System.Console.WriteLine();\n  return x;\n }\n}", "class C {\n object F() {\n  object x = new object();\n  System.Console.WriteLine();\n  return x;\n }\n}", 5)]
    // V3179: an empty collection is passed to a method that calls First() on it.
    [InlineData("V3179", "using System.Linq; using System.Collections.Generic;\nclass C {\n void G(List<int> l) { System.Console.WriteLine(l.First()); }\n void F() {\n  var l = new List<int>();\n  G(l);\n }\n}", "using System.Linq; using System.Collections.Generic;\nclass C {\n void G(List<int> l) { System.Console.WriteLine(l.First()); }\n void F() {\n  var l = new List<int> { 1 };\n  G(l);\n }\n}", 6)]
    // V3146: the default null of FirstOrDefault() on an empty list is dereferenced.
    [InlineData("V3146", "using System.Linq; using System.Collections.Generic;\nclass C {\n int F() {\n  var l = new List<string>();\n  var s = l.FirstOrDefault();\n  return s.Length;\n }\n}", "using System.Linq; using System.Collections.Generic;\nclass C {\n int F() {\n  var l = new List<string> { \"a\" };\n  var s = l.FirstOrDefault();\n  return s.Length;\n }\n}", 6)]
    // V3080: a member of the checked null is dereferenced in the returned expression.
    [InlineData("V3080", "class C {\n int F(object o) {\n  if (o == null) return o.GetHashCode();\n  return 0;\n }\n}", "class C {\n int F(object o) {\n  if (o != null) return o.GetHashCode();\n  return 0;\n }\n}", 3)]
    // V3080 after a while loop whose condition is a call: the loop's exit states are joined
    // (the call's placeholder value is passed by), and the null is still seen after it.
    [InlineData("V3080", "class C {\n void F(System.Collections.IEnumerator e) {\n  string s = null;\n  while (e.MoveNext()) { }\n  System.Console.WriteLine(s.Length);\n }\n}", "class C {\n void F(System.Collections.IEnumerator e) {\n  string s = \"a\";\n  while (e.MoveNext()) { }\n  System.Console.WriteLine(s.Length);\n }\n}", 5)]
    public void Rule_reports_the_fault_and_not_the_clean_source(string code, string faulty, string clean, int line)
    {
        Assert.Equal(new[] { line }, RuleRunner.Lines(code, faulty));
        Assert.Empty(RuleRunner.Lines(code, clean));
    }
}
