using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Invocations across methods: a null passed to a source method is reported at the call through
/// the use that the engine records on the parameter inside the callee, and carries back to the
/// argument; a non-null argument gives nothing.
/// </summary>
public class InterproceduralTests
{
    private static string Source(string argument, string callee) =>
        "class C {\n void F() {\n  string s = " + argument + ";\n  G(s);\n }\n " + callee + "\n}";

    [Theory]
    // V3156: the callee passes its parameter where the library's annotation requires a value
    // (NotNullArgumentExpected, with the call inside the callee as its site).
    [InlineData("V3156", "bool G(string p) { return System.Text.RegularExpressions.Regex.IsMatch(p, \"a\"); }")]
    // V3080: the callee dereferences its parameter (a Dereference event on the parameter).
    [InlineData("V3080", "void G(string p) { var n = p.Length; }")]
    // V3080: the same dereference in an expression-bodied callee.
    [InlineData("V3080", "int G(string p) => p.Length;")]
    public void Null_argument_used_by_the_callee_is_reported_at_the_call(string code, string callee)
    {
        Assert.Equal(new[] { 4 }, RuleRunner.Lines(code, Source("null", callee)));
        Assert.Empty(RuleRunner.Lines(code, Source("\"a\"", callee)));
    }
}
