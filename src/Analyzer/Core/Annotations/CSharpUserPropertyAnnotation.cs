/*
 * Property annotation that records the Roslyn Project it belongs to. It passes null for both
 * minValue and maxValue, so a user property annotation never carries a value range.
 */
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations;

public class CSharpUserPropertyAnnotation : CSharpPropertyAnnotation
{
    public Project Project { get; private set; }

    public CSharpUserPropertyAnnotation(
        Project project,
        CSharpPropertyTypeAnnotation? typeProperty,
        PropertyFlags annotation,
        string? namespaceName,
        string? className,
        string? propertyName
        ) : base(
            typeProperty,
            annotation,
            namespaceName,
            className,
            propertyName,
            minValue: null,
            maxValue: null
            )
    {
        Project = project;
    }
}
