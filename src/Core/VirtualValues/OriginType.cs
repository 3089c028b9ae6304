/*
 * Kinds of origin that an annotation on a virtual value can record. Most members carry an
 * AdvancedAnnotation attribute, which sets the merge mode, extra null-state flags and the
 * transmission mode in various combinations. Members such as Undefined and HasToBeUsed have no
 * attribute. Values are implicit and count up from 0, so inserting a member shifts the number of
 * every later one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace BelraVex.ObmeRix.Core.VirtualValues;

public enum OriginType {
    Undefined,
    
    [AdvancedAnnotation(AnnotationMergeMode.AlwaysUnion, TransmissionMode.RegularTransmission)]
    Parameter,
    
    [AdvancedAnnotation(AnnotationMergeMode.AlwaysUnion, TransmissionMode.RegularTransmission)]
    Invocation,
    
    WeakReferenceTarget,
    
    HasToBeUsed,
    
    /// <summary>
    /// No merge mode is passed here, only both null-state-dependent flags (2 | 4 = 6) with regular
    /// transmission.
    /// </summary>
    [AdvancedAnnotation(
        AdditionalAnnotationInfo.NullStateDependentOrMerge | AdditionalAnnotationInfo.NullStateDependentAndMerge,
        TransmissionMode.RegularTransmission)]
    DefaultNullValue,
    
    /// <summary>
    /// This is the only member using ExtendedTransmission. It also combines AlwaysUnion with both
    /// null-state flags.
    /// </summary>
    [AdvancedAnnotation(AnnotationMergeMode.AlwaysUnion,
        AdditionalAnnotationInfo.NullStateDependentOrMerge | AdditionalAnnotationInfo.NullStateDependentAndMerge,
        TransmissionMode.ExtendedTransmission)]
    AsCast,
    
    /// <summary>
    /// The parameterless form leaves merge and transmission to the attribute's own defaults.
    /// </summary>
    [AdvancedAnnotation]
    TaintedObject,
    
    /// <summary>
    /// The merge flags combine AlwaysUnion and MergeWithUnknown: 2 | 8 = 10.
    /// </summary>
    [AdvancedAnnotation(AnnotationMergeMode.AlwaysUnion | AnnotationMergeMode.MergeWithUnknown, TransmissionMode.RegularTransmission)]
	BoolToVariableRelation,
    
    [AdvancedAnnotation(AnnotationMergeMode.AlwaysUnion | AnnotationMergeMode.MergeWithUnknown,
        TransmissionMode.RegularTransmission)]
    AssignedValToConditionRelation,
    
    /// <summary>
    /// This has the same merge flags as the neighbouring relations, but it uses WithoutTransmission
    /// instead of regular transmission.
    /// </summary>
    [AdvancedAnnotation(AnnotationMergeMode.AlwaysUnion | AnnotationMergeMode.MergeWithUnknown,
        TransmissionMode.WithoutTransmission)]
    RelationOfRefsAnnotation,
    
    [AdvancedAnnotation(AnnotationMergeMode.AlwaysUnion | AnnotationMergeMode.MergeWithUnknown, TransmissionMode.RegularTransmission)]
    ReferenceToVariableRelation,
    
    [AdvancedAnnotation] 
    SensitiveData,
    
    [AdvancedAnnotation(AnnotationMergeMode.AlwaysUnion | AnnotationMergeMode.MergeWithUnknown, TransmissionMode.RegularTransmission)]
    NotDisposed,
    
    HasBeenReset,
    
    [AdvancedAnnotation]
    VulnerableRegexPattern,
    
    [AdvancedAnnotation]
    FilePath,
    
    [AdvancedAnnotation(AnnotationMergeMode.AlwaysUnion | AnnotationMergeMode.MergeWithUnknown, AdditionalAnnotationInfo.NullStateDependentOrMerge, TransmissionMode.RegularTransmission)]
    NullSuppressed,
    
    [AdvancedAnnotation]
    ConcatenationWithoutSeparator,
    
    /// <summary>
    /// MergeWithUnknown is set alone here, without AlwaysUnion.
    /// </summary>
    [AdvancedAnnotation(AnnotationMergeMode.MergeWithUnknown, TransmissionMode.RegularTransmission)]
    Value,
    
    CollectionReferenceTransfered,
    
    /// <summary>
    /// AnnotationMergeMode.None is 0, not Default (1), so no merge flag is set, and nothing is
    /// transmitted.
    /// </summary>
    [AdvancedAnnotation(AnnotationMergeMode.None, TransmissionMode.WithoutTransmission)]
    UnityObjectDestroyAnnotation,
        
    [AdvancedAnnotation(AnnotationMergeMode.AlwaysUnion, TransmissionMode.RegularTransmission)]
    StringToByteArray,
        
    IntegersRelation,

    /// <summary>
    /// An alias that shares SensitiveData's value, 12, so comparisons and switch cases treat the
    /// two as the same member.
    /// </summary>
    SensitiveDataSource = SensitiveData
}
