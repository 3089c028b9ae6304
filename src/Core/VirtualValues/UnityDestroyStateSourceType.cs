/*
 * Where an object's destroy state came from: unknown, an expression, or a destroy invocation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace BelraVex.ObmeRix.Core.VirtualValues;

public enum UnityDestroyStateSourceType {
    Unknown,
    Expression,
    DestroyInvocation
}
