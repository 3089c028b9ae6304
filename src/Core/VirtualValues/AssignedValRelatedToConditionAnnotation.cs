using System.Collections.Generic;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Records, on a variable after a conditional block, the value the block assigned to it together
/// with the condition that guarded the block ("if (a > 0) x = null;"): a later check of the same
/// condition tells whether the assignment happened. Site is the assignment's contract expression.
/// </summary>
public class AssignedValRelatedToConditionAnnotation : VariableAnnotation<OriginType>
{
    /// <summary>
    /// The condition's variables with the values they had inside the block.
    /// </summary>
    public List<IVirtualVariable> VariablesFromCondition { get; }

    /// <summary>
    /// The value assigned in the block.
    /// </summary>
    public IVirtualValue Value { get; }

    public SyntaxNode ConditionNode { get; }

    public SyntaxNode BlockNode { get; }

    /// <summary>
    /// The block assigned the variable a new value (rather than only narrowing it).
    /// </summary>
    public bool IsReassigned { get; }

    public AssignedValRelatedToConditionAnnotation(IEnumerable<IVirtualVariable> variablesFromCondition, IVirtualValue value,
        SyntaxNode conditionNode, SyntaxNode blockNode, bool isReassigned, SyntaxNode? site)
        : base(OriginType.AssignedValToConditionRelation, site, site)
    {
        VariablesFromCondition = variablesFromCondition.ToList();
        Value = value;
        ConditionNode = conditionNode;
        BlockNode = blockNode;
        IsReassigned = isReassigned;
    }

    public override IVariableAnnotation Copy() =>
        new AssignedValRelatedToConditionAnnotation(VariablesFromCondition, Value, ConditionNode, BlockNode, IsReassigned, Site);

    public override bool Equals(object? obj) =>
        base.Equals(obj) && obj is AssignedValRelatedToConditionAnnotation other &&
        other.ConditionNode == ConditionNode && other.BlockNode == BlockNode;

    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// No value is possible: an empty state, or an integer without ranges.
    /// </summary>
    public static bool IsEmptyValue(IVirtualValue value) =>
        value.State == VirtualState.Empty || value is IntegerVirtualValue integerValue && integerValue.GetRanges().Count == 0;

    public static bool IsUnknownValue(IVirtualValue value) => value.State == VirtualState.Unknown;

    /// <summary>
    /// The variable of the same kind on the same node: a string, for one, has both a reference and
    /// a string variable, and only values of one kind can be AND-ed.
    /// </summary>
    public static IVirtualVariable? FindVariable(SemanticModelAdapter model, IEnumerable<IVirtualVariable> variables,
        IVirtualVariable pattern) =>
        variables.FirstOrDefault(variable => variable.GetType() == pattern.GetType() &&
                                             SyntaxNodeUtils.AreNodesTheSameVariable(model, variable.GetNode(), pattern.GetNode()));

    /// <summary>
    /// The current condition's variable for a variable of the relation's condition. It is the
    /// same variable object while the analysis is still inside the relation's own branch.
    /// </summary>
    public static IVirtualVariable? FindRelVariableInCondition(SemanticModelAdapter model,
        IEnumerable<IVirtualVariable> conditionVariables, IVirtualVariable relationVariable, out bool isBranchContext)
    {
        var variable = FindVariable(model, conditionVariables, relationVariable);
        isBranchContext = variable is not null && ReferenceEquals(variable, relationVariable);
        return variable;
    }

    /// <summary>
    /// The current value lies within the value the relation's condition had: the condition holds.
    /// </summary>
    public static bool ValuesIsRelevant(IVirtualValue currentValue, IVirtualValue relationValue) =>
        !IsEmptyValue(currentValue) && currentValue.AndOperator(relationValue).PreciseEquals(currentValue);
}
