using System.Collections.Generic;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Orders integer ranges by their low bound, then by their high bound.
/// </summary>
public class IntegerRangesComparer : IComparer<IntegerRange>
{
    public int Compare(IntegerRange x, IntegerRange y)
    {
        var byLow = x.Low.CompareTo(y.Low);
        return byLow != 0 ? byLow : x.High.CompareTo(y.High);
    }
}
