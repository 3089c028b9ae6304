using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// One entry of the processor's stack of conditions: the condition of an if or switch, the
/// block it guards, the variables the condition reads and the variables the block assigns again.
/// </summary>
public class AssignedValToConditionRelationData
{
    public SyntaxNode ConditionNode { get; set; }

    public SyntaxNode BlockNode { get; set; }

    public IEnumerable<IVirtualVariable> ConditionVariables { get; set; } = new List<IVirtualVariable>();

    public List<IVirtualVariable> ReassignedVariables { get; set; } = new List<IVirtualVariable>();

    /// <summary>
    /// False when the condition gives no new relations, so none are made for its block.
    /// </summary>
    public bool NeedToCreateNewRelations { get; set; }
}
