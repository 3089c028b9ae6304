/*
 * Evaluates a `??` expression, adding the results of GetCoalesceOperationVariables first. When
 * that yields nothing, the left has reference variables and the right is of a jump kind, the left
 * operand gets a value built with the false flag and a Throw contract. When every right reference
 * variable is known non-null, the whole node gets a value with an Explicit contract.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues {
  public partial class VirtualValuesEvaluator {
    private void CoalesceExpressionBinaryExpression(BinaryExpressionSyntax node, List<IVirtualVariable> resultVariables, List<IVirtualVariable> leftVariables, List<IVirtualVariable> rightVariables, bool isNegated) {
      resultVariables.AddRange(GetCoalesceOperationVariables(node, node.Left, leftVariables, node.Right, rightVariables));
      List<ReferenceVariable> leftRefVariables = leftVariables.OfType<ReferenceVariable>().ToList();
      if (node.Right.SkipParenthesize().Kind().IsJumpKind(VirtualValuesUtils.JumpKind.AllJumps) && leftRefVariables.Any() && !resultVariables.Any()) {
        ReferenceVariable rightVariable = new(node.Left, null, new ReferenceVirtualValue(false, node.Right.SkipParenthesize(), ContractType.Throw));
        // Only at the evaluation root does this value go straight into the results; elsewhere it
        // is appended to ThrowVariables under this node, after any earlier entries.
        if (Root == node) {
          resultVariables.Add(rightVariable);
          return;
        }
        if (ThrowVariables.ContainsKey(node)) {
          ThrowVariables[node].Add(rightVariable);
        } else {
          ThrowVariables.Add(node, new List<IVirtualVariable> { rightVariable });
        }
        return;
      }
      IEnumerable<ReferenceVariable> rightRefVariables = rightVariables.OfType<ReferenceVariable>();
      if (rightRefVariables.Any() && rightRefVariables.All(var => var.Value.IsNull == false)) {
        resultVariables.Add(new ReferenceVariable(node, null, new ReferenceVirtualValue(false, node.Right, ContractType.Explicit)));
      }
    }
  }
}
