/*
 * Destroy state of an object. None is an alias of UnknownOrNotDestroyed; both are 0, so the
 * default means not known to be destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace BelraVex.ObmeRix.Core.VirtualValues;

public enum UnityObjectDestroyState {
    UnknownOrNotDestroyed,
    Destroyed,
    PotentialDestroyed,
    None = UnknownOrNotDestroyed
}
