using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Faults of the value engine: the source has the fault, and the same source without it gives
/// nothing.
/// </summary>
public class IntegerBoundTests
{
    // V3171: a size that is always negative, far from every type bound (no default border).
    [Fact]
    public void V3171_size_far_below_every_type_bound_is_negative()
    {
        string Source(string size) => "class C {\n int[] F(short x) {\n  return new int[" + size + "];\n }\n}";
        Assert.Equal(new[] { 3 }, RuleRunner.Lines("V3171", Source("x - 40000")));
        Assert.Empty(RuleRunner.Lines("V3171", Source("x + 40000")));
    }
}
