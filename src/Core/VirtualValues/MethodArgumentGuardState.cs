using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// The state of a method's parameters at the exits that give one result of the method (for a
/// method returning bool, the exits that return true, or those that return false).
/// </summary>
public static class MethodArgumentGuardState
{
    /// <summary>
    /// Joins the parameter states of several exits: a parameter that every exit holds gets the
    /// join of its values; one that some exit lacks is dropped, as its value there is not known.
    /// Null for no exits.
    /// </summary>
    public static VirtualValuesContainer JoinOuterChains(List<VirtualValuesContainer> outerChains)
    {
        if (outerChains == null || outerChains.Count == 0)
        {
            return null;
        }

        var joined = new VirtualValuesContainer();
        foreach (var variable in outerChains[0])
        {
            var value = variable.GetValue().Clone();
            var inEveryChain = true;
            foreach (var chain in outerChains.Skip(1))
            {
                var same = chain.FirstOrDefault(other => other.GetNode() == variable.GetNode() && other.GetType() == variable.GetType());
                if (same == null)
                {
                    inEveryChain = false;
                    break;
                }

                value = value.OrOperator(same.GetValue());
            }

            if (inEveryChain)
            {
                joined.Add(VirtualValuesUtils.GetVariableForValue(value, variable.GetNode()));
            }
        }

        return joined;
    }
}
