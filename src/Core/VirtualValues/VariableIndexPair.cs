/*
 * Pairs a variable with a position in its list of candidate values, and steps a list of pairs
 * through every combination of those values like an odometer. Pairs compare and hash by variable
 * alone.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public class VariableIndexPair
    {
        public VariableInfo Variable
        {
            get;
            private set;
        }

        public int Index
        {
            get;
            private set;
        }

        public VariableIndexPair(VariableInfo variable, int index)
        {
            Variable = variable;
            Index = index;
        }

        public override bool Equals(object obj)
        {
            var pair = obj as VariableIndexPair;
            // Two pairs are equal when they hold the same variable, whatever their indexes; any
            // non-pair argument, including null, gives false.
            return ReferenceEquals(pair, null) ? ReferenceEquals(this, obj) : Variable == pair.Variable;
        }

        public override int GetHashCode()
        {
            return Variable.GetHashCode();
        }

        public static bool operator ==(VariableIndexPair a, VariableIndexPair b)
        {
            // A null left side equals only a null right side.
            return ReferenceEquals(a, null) ? ReferenceEquals(a, b) : a.Equals(b);
        }

        public static bool operator !=(VariableIndexPair a, VariableIndexPair b)
        {
            return ReferenceEquals(a, null) ? !ReferenceEquals(a, b) : !a.Equals(b);
        }

        /// <summary>
        /// Advances the first pair and carries into the next whenever an index reaches its
        /// variable's value count; for counts 2 and 3, indexes 1,0 become 0,1. Returns false once
        /// every index has wrapped back to zero, and at once for an empty list.
        /// </summary>
        public static bool IncrementIndexes(List<VariableIndexPair> indexes, Dictionary<VariableInfo, List<object>> allValues)
        {
            for (var i = 0; i < indexes.Count; i++)
            {
                indexes[i].Index++;

                if (indexes[i].Index < allValues[indexes[i].Variable].Count)
                    return true;

                indexes[i].Index = 0;
            }

            return false;
        }
    }
}
