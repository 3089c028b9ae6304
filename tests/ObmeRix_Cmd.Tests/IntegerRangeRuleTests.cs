using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Rules that judge an operand by the integer range the data-flow engine gives it
/// (VirtualValuesUtils.GetIntegerVirtualValue): the range must follow constants, locals and
/// guards, and a value changed in a loop must not count as fixed.
/// </summary>
public class IntegerRangeRuleTests
{
    [Theory]
    // V3060: OR with a literal zero has no effect.
    [InlineData("V3060", "class C {\n int F(int x) {\n  x |= 0;\n  return x;\n }\n}", "class C {\n int F(int x) {\n  x |= 1;\n  return x;\n }\n}", 3)]
    // V3060: the mask's operand is a local that is zero on every path (the range branch); in
    // the clean source the local changes in the loop, so it is not always zero there.
    [InlineData("V3060", "class C {\n int F(int x, int y) {\n  int m = 0;\n  for (int i = 0; i < y; i++) { x |= m & y; }\n  return x;\n }\n}",
                         "class C {\n int F(int x, int y) {\n  int m = 0;\n  for (int i = 0; i < y; i++) { x |= m & y; m = 1; }\n  return x;\n }\n}", 4)]
    // V3154: a divisor that a guard narrows to 1 makes the remainder always zero.
    [InlineData("V3154", "class C {\n int F(int x, int d) {\n  if (d == 1) return x % d;\n  return 0;\n }\n}",
                         "class C {\n int F(int x, int d) {\n  if (d > 1) return x % d;\n  return 0;\n }\n}", 3)]
    public void Rule_reports_the_fault_at_its_line_and_not_without_it(string code, string faulty, string clean, int line)
    {
        Assert.Equal(new[] { line }, RuleRunner.Lines(code, faulty));
        Assert.Empty(RuleRunner.Lines(code, clean));
    }
}
