/*
 * Combinable option bits. None selects neither behavior, and setting both gives 0x3.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils
{
    [Flags]
    enum AllExpressionsOptions
    {
        None = 0,
        ReturnFirstElement = 0x1,
        GetElementaryNode = 0x2

    }
}
