using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Links two reference variables: when the variable of VariableForRelation gets its null state,
/// the dependent variable has the value it had then (for example "var a = b?.C; if (a != null)
/// b.D();"). The same annotation sits on both related values.
/// </summary>
public class ReferenceRelatedToVarAnnotation : VariableAnnotation<OriginType>, IRelationAnnotation
{
    public ReferenceVariable VariableForRelation { get; }

    public IVirtualVariable DependentVariable { get; }

    public ReferenceRelatedToVarAnnotation(ReferenceVariable variableForRelation, ReferenceVariable dependentVariable,
        SyntaxNode? relationSite)
        : base(OriginType.ReferenceToVariableRelation, relationSite, relationSite)
    {
        VariableForRelation = variableForRelation;
        DependentVariable = dependentVariable;
    }

    /// <summary>
    /// The relation applies to the variable it was made for, once its null state is the one the
    /// relation records.
    /// </summary>
    public bool IsRelevantVariableForRelation(SemanticModelAdapter model, IVirtualVariable variable) =>
        variable.GetValue() is ReferenceVirtualValue value &&
        value.ValueNullState == VariableForRelation.Value.ValueNullState &&
        SyntaxNodeUtils.AreNodesTheSameVariable(model, variable.GetNode(), VariableForRelation.GetNode());

    public override IVariableAnnotation Copy() =>
        new ReferenceRelatedToVarAnnotation(VariableForRelation, (ReferenceVariable)DependentVariable, Site);

    public override bool Equals(object? obj) =>
        base.Equals(obj) && obj is ReferenceRelatedToVarAnnotation other &&
        other.VariableForRelation.GetNode() == VariableForRelation.GetNode() &&
        other.DependentVariable.GetNode() == DependentVariable.GetNode();

    public override int GetHashCode() => base.GetHashCode();
}
