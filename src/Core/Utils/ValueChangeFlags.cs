/*
 * Bit flags describing how a tracked value may have been changed. A single value can carry several
 * reasons combined with |, since every member after Default is a distinct power of two.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System;

namespace BelraVex.ObmeRix.Core.Utils;

[Flags]
public enum ValueChangeFlags {
    Default = 0,
    ObviousChange = 1,
    NonImmutableDereferenced = 1 << 1,
    UnknownDereferenced = 1 << 2,
    UsageAsArgument = 1 << 3,
    UsageAsUnknownInvocArgument = 1 << 4,
    UsageAsPotentialChangeArgument = 1 << 5,
    CallingLibraryAPI = 1 << 6,
    ChangeCollectionItem = 1 << 7,

    /// <summary>
    /// A composite mask: 1 + 32 + 64 = 97. A bitwise AND with it is nonzero when any of the three
    /// bits is set, whereas HasFlag requires all three.
    /// </summary>
    PotentialReassignment = ObviousChange |
                            UsageAsPotentialChangeArgument |
                            CallingLibraryAPI
}
