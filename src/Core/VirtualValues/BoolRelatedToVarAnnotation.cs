using BelraVex.ObmeRix.Analyzer.Core;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Links a bool to a reference variable: when the bool is known to be ConditionValue, the
/// dependent variable has the value it had on that branch (for example "var ok = x != null; if
/// (ok) x.Foo();"). The same annotation sits on the bool and on the reference value.
/// </summary>
public class BoolRelatedToVarAnnotation : VariableAnnotation<OriginType>, IRelationAnnotation
{
    public bool ConditionValue { get; }

    public IVirtualVariable DependentVariable { get; }

    public BoolRelatedToVarAnnotation(bool conditionValue, IVirtualVariable variableWithCorrespondingValue,
        SyntaxNode? relationSite)
        : base(OriginType.BoolToVariableRelation, relationSite, relationSite)
    {
        ConditionValue = conditionValue;
        DependentVariable = variableWithCorrespondingValue;
    }

    /// <summary>
    /// The relation applies once the bool is known to hold its condition value.
    /// </summary>
    public bool IsRelevantVariableForRelation(SemanticModelAdapter model, IVirtualVariable variable) =>
        variable.GetValue() is BooleanVirtualValue { State: VirtualState.Set } value && value.Value == ConditionValue;

    public override IVariableAnnotation Copy() => new BoolRelatedToVarAnnotation(ConditionValue, DependentVariable, Site);

    public override bool Equals(object? obj) =>
        base.Equals(obj) && obj is BoolRelatedToVarAnnotation other && other.ConditionValue == ConditionValue &&
        other.DependentVariable.GetNode() == DependentVariable.GetNode();

    public override int GetHashCode() => base.GetHashCode();
}
