/*
 * Narrows the virtual values of the operands of a `!=` comparison and computes `&` on integer
 * values, appending every result to a list the caller supplies.
 * NotEqualsExpressionBinaryExpression tries its cases in order. First come two reference operands,
 * where each side's value excludes the other's and `as` operands go on to
 * ProcessAsExpressionNotEquals. Next is one reference operand that is a nullable `HasValue`
 * compared with a bool literal. Last come boolean, integer or string pairs, after null constants
 * are converted to the other side's type. BitwiseAndExpression pairs its two input lists by index.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues {
  public partial class VirtualValuesEvaluator {
    /// <summary>
    /// Returns without adding anything when either operand is a complex boolean expression. Each
    /// result keeps the node, owner and constant flag of the operand it narrows, so it stands for
    /// that operand's value whenever the `!=` holds.
    /// </summary>
    private void NotEqualsExpressionBinaryExpression(BinaryExpressionSyntax node, List<IVirtualVariable> resultVariables, IVirtualVariable leftVariable, IVirtualVariable rightVariable) {
      if (IsComplexBooleanExpression(node.Left) || IsComplexBooleanExpression(node.Right)) {
        return;
      }
      // An operand is narrowed only when the other operand is not complex, because the other
      // operand's value is what gets excluded; with only the right side complex, just the right
      // variable gets a result.
      bool leftIsComplexExpression = IsComplexExpression(node.Left);
      bool rightIsComplexExpression = IsComplexExpression(node.Right);
      if (leftVariable is ReferenceVariable refVarLeft && rightVariable is ReferenceVariable refVarRight) {
        if (!rightIsComplexExpression) {
          // The clone takes the exclusion, so the left variable's own value, which later steps
          // still read, stays as it was.
          ReferenceVirtualValue newValue = refVarLeft.Value.Clone();
          newValue.ExcludeConstant(refVarRight.Value, GetContractExpression(), ContractType.Expression, true);
          // A null-conditional left compared with a set right value drops the excluded clone. A
          // right known to be null gives a value built with the false flag and this expression's
          // contract. A right known to be non-null gives a NullCondition value with unknown null
          // state. An unknown IsNull keeps the clone. In every case the count becomes both counts
          // combined with `&`.
          if (refVarLeft.Value.State == VirtualState.NullCondition && refVarRight.Value.State == VirtualState.Set) {
            if (refVarRight.Value.IsNull == true) {
              newValue = new ReferenceVirtualValue(false, GetContractExpression(), ContractType.Expression, refVarLeft.Value.Annotations);
            } else if (refVarRight.Value.IsNull == false) {
              newValue = new ReferenceVirtualValue(VirtualState.NullCondition, NullState.Unknown, null, ContractType.Explicit, refVarLeft.Value.Annotations);
            }
            newValue.Count.CopyFrom(refVarLeft.Value.Count & refVarRight.Value.Count);
          }
          // For a Unity engine object, comparing with null resets the destroy state to
          // UnknownOrNotDestroyed with no source, while comparing with a non-null value carries
          // over the left's own destroy state; an unknown IsNull leaves the cloned state.
          if (UnityUtils.IsUnityEngineObject(refVarLeft.Node, Model)) {
            if (refVarRight.Value.IsNull == true) {
              newValue.SetUnityObjDestroyState(UnityObjectDestroyState.UnknownOrNotDestroyed, null, UnityDestroyStateSourceType.Unknown);
            } else if (refVarRight.Value.IsNull == false) {
              UnityObjectDestroyState destroyState = refVarLeft.Value.GetUnityObjDestroyState(out SyntaxNode destroymentExpr, out UnityDestroyStateSourceType destroyStateSource);
              newValue.SetUnityObjDestroyState(destroyState, destroymentExpr, destroyStateSource);
            }
          }
          resultVariables.Add(new ReferenceVariable(refVarLeft.Node, refVarLeft.Owner, newValue, refVarLeft.IsConstant));
        }
        // Same steps with the roles swapped, so two simple reference operands yield one result
        // each.
        if (!leftIsComplexExpression) {
          ReferenceVirtualValue newValue = refVarRight.Value.Clone();
          newValue.ExcludeConstant(refVarLeft.Value, GetContractExpression(), ContractType.Expression, true);
          if (refVarRight.Value.State == VirtualState.NullCondition && refVarLeft.Value.State == VirtualState.Set) {
            if (refVarLeft.Value.IsNull == true) {
              newValue = new ReferenceVirtualValue(false, GetContractExpression(), ContractType.Expression, refVarRight.Value.Annotations);
            } else if (refVarLeft.Value.IsNull == false) {
              newValue = new ReferenceVirtualValue(VirtualState.NullCondition, NullState.Unknown, null, ContractType.Explicit, refVarRight.Value.Annotations);
            }
            newValue.Count.CopyFrom(refVarRight.Value.Count & refVarLeft.Value.Count);
          }

          if (UnityUtils.IsUnityEngineObject(refVarRight.Node, Model)) {
            if (refVarLeft.Value.IsNull == true) {
              newValue.SetUnityObjDestroyState(UnityObjectDestroyState.UnknownOrNotDestroyed, null, UnityDestroyStateSourceType.Unknown);
            } else if (refVarLeft.Value.IsNull == false) {
              UnityObjectDestroyState destroyState = refVarRight.Value.GetUnityObjDestroyState(out SyntaxNode destroymentExpr, out UnityDestroyStateSourceType destroyStateSource);
              newValue.SetUnityObjDestroyState(destroyState, destroymentExpr, destroyStateSource);
            }
          }
          resultVariables.Add(new ReferenceVariable(refVarRight.Node, refVarRight.Owner, newValue, refVarRight.IsConstant));
        }

        // Runs for any reference pair, narrowed or not; the return keeps reference operands out of
        // the typed branches below.
        ProcessAsExpressionNotEquals(node, resultVariables, refVarLeft, refVarRight, false);
        return;
      } else if (leftVariable is ReferenceVariable refVar1) {
        ReferenceVirtualValue val = null;
        // `x.HasValue != true` yields a value built with true and `x.HasValue != false` one built
        // with false, both keeping the operand's count; any other right side leaves val null and
        // control falls through.
        if (node.Left is MemberAccessExpressionSyntax memberAccess && TypeUtils.IsNullableMember(Model, memberAccess, "HasValue")) {
          if (node.Right.Kind() is SyntaxKind.TrueLiteralExpression) {
            val = new ReferenceVirtualValue(true, GetContractExpression(), ContractType.Expression);
            val.Count.CopyFrom(refVar1.Value.Count);
          }
          if (node.Right.Kind() is SyntaxKind.FalseLiteralExpression) {
            val = new ReferenceVirtualValue(false, GetContractExpression(), ContractType.Expression);
            val.Count.CopyFrom(refVar1.Value.Count);
          }
        }
        if (val != null) {
          resultVariables.Add(new ReferenceVariable(refVar1.Node, refVar1.Owner, val, refVar1.IsConstant));
          return;
        }
      } else if (rightVariable is ReferenceVariable refVar2) {
        ReferenceVirtualValue val = null;
        if (node.Right is MemberAccessExpressionSyntax memberAccess && TypeUtils.IsNullableMember(Model, memberAccess, "HasValue")) {
          if (node.Left.Kind() is SyntaxKind.TrueLiteralExpression) {
            val = new ReferenceVirtualValue(true, GetContractExpression(), ContractType.Expression);
            val.Count.CopyFrom(refVar2.Value.Count);
          }
          if (node.Left.Kind() is SyntaxKind.FalseLiteralExpression) {
            val = new ReferenceVirtualValue(false, GetContractExpression(), ContractType.Expression);
            val.Count.CopyFrom(refVar2.Value.Count);
          }
        }
        if (val != null) {
          resultVariables.Add(new ReferenceVariable(refVar2.Node, refVar2.Owner, val, refVar2.IsConstant));
          return;
        }
      }

      if (leftIsComplexExpression || rightIsComplexExpression) {
        return;
      }

      // Lets a null constant pair with a typed variable on the other side; the left is converted
      // first, so the right is converted to the left's possibly new type.
      if (leftVariable != null && rightVariable != null) {
        leftVariable = TryConvertNullConstant(leftVariable, rightVariable.GetType());
        rightVariable = TryConvertNullConstant(rightVariable, leftVariable.GetType());
      }

      // Each side's clone excludes the other side's value as read from its variable, so for `b !=
      // true`, b's copy excludes true.
      if (leftVariable is BooleanVariable boolVarLeft && rightVariable is BooleanVariable boolVarRight) {
        BooleanVirtualValue bVarLeft = boolVarLeft.Value.Clone();
        BooleanVirtualValue bVarRight = boolVarRight.Value.Clone();

        bVarLeft.ExcludeConstant(boolVarRight.Value, true);
        bVarRight.ExcludeConstant(boolVarLeft.Value, true);

        bVarLeft.SetContract(GetContractExpression(bVarLeft), ContractType.Expression);
        bVarRight.SetContract(GetContractExpression(bVarRight), ContractType.Expression);

        resultVariables.Add(new BooleanVariable(boolVarLeft.Node, boolVarLeft.Owner, bVarLeft, boolVarLeft.IsConstant));
        resultVariables.Add(new BooleanVariable(boolVarRight.Node, boolVarRight.Owner, bVarRight, boolVarRight.IsConstant));
      } else if (leftVariable is IntegerVariable intVarLeft && rightVariable is IntegerVariable intVarRight) {
        IntegerVirtualValue iVarLeft = intVarLeft.Value.Clone();
        IntegerVirtualValue iVarRight = intVarRight.Value.Clone();

        iVarLeft.ExcludeConstant(intVarRight.Value, true);
        iVarRight.ExcludeConstant(intVarLeft.Value, true);

        iVarLeft.SetContract(GetContractExpression(iVarLeft), ContractType.Expression);
        iVarRight.SetContract(GetContractExpression(iVarRight), ContractType.Expression);

        resultVariables.Add(CreateVariableWithOptionalAnnotations(node.Left, GetVirtualVariables(node.Right), intVarLeft, iVarLeft));
        resultVariables.Add(CreateVariableWithOptionalAnnotations(node.Right, GetVirtualVariables(node.Left), intVarRight, iVarRight));
      } else if (leftVariable is StringVariable strVarLeft && rightVariable is StringVariable strVarRight) {
        StringVirtualValue sVarLeft = strVarLeft.Value.Clone();
        StringVirtualValue sVarRight = strVarRight.Value.Clone();

        sVarLeft.ExcludeConstant(strVarRight.Value, true);
        sVarRight.ExcludeConstant(strVarLeft.Value, true);

        sVarLeft.SetContract(GetContractExpression(sVarLeft), ContractType.Expression);
        sVarRight.SetContract(GetContractExpression(sVarRight), ContractType.Expression);

        resultVariables.Add(new StringVariable(strVarLeft.Node, strVarLeft.Owner, sVarLeft, strVarLeft.IsConstant));
        resultVariables.Add(new StringVariable(strVarRight.Node, strVarRight.Owner, sVarRight, strVarRight.IsConstant));
      }
    }

    /// <summary>
    /// Handles `(x as T) != y` in either order when y's value is known null. The first reference
    /// variable evaluated for x is cloned, gets T appended to its type and is marked assigned.
    /// isNegated selects ObjectTypeOr for the append and skips ExcludeConstant; this file passes
    /// false.
    /// </summary>
    private void ProcessAsExpressionNotEquals(BinaryExpressionSyntax node, List<IVirtualVariable> resultVariables, ReferenceVariable leftReferenceVariable, ReferenceVariable rightReferenceVariable, bool isNegated) {
      // Parentheses are skipped so `(x as T)` matches. If both sides are `as` expressions, only
      // the left is used. The cast holds because Roslyn represents `as` as a
      // BinaryExpressionSyntax whose Right is the type.
      bool isLeftAsExpression = node.Left.SkipParenthesize().IsKind(SyntaxKind.AsExpression);
      bool isRightAsExpression = node.Right.SkipParenthesize().IsKind(SyntaxKind.AsExpression);

      BinaryExpressionSyntax asExpression = null;
      ReferenceVariable referenceVariable = null;

      if (isLeftAsExpression) {
        asExpression = (BinaryExpressionSyntax)node.Left.SkipParenthesize();
        if (rightReferenceVariable != null) {
          referenceVariable = rightReferenceVariable;
        }
      } else if (isRightAsExpression) {
        asExpression = (BinaryExpressionSyntax)node.Right.SkipParenthesize();
        if (leftReferenceVariable != null) {
          referenceVariable = leftReferenceVariable;
        }
      }

      if (asExpression != null && referenceVariable != null) {
        if (referenceVariable.Value.IsNull == true) {
          // Gives up when x has no entry in Results; a list without a ReferenceVariable adds
          // nothing either.
          if (!Results.TryGetValue(asExpression.Left, out List<IVirtualVariable> leftVariables)) {
            return;
          }

          ReferenceVariable leftVariable = leftVariables?.OfType<ReferenceVariable>().FirstOrDefault();
          if (leftVariable != null) {
            ReferenceVariable variable = leftVariable.Clone();
            if (!isNegated) {
              variable.Value.ExcludeConstant(null, ContractType.Explicit, true);
            }
            variable.Value.AppendTypeAnd(Model, asExpression.Right, isNegated ? ObjectTypeInfo.ObjectTypeOr : 0);
            variable.Value.Assigned = true;
            resultVariables.Add(variable);
          }
        }
      }
    }

    /// <summary>
    /// Returns with no result when the lists differ in length; otherwise only index-aligned integer
    /// pairs produce a value, attached to the whole `&amp;` node with the left's owner. For left
    /// [int a, bool b] and right [int c, int d], one result a &amp; c is added.
    /// </summary>
    private void BitwiseAndExpression(BinaryExpressionSyntax node, List<IVirtualVariable> resultVirtualVariables, List<IVirtualVariable> leftValues, List<IVirtualVariable> rightValues) {
      if (leftValues.Count != rightValues.Count) {
        return;
      }

      for (int i = 0; i < leftValues.Count; ++i) {
        if (leftValues[i] is IntegerVariable leftInt && rightValues[i] is IntegerVariable rightInt) {
          IntegerVirtualValue iv = leftInt.Value.BitwiseAnd(rightInt.Value);
          resultVirtualVariables.Add(new IntegerVariable(node, leftInt.Owner, iv));
        }
      }
    }
  }
}
