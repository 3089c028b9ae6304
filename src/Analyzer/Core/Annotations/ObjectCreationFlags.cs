/*
 * Constructor-call annotation bits whose values match the same names in MethodFlags; 0x2 and 0x4
 * are unassigned.
 */
using System;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations
{
    [Flags]
    public enum ObjectCreationFlags
    {
        None = 0,

        ArgIndifferent = 0x1,

        NotLookToSubclass = 0x8,
        TaintedDataSource = 0x10
    }
}
