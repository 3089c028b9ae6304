using System;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Put on an OriginType or UtilizationEventType member: how annotations of that kind merge, what
/// else they mean and whether they pass from one value to another.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class AdvancedAnnotationAttribute : Attribute
{
    public AnnotationMergeMode MergeMode { get; } = AnnotationMergeMode.Default;

    public AdditionalAnnotationInfo AdditionalInformation { get; } = AdditionalAnnotationInfo.None;

    /// <summary>
    /// A bare attribute (taint, sensitive data, file paths ...) passes on to values derived from
    /// the one carrying it, such as a concatenation; the other kinds name their mode.
    /// </summary>
    public TransmissionMode TransmissionMode { get; } = TransmissionMode.ExtendedTransmission;

    public AdvancedAnnotationAttribute()
    {
    }

    public AdvancedAnnotationAttribute(AnnotationMergeMode mergeMode, TransmissionMode transmissionMode)
    {
        MergeMode = mergeMode;
        TransmissionMode = transmissionMode;
    }

    public AdvancedAnnotationAttribute(AdditionalAnnotationInfo additionalInformation, TransmissionMode transmissionMode)
    {
        AdditionalInformation = additionalInformation;
        TransmissionMode = transmissionMode;
    }

    public AdvancedAnnotationAttribute(AnnotationMergeMode mergeMode, AdditionalAnnotationInfo additionalInformation,
        TransmissionMode transmissionMode)
    {
        MergeMode = mergeMode;
        AdditionalInformation = additionalInformation;
        TransmissionMode = transmissionMode;
    }
}
