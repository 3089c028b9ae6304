using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// AND and OR of two reference values that are both Set with an unknown null state: Any() on a
/// call result gives the caller a new count variable in that state.
/// </summary>
public class EngineCrashAndTests
{
    [Theory]
    // AND: merging the condition into the branch's container, which already holds a count
    // variable for the same call.
    [InlineData("using System.Linq;\nclass C {\n int F() {\n  if (Enumerable.Range(0, 3).Any()) { return 1; }\n  return 0;\n }\n}")]
    // OR: the loop's container joined with the one after the body.
    [InlineData("using System.Linq;\nusing System.Collections.Generic;\nclass C {\n void F(List<int> items) {\n  foreach (var item in items) {\n   if (Enumerable.Range(0, 3).Any())\n    continue;\n  }\n }\n}")]
    public void Any_on_a_call_result_is_tracked_without_an_analyser_failure(string source)
    {
        Assert.Empty(RuleRunner.Lines("V3151", source));
    }
}
