using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// A ?. access compared with a constant, through the rules as the analysis unit runs them.
/// </summary>
public class ConditionalAccessTests
{
    // x?.B != true is false only where x is not null, so the access after the return is safe.
    [Fact]
    public void A_conditional_access_equal_to_a_value_of_a_value_type_holds_its_receiver_not_null()
    {
        const string source = "class C {\n public bool B; public string N;\n static string F(C x) {\n  if (x?.B != true)\n   return \"\";\n  return x.N;\n }\n}";
        Assert.Empty(RuleRunner.Lines("V3125", source));
        Assert.Empty(RuleRunner.Lines("V3042", source));
    }
}
