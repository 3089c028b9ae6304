using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Marks a value as tainted at a site, with the kinds of sanitization it has passed since.
/// </summary>
public class TaintAnnotation : VariableAnnotation<OriginType>
{
    /// <summary>
    /// Changed in place by Sanitize, so it is compared by Equals but kept out of the hash code.
    /// </summary>
    public SanitizationType SanitizationType { get; private set; }

    public TaintAnnotation(SyntaxNode site, SanitizationType sanitizationType = SanitizationType.None)
        : base(OriginType.TaintedObject, site, site)
    {
        SanitizationType = sanitizationType;
    }

    /// <summary>
    /// True when any bit of the given kind has been sanitized.
    /// </summary>
    public bool IsSanitized(SanitizationType sanitizationType) => (SanitizationType & sanitizationType) != 0;

    public void Sanitize(SanitizationType sanitizationType) => SanitizationType |= sanitizationType;

    public override IVariableAnnotation Copy() => new TaintAnnotation(Site, SanitizationType);

    public override bool Equals(object? obj) =>
        base.Equals(obj) && ((TaintAnnotation)obj!).SanitizationType == SanitizationType;

    public override int GetHashCode() => base.GetHashCode();
}
