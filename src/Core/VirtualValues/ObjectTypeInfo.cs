/*
 * Result of type checks on a value, ranging from IsType through Possible and PossibleNot to
 * NotType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace BelraVex.ObmeRix.Core.VirtualValues;

public enum ObjectTypeInfo { IsType, Possible, Unknown, Empty, PossibleNot, NotType, ObjectTypeOr }
