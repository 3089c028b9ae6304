/*
 * Bit flags that choose how annotations merge. None is 0 while Default is a real bit, 1, so the
 * two are different values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System;

namespace BelraVex.ObmeRix.Core.VirtualValues;

[Flags]
public enum AnnotationMergeMode {
    None = 0,
    Default = 1,
    AlwaysUnion = 1 << 1,
    AlwaysIntersect = 1 << 2,
    MergeWithUnknown = 1 << 3,
}
