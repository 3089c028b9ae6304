/*
 * Bit flags carrying extra annotation details. They combine, as the two null-state merge flags do:
 * 2 | 4 = 6.
 */
using System;

namespace BelraVex.ObmeRix.Core.VirtualValues;

[Flags]
public enum AdditionalAnnotationInfo {
    None = 0,
    TaintUtilization = 1,
    NullStateDependentOrMerge = 1 << 1,
    NullStateDependentAndMerge = 1 << 2
}
