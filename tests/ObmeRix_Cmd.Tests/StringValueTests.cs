using BelraVex.ObmeRix.Core.VirtualValues;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// The engine's string values: exclusion, negation, concatenation and comparison.
/// </summary>
public class StringValueTests
{
    private static StringVirtualValue Constant(string value)
    {
        var result = new StringVirtualValue();
        result.AppendConstant(value);
        return result;
    }

    [Fact]
    public void Excluding_the_only_candidate_leaves_no_string()
    {
        var value = Constant("a");
        value.ExcludeConstant("a");
        Assert.False(value.HasValue("b"));
    }

    [Fact]
    public void A_negated_value_shares_no_candidates_with_its_operand()
    {
        var value = Constant("a");
        var negated = !value;
        negated.AppendConstant("b");
        Assert.DoesNotContain("b", value.ExcludedValues);
    }

    [Fact]
    public void An_unknown_string_followed_by_a_lowercase_constant_keeps_its_contract()
    {
        var contract = SyntaxFactory.IdentifierName("s");
        var unknown = new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.Unknown, contract);
        Assert.Same(contract, (unknown + Constant("abc")).ContractExpression);
    }

    [Fact]
    public void Any_string_is_not_equal_to_no_string() =>
        Assert.NotEqual(new StringVirtualValue(VirtualState.Unknown), new StringVirtualValue(VirtualState.Empty));

    [Fact]
    public void Two_strings_that_list_no_candidates_can_still_be_equal()
    {
        // t after "t != \"x\"", and "t + \"b\"": neither lists its possible strings.
        var notX = new StringVirtualValue();
        notX.ExcludeConstant("x");
        var concatenation = notX + Constant("b");
        Assert.True((concatenation & notX).HasValue("ab"));
    }

    [Theory]
    // A Chinese word is the same in lower and upper case.
    [InlineData("s.ToLower() == \"\\u4E2D\\u6587\"")]
    // Upper-casing leaves the sharp s as it is.
    [InlineData("s.ToUpper() == \"STRA\\u00DFE\"")]
    public void A_letter_without_case_does_not_decide_the_case_of_a_constant(string condition) =>
        Assert.Empty(RuleRunner.Lines("V3122", "class C {\n bool F(string s) {\n  return " + condition + ";\n }\n}"));
}
