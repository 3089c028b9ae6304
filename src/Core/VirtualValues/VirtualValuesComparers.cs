using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Compares the argument values (and the value of the called object) of two calls, so that the
/// results of a call evaluated once serve every call with the same values.
/// </summary>
public class VirtualValuesComparer : IEqualityComparer<(IList<IVirtualValue> Values, MemberContainingValue This)>
{
    public static VirtualValuesComparer Instance { get; } = new VirtualValuesComparer();

    public bool Equals((IList<IVirtualValue> Values, MemberContainingValue This) x, (IList<IVirtualValue> Values, MemberContainingValue This) y)
    {
        if (!ReferenceEquals(x.This, y.This)
            && (x.This is not IVirtualValue xThis || y.This is not IVirtualValue yThis || !xThis.PreciseEquals(yThis)))
        {
            return false;
        }

        var xValues = x.Values ?? new List<IVirtualValue>();
        var yValues = y.Values ?? new List<IVirtualValue>();
        if (xValues.Count != yValues.Count)
        {
            return false;
        }

        for (int i = 0; i < xValues.Count; i++)
        {
            if (!ReferenceEquals(xValues[i], yValues[i])
                && (xValues[i] is null || yValues[i] is null || !xValues[i].PreciseEquals(yValues[i])))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Equal values may differ in their own hashes, so only the count and kinds of the values
    /// are hashed.
    /// </summary>
    public int GetHashCode((IList<IVirtualValue> Values, MemberContainingValue This) obj)
    {
        int hash = obj.Values?.Count ?? 0;
        foreach (var value in obj.Values ?? Enumerable.Empty<IVirtualValue>())
        {
            hash = hash * 31 + (value?.GetType().GetHashCode() ?? 0);
        }

        return hash;
    }
}

/// <summary>
/// Compares two lists of variables: the same nodes, in the same order, with precisely equal
/// values.
/// </summary>
public class VirtualVariableComparer : IEqualityComparer<List<IVirtualVariable>>
{
    public static VirtualVariableComparer Instance { get; } = new VirtualVariableComparer();

    public bool Equals(List<IVirtualVariable>? x, List<IVirtualVariable>? y)
    {
        if (ReferenceEquals(x, y))
        {
            return true;
        }

        if (x is null || y is null || x.Count != y.Count)
        {
            return false;
        }

        for (int i = 0; i < x.Count; i++)
        {
            if (x[i].GetType() != y[i].GetType() || x[i].GetNode() != y[i].GetNode() || !x[i].GetValue().PreciseEquals(y[i].GetValue()))
            {
                return false;
            }
        }

        return true;
    }

    public int GetHashCode(List<IVirtualVariable> obj) => obj.Count;
}
