/*
 * Bits for choosing event accessors; AllAccessors is 0b11, meaning both the add and remove
 * accessors.
 */
using System;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base
{
    [Flags]
    public enum ExplicitEventOptions
    {
        RemoveAccessor = 0b_0000_0001,
        AddAccessor =    0b_0000_0010,
        AllAccessors =   RemoveAccessor | AddAccessor
    }
}
