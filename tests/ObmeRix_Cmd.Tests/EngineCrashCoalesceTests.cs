using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// A comparison of integers whose operand is a ?. access (that holds the null it may give beside
/// the integer) is evaluated, from either side, without an analyser failure.
/// </summary>
public class EngineCrashCoalesceTests
{
    [Theory]
    [InlineData("s?.Length != {0}")]
    [InlineData("{0} != s?.Length")]
    public void Comparison_with_a_conditional_access_narrows_the_integer(string condition)
    {
        string Source(int value) => "class C {\n int F(string s) {\n  if (" + string.Format(condition, value) +
                                    ") {\n   if (s.Length == 0) return 1;\n  }\n  return 0;\n }\n}";

        // s.Length == 0 is always false once s?.Length != 0 holds, and may hold after != 1.
        Assert.Equal(new[] { 4 }, RuleRunner.Lines("V3022", Source(0)));
        Assert.Empty(RuleRunner.Lines("V3022", Source(1)));
    }
}
