/*
 * Per-argument annotation bits that describe how an analyzed method treats a parameter. They cover
 * taint targets and validations for each vulnerability kind, nullability and range hints,
 * relations to collection counts, and transfer of annotations to the caller, the return value or
 * ref/out arguments. Many vulnerability kinds have both a Target bit and a Validation bit, so one
 * parameter can be marked as a sink and as a validator for the same kind.
 */
using System;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations
{
    [Flags]
    public enum ArgFlags : long
    {
        /// <summary>
        /// None is zero, so HasFlag(None) is true for every value. Test for a real flag with a mask
        /// against a non-zero member.
        /// </summary>
        None = 0,
        Skip = 0x1,

        Format = 0x2,
        Params = 0x4,
        NotLookToSubclass = 0x8,
        RefOrOut = 0x10,


        FilePath = 0x20,
        Positive = 0x40,
        Index = 0x80,
        NotNull = 0x100,
        Regex = 0x200,
        AssertCondition = 0x400,
        IgnoreNext = 0x800,
        SqlInjectionTarget = 0x1000,
        AnnotationsTransferToCaller = 0x2000,
        SQLIValidation = 0x4000,
        AnnotationsTransferToReturnValue = 0x8000,
        PathTraversalTarget = 0x10000,
        PathTraversalValidation = 0x20000,
        UnspecifiedValidation = 0x40000,
        XSSInjectionTarget = 0x80000,

        XSSIValidation = 0x100000,
        ObjectCreationInfector = 0x200000,
        InsecureDeserializationTarget = 0x400000,
        InsecureDeserializationValidation = 0x800000,
        AnnotationsPresenceDependsOnCaller = 0x1000000,
        WeakTLSTarget = 0x2000000,
        XMLSourceToParse = 0x4000000,
        TransferXmlSettingsToReturnValue = 0x8000000,
        CommandInjectionTarget = 0x10000000,
        CommandInjectionValidation = 0x20000000,
        SSRFTarget = 0x40000000,
        SSRFValidation = 0x80000000,
        LogInjectionTarget = 0x100000000,
        LogInjectionValidation = 0x200000000,
        LDAPITarget = 0x400000000,
        LDAPIValidation = 0x800000000,
        ExposesSensitiveData = 0x1000000000,
        XPathInjectionTarget = 0x2000000000,
        XPathInjectionValidation = 0x4000000000,
        OpenRedirectTarget = 0x8000000000,
        OpenRedirectValidation = 0x10000000000,
        ConfigurationAttackTarget = 0x20000000000,
        ConfigurationAttackValidation = 0x40000000000,
        NoSQLInjectionTarget = 0x80000000000,
        NoSQLInjectionValidation = 0x100000000000,
        ReDoSTarget = 0x200000000000,
        ReDosValidation = 0x400000000000,
        ZipSlipTarget = 0x800000000000,
        ZipSlipValidation = 0x1000000000000,

        /// <summary>
        /// These two differ only in whether the argument may equal the collection's count: strictly
        /// less, or less than or equal.
        /// </summary>
        ShouldBeLessThanCollectionCount = 0x2000000000000,
        ShouldBeLessThanOrEqualCollectionCount = 0x4000000000000,
        WorkingSectionSize = 0x8000000000000,
        TargetCollection = 0x10000000000000,

        TargetObjectForSnapshot = 0x20000000000000,
        NotNullAfterMethodCall = 0x40000000000000,

        TransferTaintToRefOrOut = 0x80000000000000,
        RefOrOutTaint = 0x100000000000000,

        CookieInjectionTarget = 0x200000000000000,
        CookieInjectionValidation = 0x400000000000000,

        PossibleResourceLeak = 0x800000000000000,
        RegexValidation = 0x1000000000000000
    }
}
