using System.Collections.Generic;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// The origin annotations of one kind taken from a value, moved to another value together.
/// </summary>
public class AnnotationsGroup
{
    public OriginType AnnotationsType { get; }

    public List<VariableAnnotation<OriginType>> Annotations { get; }

    public AnnotationsGroup(OriginType annotationsType, List<VariableAnnotation<OriginType>> annotations)
    {
        AnnotationsType = annotationsType;
        Annotations = annotations;
    }
}
