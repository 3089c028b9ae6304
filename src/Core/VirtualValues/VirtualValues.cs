/*
 * Declares the enumerations that describe tracked values and how they are used. VirtualState names
 * the conditions a value can be known to be in, such as null, empty, true or false, set or not
 * set. UtilizationEventType names the ways a value gets consumed, from dereference, division and
 * indexing to disposal, LINQ and arithmetic overflow cases. It also includes a group of members
 * tagged with AdvancedAnnotation as taint utilizations with regular transmission. XmlReaderSetting
 * names three XML reader options. The types share no state and carry no behaviour beyond their
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace BelraVex.ObmeRix.Core.VirtualValues
{
    /// <summary>
    /// Members take implicit values in declaration order, so Unknown is 0 and
    /// ObjectInitializeWithNullValue is 9; default(VirtualState) is therefore Unknown.
    /// </summary>
    public enum VirtualState
    {
        Unknown,
        Set,
        NullCondition,
        Empty,
        Null,
        True,
        False,
        NotSet,
        NullUnknown,
        ObjectInitializeWithNullValue,
        /// <summary>
        /// Undefined is an alias with the same value 0 as Unknown, so the two compare equal and
        /// switch cases on both would collide; Enum.ToString on 0 may return either name.
        /// </summary>
        Undefined = Unknown,
    }

    /// <summary>
    /// Values are positional, so inserting a member renumbers every later one, which matters
    /// wherever the number rather than the name is stored or compared.
    /// </summary>
    public enum UtilizationEventType
    {
        Dereference,
        OutOfBoundsIndex,
        Division,
        ComparedToZero,
        /// <summary>
        /// FormatPattern is the only taint-annotated member before the contiguous annotated block
        /// that runs from UsedAsSqlQuery to CookieInjectionTarget.
        /// </summary>
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        FormatPattern,
        /// <summary>
        /// RegexPattern carries no annotation, unlike ParsedByVulnerableRegex further down.
        /// </summary>
        RegexPattern,
        PositiveExpected,
        NonNegativeExpected,
        FilePathExpected,
        PotentialNullThrow,
        ExplisitCast,
        NotNullArgumentExpected,
        AwaitedOnNullOrPotentialNull,
        NegativeSizeArrayCreation,
        PotentiallyDisposed,
        UsedAfterDispose,
        EmptyCollectionException,
        IndexGreaterThanCollectionCountException,
        IndexGreaterThanOrEqualCollectionCountException,
        /// <summary>
        /// Every member from here through CookieInjectionTarget carries the same AdvancedAnnotation
        /// arguments.
        /// </summary>
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        UsedAsSqlQuery,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        PathTraversalTarget,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        XSSInjectionTarget,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        InsecureDeserializationTarget,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        UsedAsTLSProtocol,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        XMLParser,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        XMLSourceToParse,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        DataParsedViaParserVulnerableToXXE,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        DataParsedViaParserVulnerableToXEE,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        CommandInjectionTarget,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        UsedAsSessionExpirationTime,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        SSRFTarget,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        UsedForLogMessage,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        LDAPInjectionTarget,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        SensitiveDataExposed,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        XPathInjectionTarget,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        OpenRedirectTarget,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        ConfigurationAttackTarget,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        NoSQLInjectionTarget,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        ParsedByVulnerableRegex,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        ZipSlipTarget,
        [AdvancedAnnotation(AdditionalAnnotationInfo.TaintUtilization, TransmissionMode.RegularTransmission)]
        CookieInjectionTarget,
        /// <summary>
        /// From here to the end the members are unannotated again.
        /// </summary>
        InvalidSectionExceptionArgument,
        UnityObjectDereference,
        AwaitedUnityAwatableObject,
        ArithmeticOverflow,
        ArithmeticUnderflow,
        LazyLinqCallResult,
        LazyLinqExecuted,
        ModifyingCollectionDuringIteration,
        UsedAsParams,
    }

    /// <summary>
    /// Three members with implicit values 0 to 2.
    /// </summary>
    public enum XmlReaderSetting
    {
        DTDProcessing,
        MaxExternalEntitiesChars,
        XmlResolver,
    }
}
