using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Sources whose merges the engine must pass without a failure (V003), which would stop reporting
/// for the method: the always-false check after the construct is still reported.
/// </summary>
public class EngineCrashMergeTests
{
    [Theory]
    // A call in a condition inside a try block leaves a placeholder for the method name in the
    // try's container, which the catch merge met.
    [InlineData("class C {\n bool Ok(int x) => x > 0;\n int F(int x) {\n  try { if (Ok(x)) { } }\n  catch { }\n  if (x == 5 && x == 6) return 1;\n  return 0;\n }\n}", 6)]
    // A string compared under an earlier check of it: the relation of the earlier branch's
    // assignment is looked up among the condition's variables, where the string has both a
    // reference and a string variable.
    [InlineData("class C {\n int F(string a, string n, int x) {\n  if (a != null) { if (a != n) return 0; }\n  if (a != n) return 0;\n  if (x == 5 && x == 6) return 1;\n  return 2;\n }\n}", 5)]
    public void Analysis_goes_on_past_the_construct(string source, int line)
    {
        Assert.Equal(new[] { line }, RuleRunner.Lines("V3022", source));
    }
}
