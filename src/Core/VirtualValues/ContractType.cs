/*
 * Kinds of contract a virtual value can carry. None is an alias of Undefined; both are 0, which is
 * also the default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace BelraVex.ObmeRix.Core.VirtualValues;

public enum ContractType {
    Undefined,
    Expression,
    OwnerNotNull,
    Invocation,
    Explicit,
    Throw,
    Unknown,
    None = Undefined
}
