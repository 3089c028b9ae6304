/*
 * Known letter case of a string value. Unknown is 0, which is the default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace BelraVex.ObmeRix.Core.VirtualValues;

public enum StringVirtualValueCase { Unknown, Mixed, Lower, NeverLower, Upper, NeverUpper }
