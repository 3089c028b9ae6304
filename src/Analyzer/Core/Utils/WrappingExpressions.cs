/*
 * Bits for kinds of syntax that wrap an expression. All combines the five (cast, as-cast, element
 * access, parentheses and null-forgiving suppression), giving 0x1F.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils
{
    [Flags]
    public enum WrappingExpressions
    {
        None = 0x0,
        Cast = 0x1,
        CastAs = 0x2,
        ElementAccess = 0x4,
        Parenthesize = 0x8,
        SuppressNullable = 0x10,
        All = Cast | CastAs | ElementAccess | Parenthesize | SuppressNullable
    }
}
