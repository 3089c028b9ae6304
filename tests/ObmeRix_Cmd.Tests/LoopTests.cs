using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// V3150 on the values the engine records inside a loop (GetAllVariableValueInfos) and on the
/// exits it finds (FirstAncestorOrSelf): a loop whose condition or exit guard reads only a variable
/// that never changes in it is reported; the same loop that changes it is not.
/// </summary>
public class LoopTests
{
    [Theory]
    // The counter is read in the condition and never written in the body.
    [InlineData("int i = 0; while (i < 10) { }", "int i = 0; while (i < 10) { i++; }")]
    // A prefix increment changes the counter as a postfix one does.
    [InlineData("for (int i = 0; i < 10; ) { }", "for (int i = 0; i < 10; ++i) { }")]
    // The only exit is a break whose guard reads the variable.
    [InlineData("int i = 0; while (true) { if (i > 3) break; }", "int i = 0; while (true) { i++; if (i > 3) break; }")]
    public void V3150_reports_a_loop_whose_condition_never_changes(string faulty, string clean)
    {
        static string Source(string loop) => "class C {\n void F() {\n  " + loop + "\n }\n}";
        Assert.Equal(new[] { 3 }, RuleRunner.Lines("V3150", Source(faulty)));
        Assert.Empty(RuleRunner.Lines("V3150", Source(clean)));
    }
}
