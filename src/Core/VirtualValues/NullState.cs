/*
 * Null state of a tracked value. Maybe is an alias of PotentialNull, and Unknown is 0, which is
 * the default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace BelraVex.ObmeRix.Core.VirtualValues;

public enum NullState { Unknown, NotNull, Null, PotentialNull, Maybe = PotentialNull }
