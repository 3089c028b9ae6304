/*
 * How far an annotation is transmitted. ShortTransmission is an alias of RegularTransmission; both
 * are 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace BelraVex.ObmeRix.Core.VirtualValues;

public enum TransmissionMode {
    RegularTransmission,
    ExtendedTransmission,
    WithoutTransmission,
    ShortTransmission = RegularTransmission
}
