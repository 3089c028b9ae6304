using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Static utility code as the project's own sources have it, through the rules as the analysis
/// unit runs them: no condition is reported constant when it is not.
/// </summary>
public class StaticUtilityCodeTests
{
    [Theory]
    // A recursive call in a loop whose false result returns: the end of the body holds the call
    // as true, which is no value for the head of the first iteration.
    [InlineData("using System.Collections.Generic;\nclass Node { public int V; public List<Node> Kids = new List<Node>(); }\nclass C {\n static bool Eq(Node a, Node b) {\n  if (a.V != b.V) return false;\n  foreach (var k in a.Kids) {\n   if (!Eq(k, b)) return false;\n  }\n  return true;\n }\n}")]
    // A bool parameter first read in a loop, whose true branch leaves by continue.
    [InlineData("using System.Collections.Generic;\nclass C {\n static bool All(List<object> first, List<object> second, bool flag) {\n  foreach (var a in first) {\n   if (flag) {\n    if (a is int i) {\n     var found = second.Contains(i);\n     if (found) continue;\n     return false;\n    }\n   }\n  }\n  return true;\n }\n}")]
    public void A_value_first_tracked_in_a_loop_body_is_unknown_at_the_loop_head(string source)
    {
        Assert.Empty(RuleRunner.Lines("V3022", source));
    }

    [Fact]
    public void The_result_of_FirstOrDefault_with_a_predicate_may_be_null()
    {
        Assert.Empty(RuleRunner.Lines("V3022", "using System.Linq;\nclass C {\n static string F(string[] a, string line) {\n  var p = a.FirstOrDefault(x => line.StartsWith(x));\n  if (p != null) return p;\n  return \"\";\n }\n}"));
    }

    // The right operand of || is a call the engine does not follow: the false branch still holds
    // the left operand's check.
    [Fact]
    public void A_null_check_holds_past_an_unfollowed_call_in_the_same_condition()
    {
        Assert.Empty(RuleRunner.Lines("V3080", "class C {\n public string N;\n static string F(C other, C me) {\n  if (other == null || object.ReferenceEquals(other, me))\n   return \"\";\n  return other.N;\n }\n}"));
    }
}
