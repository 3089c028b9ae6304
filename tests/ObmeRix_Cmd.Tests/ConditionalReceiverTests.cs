using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// A call on a conditional object, as the plog writer sorts its rows into two lists.
/// </summary>
public class ConditionalReceiverTests
{
    [Fact]
    public void A_call_on_a_conditional_object_may_change_either_branch()
    {
        Assert.Empty(RuleRunner.Lines("V3022", "using System.Collections.Generic;\nclass C {\n static int F(int[] a) {\n  var p = new List<int>(); var q = new List<int>();\n  foreach (var i in a) (i > 0 ? p : q).Add(i);\n  if (p.Count > 0) return 1;\n  return 0;\n }\n}"));
    }
}
