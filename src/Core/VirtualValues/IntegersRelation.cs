using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Marks two integer values that one declaration or assignment ties together (int b = a;): the
/// assigned value carries it with BelongsToAssignedValue set, the source value without. Two
/// values with marks of the same site on both sides are the same number, so their difference is
/// known.
/// </summary>
public class IntegersRelation : VariableAnnotation<OriginType>
{
    public bool BelongsToAssignedValue { get; set; }

    public IntegersRelation(bool belongsToAssignedValue, SyntaxNode? site)
        : base(OriginType.IntegersRelation, site, site)
    {
        BelongsToAssignedValue = belongsToAssignedValue;
    }

    public override IVariableAnnotation Copy() => new IntegersRelation(BelongsToAssignedValue, Site);

    public override bool Equals(object? obj) =>
        base.Equals(obj) && obj is IntegersRelation other && other.BelongsToAssignedValue == BelongsToAssignedValue && other.Site == Site;

    public override int GetHashCode() => base.GetHashCode();
}
