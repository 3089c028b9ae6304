using System.Collections.Generic;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Core;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Ties ref locals to the variable they refer to ("ref var r = ref x;"): all of them share one
/// value, so a write through any of them changes all. Copies of the annotation share the group.
/// </summary>
public class RelationOfRefsAnnotation : VariableAnnotation<OriginType>
{
    private sealed class Group
    {
        public readonly List<IVirtualVariable> References = [];
        public IVirtualValue? CommonValue;
    }

    private readonly Group _group;

    public IVirtualVariable TargetVariable { get; }

    public RelationOfRefsAnnotation(IVirtualVariable targetVariable, SyntaxNode site)
        : this(targetVariable, site, new Group())
    {
    }

    private RelationOfRefsAnnotation(IVirtualVariable targetVariable, SyntaxNode? site, Group group)
        : base(OriginType.RelationOfRefsAnnotation, site, site)
    {
        TargetVariable = targetVariable;
        _group = group;
    }

    public override IVariableAnnotation Copy() => new RelationOfRefsAnnotation(TargetVariable, Site, _group);

    /// <summary>
    /// Adds a ref local to the group; its value carries the relation from now on.
    /// </summary>
    public void SetReference(IVirtualVariable reference, SemanticModelAdapter model)
    {
        if (Find(_group.References, reference, model) is null)
            _group.References.Add(reference);

        if (reference.GetValue().FindAnnotation(OriginType.RelationOfRefsAnnotation) is null)
            reference.GetValue().AppendAnnotations([this]);
    }

    public void RemoveReference(IVirtualVariable reference, SemanticModelAdapter model)
    {
        if (Find(_group.References, reference, model) is { } existing)
            _group.References.Remove(existing);
    }

    /// <summary>
    /// True when the variable is still the target or a reference of this group (the relation is
    /// current for it).
    /// </summary>
    public bool ActualizeRelation(IVirtualVariable variable, SemanticModelAdapter model) =>
        IsSameVariable(TargetVariable, variable, model) || Find(_group.References, variable, model) is not null;

    public void SetCommonValue(IVirtualValue value) => _group.CommonValue = value;

    /// <summary>
    /// Gives the common value to every variable of the group found in the container.
    /// </summary>
    public void UpdateDependentVariablesIn(VirtualValuesContainer container, SemanticModelAdapter model, SyntaxNode? site) =>
        UpdateDependentVariablesIn(container.AllVariables, model, site);

    public void UpdateDependentVariablesIn(IEnumerable<IVirtualVariable> variables, SemanticModelAdapter model, SyntaxNode? site)
    {
        if (_group.CommonValue is not { } common)
            return;

        foreach (var variable in variables.ToList())
        {
            // A variable is tracked by a value of each kind (reference, string …); only the one of
            // the common value's kind takes it.
            if (variable.GetValue().GetType() != common.GetType() || ReferenceEquals(variable.GetValue(), common) ||
                !ActualizeRelation(variable, model))
                continue;

            variable.GetValue().CopyFrom(common);
            if (variable.GetValue().FindAnnotation(OriginType.RelationOfRefsAnnotation) is null)
                variable.GetValue().AppendAnnotations([this]);
        }
    }

    private static IVirtualVariable? Find(IEnumerable<IVirtualVariable> variables, IVirtualVariable pattern,
        SemanticModelAdapter model) =>
        variables.FirstOrDefault(variable => IsSameVariable(variable, pattern, model));

    private static bool IsSameVariable(IVirtualVariable first, IVirtualVariable second, SemanticModelAdapter model) =>
        ReferenceEquals(first, second) || VirtualValuesUtils.AreNodesEqual(model, first.GetNode(), second.GetNode());
}
