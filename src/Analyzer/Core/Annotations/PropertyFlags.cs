/*
 * Property-level annotation bits covering taint targets, sensitive-data exposure, behavior after
 * disposal, cross-thread dependence and file paths. The enum is backed by long.
 */
using System;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations
{
    [Flags]
    public enum PropertyFlags : long
    {
        None = 0,

        /// <summary>
        /// Bit values differ from other enums that use the same names. NotLookToSubclass is 0x1
        /// here but 0x8 in MethodFlags and ArgFlags, so values cannot be cast between these enums.
        /// </summary>
        NotLookToSubclass = 0x1,

        AllowReassignment = 0x2,

        IsNotTrivial = 0x4,

        IsGetterNonImmutableState = 0x10,

        IsCrossThreadDependent = 0x20,

        SqlInjectionTarget = 0x40,
        TaintedDataSource = 0x80,

        TransferAnnotationsDependsOnCaller = 0x100,
        PathTraversalTarget = 0x200,
        XSSInjectionTarget = 0x400,
        AnnotationsTransferToCallerAtAssigning = 0x800,
        InsecureDeserializationTarget = 0x1000,
        WeakTLSTarget = 0x2000,
        CommandInjectionTarget = 0x4000,
        SSRFTarget = 0x8000,
        LogInjectionTarget = 0x10000,
        LdapInjectionTarget = 0x20000,
        UsedAsSessionExpirationTime = 0x40000,
        ReturnsPossibleSensitiveData = 0x80000,
        ExposesSensitiveData = 0x100000,
        XPathInjectionTarget = 0x200000,
        OpenRedirectTarget = 0x400000,
        ConfigurationAttackTarget = 0x800000,
        TrueIfCallerDisposed = 0x1000000,
        CanBeUsedAfterDispose = 0x2000000,
        NoSqlInjectionTarget = 0x4000000,
        FilePath = 0x8000000,
        ReDoSTarget = 0x10000000,
        ZipSlipTarget = 0x20000000,
        TaintAnnotationTransferDependsOnCaller = 0x40000000,
        CookieInjectionTarget = 0x80000000
    }
}
