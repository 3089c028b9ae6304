/*
 * Bit flags naming which kinds of injection or attack a value has been sanitized against. One
 * value can hold several kinds combined with |.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System;

namespace BelraVex.ObmeRix.Core.VirtualValues;

[Flags]
public enum SanitizationType {
    None = 0,
    SQLI = 1,
    PathTraversal = 1 << 1,
    XSS = 1 << 2,
    Unspecified = 1 << 3,
    InsecureDeserialization = 1 << 4,
    SSRF = 1 << 5,
    LDAPI = 1 << 6,
    OpenRedirect = 1 << 7,
    ConfigurationAttack = 1 << 8,
    CommandInjection = 1 << 9,
    LogInjection = 1 << 10,
    XPathInjection = 1 << 11,
    NoSQLInjection = 1 << 12,
    ZipSlip = 1 << 13,
    ReDos = 1 << 14,
    FormatStringInjection = 1 << 15,
    
    /// <summary>
    /// Sixteen flags from bit 0 to bit 15, so Full is 0xFFFF = 65535. A new flag is covered by Full
    /// only if it is added to this list.
    /// </summary>
    Full = SQLI | PathTraversal | XSS | Unspecified | InsecureDeserialization | SSRF | LDAPI | OpenRedirect |
           ConfigurationAttack | CommandInjection | LogInjection | XPathInjection | NoSQLInjection |
           ZipSlip | ReDos | FormatStringInjection
}
