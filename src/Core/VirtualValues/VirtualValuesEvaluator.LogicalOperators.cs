/*
 * Combines the operand variables of `&&` and `||` into results for the whole expression. Both
 * methods copy the incoming lists and run ProcessBooleanMethodsIndicatingCount,
 * SubstituteCountVariables and ProcessSpecialBooleanCase on them. They then skip constants and
 * match left and right variables that refer to the same node. A matched pair of the same non-dummy
 * type is merged with AndOperator or OrOperator. Unmatched variables pass through for `&&` and
 * fall back to default values for `||`, while SetIntermediateVariables records each node's
 * left-side values in IntermediateValues.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues {
  public partial class VirtualValuesEvaluator: CSharpSyntaxWalker {
    /// <summary>
    /// Stores a variable under parentExpression in IntermediateValues, replacing any entry for the
    /// same node, and does nothing for default values. With inverValue it stores the complement: a
    /// default value of the same kind with the variable's value excluded, so a value of 3 becomes
    /// one excluding 3.
    /// </summary>
    private void SetIntermediateVariables(IVirtualVariable varForIntermediate, ExpressionSyntax parentExpression, bool inverValue) {
      if (!varForIntermediate.GetValue().IsDefault) {
        List<IVirtualVariable> variables = IntermediateValues.GetOrAdd(parentExpression, key => new());
        _ = variables.RemoveAll(@var => VirtualValuesUtils.AreNodesEqual(Model, @var.GetNode(), varForIntermediate.GetNode()));
        if (inverValue) {
          IVirtualValue newVal = VirtualValuesFactory.CreateDefaultVirtualValue<IVirtualValue>(varForIntermediate.GetValue());
          newVal.ExcludeConstant(varForIntermediate.GetValue(), true);
          variables.Add(VirtualValuesFactory.CreateVirtualVariable<IVirtualVariable, IVirtualValue>(newVal, varForIntermediate.GetNode(), varForIntermediate.GetOwner()));
        } else {
          variables.Add(varForIntermediate.Clone());
        }
      }
    }

    private void LogicalAndExpressionBinaryExpression(BinaryExpressionSyntax node, List<IVirtualVariable> listVirtualVariables, List<IVirtualVariable> leftValues, List<IVirtualVariable> rightValues) {
      // Copies keep list changes made by the preprocessing below out of the caller's lists.
      leftValues = leftValues.ToList();
      rightValues = rightValues.ToList();
      ProcessBooleanMethodsIndicatingCount(node.Left, leftValues);
      SubstituteCountVariables(Model, leftValues);
      ProcessBooleanMethodsIndicatingCount(node.Right, rightValues);
      SubstituteCountVariables(Model, rightValues);
      List<IVirtualVariable> leftVariables = ProcessSpecialBooleanCase(node.Left, leftValues);
      List<IVirtualVariable> rightVariables = ProcessSpecialBooleanCase(node.Right, rightValues);
      List<IVirtualVariable> processedLeftVariables = new(4);
      List<IVirtualVariable> processedRightVariables = new(4);
      foreach (IVirtualVariable leftVariable in leftVariables) {
        ResetIfChanged(node.Right, leftVariable);
      }
      // Every non-constant left variable is tried against every non-constant right variable on the
      // same node; only a same-typed, non-dummy pair is merged and marked processed. For left
      // [x:int, y:ref] and right [x:int], x gets one AndOperator result and y passes through
      // below.
      for (int i = 0; i < leftVariables.Count; ++i) {
        if (leftVariables[i].GetIsConstant()) {
          continue;
        }
        IVirtualVariable leftVariable = leftVariables[i];
        for (int j = 0; j < rightVariables.Count; ++j) {
          if (rightVariables[j].GetIsConstant()) {
            continue;
          }
          IVirtualVariable rightVariable = rightVariables[j];
          if (!VirtualValuesUtils.AreNodesEqual(Model, leftVariable.GetNode(), rightVariable.GetNode())) {
            continue;
          }
          bool typesEqualsAndNotDummy = false;
          if (leftVariable.GetType() == rightVariable.GetType() && leftVariable is not DummyVariable) {
            IVirtualVariable and = VirtualValuesFactory.CreateVirtualVariable<IVirtualVariable, IVirtualValue>(leftVariable, leftVariable.GetValue().AndOperator(rightVariable.GetValue()));
            and.GetValue().SetContract(GetContractExpression(null), ContractType.Expression);
            listVirtualVariables.Add(and);
            typesEqualsAndNotDummy = true;
          }
          if (typesEqualsAndNotDummy) {
            processedLeftVariables.Add(leftVariable);
            processedRightVariables.Add(rightVariable);
          }
        }
      }
      for (int i = 0; i < leftVariables.Count; ++i) {
        if (leftVariables[i].GetIsConstant()) {
          continue;
        }
        IVirtualVariable leftVariable = leftVariables[i];
        if (VirtualValuesUtils.FindVirtualVariable(Model, processedLeftVariables, leftVariable) == null) {
          // Unmatched left variables keep their value as is, since under `&&` the left operand
          // holds whenever the whole expression is true.
          listVirtualVariables.Add(leftVariable.Clone(true));
        }
        SetIntermediateVariables(leftVariable, node, false);
      }
      // Right-side variables with no combined pair keep their own value. Intermediates for the
      // whole node come from the left side, since the right operand runs only when it was true.
      for (int i = 0; i < rightVariables.Count; ++i) {
        if (rightVariables[i].GetIsConstant()) {
          continue;
        }
        IVirtualVariable rightVariable = rightVariables[i];
        IVirtualVariable? processedRightVariable = VirtualValuesUtils.FindVirtualVariable(Model, processedRightVariables, rightVariable);
        if (processedRightVariable == null) {
          listVirtualVariables.Add(rightVariable.Clone(true));
        }
      }
    }

    private void LogicalOrExpressionBinaryExpression(BinaryExpressionSyntax node, List<IVirtualVariable> listVirtualVariables, List<IVirtualVariable> leftVariables, List<IVirtualVariable> rightVariables) {
      leftVariables = leftVariables.ToList();
      rightVariables = rightVariables.ToList();

      ProcessBooleanMethodsIndicatingCount(node.Left, leftVariables);
      SubstituteCountVariables(Model, leftVariables);
      ProcessBooleanMethodsIndicatingCount(node.Right, rightVariables);
      SubstituteCountVariables(Model, rightVariables);

      List<IVirtualVariable> convertedLeftVariables = ProcessSpecialBooleanCase(node.Left, leftVariables);
      List<IVirtualVariable> convertedRightVariables = ProcessSpecialBooleanCase(node.Right, rightVariables);
      List<IVirtualVariable> leftProcessedVariables = new(4);
      List<IVirtualVariable> rightProcessedVariables = new(4);

      for (int i = 0; i < convertedLeftVariables.Count; ++i) {
        if (leftVariables[i].GetIsConstant()) {
          continue;
        }

        IVirtualVariable leftVariable = convertedLeftVariables[i];
        for (int j = 0; j < convertedRightVariables.Count; ++j) {
          if (rightVariables[j].GetIsConstant()) {
            continue;
          }

          IVirtualVariable rightVariable = convertedRightVariables[j];
          if (VirtualValuesUtils.AreNodesEqual(Model, leftVariable.GetNode(), rightVariable.GetNode())) {
            if ((leftVariable.GetType() == rightVariable.GetType()) && (leftVariable is not DummyVariable)) {
              IVirtualVariable or = VirtualValuesFactory.CreateVirtualVariable<IVirtualVariable, IVirtualValue>(leftVariable, leftVariable.GetValue().OrOperator(rightVariable.GetValue()));
              listVirtualVariables.Add(or);
            }
            // Unlike `&&`, any pair on the same node is marked processed even when types differ or
            // one is a dummy, so such variables get neither a merged value nor the default
            // fallback below.
            leftProcessedVariables.Add(leftVariable);
            rightProcessedVariables.Add(rightVariable);
          }
        }
      }

      for (int i = 0; i < convertedLeftVariables.Count; ++i) {
        if (leftVariables[i].GetIsConstant()) {
          continue;
        }

        IVirtualVariable leftVariable = convertedLeftVariables[i];

        IVirtualVariable? processedVariable = VirtualValuesUtils.FindVirtualVariable(Model, leftProcessedVariables, leftVariable);

        IVirtualVariable varForIntermediate;
        // An unmatched left may be false when `||` holds through the right side, so it gets a
        // default value that keeps only Assigned, the contract, taint annotations, the Unity
        // destroy state and value-origin annotations.
        if (processedVariable == null) {
          IVirtualVariable newVariable = leftVariable.CloneWithDefaultValue();
          IVirtualValue variableValue = leftVariable.GetValue();
          newVariable.GetValue().Assigned |= variableValue.Assigned;
          newVariable.GetValue().SetContract(variableValue.ContractExpression, variableValue.ContractType);
          if (variableValue is ReferenceVirtualValue refVirVal && newVariable.GetValue() is ReferenceVirtualValue newRefVirVal) {
            newRefVirVal.AppendTaintAnnotations(refVirVal.Annotations.OfType<TaintAnnotation>());
          }
          if (leftVariable is ReferenceVariable refVar) {
            UnityObjectDestroyState destroyState = refVar.Value.GetUnityObjDestroyState(out SyntaxNode destroymentExpr, out UnityDestroyStateSourceType destroyStateSource);
            (newVariable as ReferenceVariable).Value.SetUnityObjDestroyState(destroyState, destroymentExpr, destroyStateSource);
          }
          newVariable.GetValue().AppendAnnotations(leftVariable.GetValue().FindAnnotations(OriginType.Value, null));
          listVirtualVariables.Add(newVariable);
          varForIntermediate = leftVariable;
        } else {
          varForIntermediate = processedVariable;
        }

        // Stored inverted because the right operand of `||` runs only when the left was false; a
        // matched variable uses its entry from the processed list.
        SetIntermediateVariables(varForIntermediate, node, true);
      }

      for (int i = 0; i < convertedRightVariables.Count; ++i) {
        if (rightVariables[i].GetIsConstant()) {
          continue;
        }

        IVirtualVariable rightVariable = convertedRightVariables[i];

        IVirtualVariable? rightProcessedVariable = VirtualValuesUtils.FindVirtualVariable(Model, rightProcessedVariables, rightVariable);
        // Unmatched right variables get the same default fallback, without the taint annotations.
        if (rightProcessedVariable == null) {
          IVirtualVariable newVariable = rightVariable.CloneWithDefaultValue();
          if (rightVariable is ReferenceVariable refVar) {
            UnityObjectDestroyState destroyState = refVar.Value.GetUnityObjDestroyState(out SyntaxNode destroymentExpr, out UnityDestroyStateSourceType destroyStateSource);
            (newVariable as ReferenceVariable).Value.SetUnityObjDestroyState(destroyState, destroymentExpr, destroyStateSource);
          }
          newVariable.GetValue().AppendAnnotations(rightVariable.GetValue().FindAnnotations(OriginType.Value, null));
          newVariable.GetValue().Assigned |= rightVariable.GetValue().Assigned;
          newVariable.GetValue().SetContract(rightVariable.GetValue().ContractExpression, rightVariable.GetValue().ContractType);
          listVirtualVariables.Add(newVariable);
        }
      }

      // `false || e` has the value of e, so when the left is a single set constant false, the
      // right variables are also added unchanged.
      if (leftVariables.Count == 1 && leftVariables.First() is BooleanVariable { Value.State: VirtualState.Set, Value.Value: false }) {
        listVirtualVariables.AddRange(rightVariables);
      }
    }
  }
}
