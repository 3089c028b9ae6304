using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// A utilization event raised by an annotated argument of a call (a format string and its params,
/// for example); keeps the argument's position.
/// </summary>
public class AnnotatedArgumentAnnotation : VariableAnnotation<UtilizationEventType>
{
    public int ArgumentIndex { get; }

    public AnnotatedArgumentAnnotation(SyntaxNode originatingNode, UtilizationEventType type, SyntaxNode site,
        IVirtualValue value, int argumentIndex)
        : base(type, originatingNode, site, value)
    {
        ArgumentIndex = argumentIndex;
    }

    public override IVariableAnnotation Copy() =>
        new AnnotatedArgumentAnnotation(OriginatingNode, Type, Site, ValueAtSite, ArgumentIndex);

    public override bool Equals(object? obj) =>
        base.Equals(obj) && ((AnnotatedArgumentAnnotation)obj!).ArgumentIndex == ArgumentIndex;

    public override int GetHashCode() => base.GetHashCode();
}
