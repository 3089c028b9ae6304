/*
 * Type-level annotation bits; only NotLookToSubclass is defined besides None.
 */
using System;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations
{
    [Flags]
    public enum PropertyTypeFlags
    {
        None = 0,

        NotLookToSubclass = 0x1
    }
}
