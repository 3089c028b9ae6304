/*
 * A virtual value holding a concrete boolean, plus a method that returns a default-state
 * BooleanVirtualValue copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace BelraVex.ObmeRix.Core.VirtualValues;

public interface IBooleanVirtualValue : IVirtualValue {
    bool Value { get; }
    BooleanVirtualValue CopyAsDefault();
}
