using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Whether a Unity object held by a value has been (or may have been) destroyed, and where that
/// became known (OriginatingNode). A value keeps one; a later destroy updates it in place.
/// </summary>
public class UnityObjectDestroyStateAnnotation : VariableAnnotation<OriginType>
{
    public UnityObjectDestroyState State { get; private set; }

    public UnityDestroyStateSourceType SourceType { get; private set; }

    public UnityObjectDestroyStateAnnotation(SyntaxNode source, UnityObjectDestroyState state,
        UnityDestroyStateSourceType sourceType)
        : base(OriginType.UnityObjectDestroyAnnotation, source, source)
    {
        State = state;
        SourceType = sourceType;
    }

    public void Update(UnityObjectDestroyState state, SyntaxNode source, UnityDestroyStateSourceType sourceType)
    {
        State = state;
        OriginatingNode = source;
        Site = source;
        SourceType = sourceType;
    }

    public override IVariableAnnotation Copy() => new UnityObjectDestroyStateAnnotation(OriginatingNode!, State, SourceType);

    public override bool Equals(object? obj) =>
        base.Equals(obj) && obj is UnityObjectDestroyStateAnnotation other && other.State == State &&
        other.SourceType == SourceType;

    public override int GetHashCode() => base.GetHashCode();
}
