/*
 * Computes the virtual values of binary operators and of `?? throw` expressions while the syntax
 * walker descends, storing each node's list of virtual variables in Results so enclosing
 * expressions can read their operands' lists. Operands are visited before their parent. The parent
 * then combines the left and right lists according to the operator kind, which is first swapped
 * for its counterpart when the expression is negated. Variables that only hold on a throwing path
 * go into ThrowVariables keyed by node and are carried up through `&`, `&&`, `|`, `||` and `!=`.
 * Boolean comparisons are also re-evaluated on a cloned container.
 */
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
{
    /// <summary>
    /// For `x ?? throw e`, records copies of the left operand's reference variables with a constant
    /// excluded, tagged with the throw node and ContractType.Throw. They are stored under the
    /// coalesce node, kept apart from the left operand's own result.
    /// </summary>
    public override void VisitThrowExpression(ThrowExpressionSyntax node)
    {
        // Children are visited first. The rest applies only when the throw is the right operand of
        // a `??`, after any enclosing parentheses are skipped.
        base.VisitThrowExpression(node);
        SyntaxNode parent = node.ParentSkippingParenthesized();
        if (!parent.IsKind(SyntaxKind.CoalesceExpression))
        {
            return;
        }

        // The left operand must already have a result, and the throw must be the right operand
        // itself; a parenthesized form such as `a ?? (throw e)` also counts. Nothing is recorded
        // when the left operand is the StopNode.
        if (parent is BinaryExpressionSyntax coalesce &&
            Results.ContainsKey(coalesce.Left) &&
            coalesce.Right.SkipParenthesize() == node &&
            StopNode != coalesce.Left)
        {
            var value = Results[coalesce.Left];
            var processedVariables = new List<IVirtualVariable>();

            var referenceVariables = value.OfType<ReferenceVariable>();
            // If the left result holds no ReferenceVariable, neither ThrowVariables nor the right
            // operand's result is touched.
            if (referenceVariables.Any())
            {
                foreach (var virtualVariable in referenceVariables)
                {
                    // Only a value whose IsNull is exactly true is skipped, because a value
                    // already known to be null has nothing left once the constant is excluded.
                    if (virtualVariable.Value.IsNull == true)
                    {
                        continue;
                    }

                    // The exclusion is applied to a clone, so Results for the left operand keeps
                    // the unrestricted value seen on the non-throwing path.
                    var cloneVirtualVariable = virtualVariable.Clone();
                    cloneVirtualVariable.Value.ExcludeConstant(
                        new ReferenceVirtualValue(true),
                        node,
                        ContractType.Throw);

                    processedVariables.Add(cloneVirtualVariable);
                }

                // If the coalesce node already has throw variables, the new ones are appended to
                // its existing list rather than replacing it.
                ThrowVariables.AddOrUpdate(
                    parent,
                    processedVariables,
                    (oldVal, newVal) => { oldVal.AddRange(newVal); });

                // The throw operand gets a placeholder so later lookups of the right operand in
                // Results find an entry.
                Results.Add(coalesce.Right, [new DummyVariable(node)]);
            }
        }
    }

    public override void VisitBinaryExpression(BinaryExpressionSyntax node)
    {
        // When GetConstant succeeds, the operands are not walked at all. The only extra step is to
        // tag the node's reference variables when two constants are joined without a separator.
        if (GetConstant(node))
        {
            if (IncorrectConcatenationUtils.IsIncorrectConcatenationOfConstant(node.Left, node.Right, Model,
                    Container, out var value))
            {
                var referenceVariables = Results[node]
                    .OfType<ReferenceVariable>();

                foreach (var result in referenceVariables)
                {
                    result.Value.AppendOrigin(node, OriginType.ConcatenationWithoutSeparator, value);
                }
            }

            return;
        }

        // Operands are walked first so Results holds their lists before the operator is combined.
        base.VisitBinaryExpression(node);

        // If either operand has no result, the node gets a single placeholder and no operator
        // logic runs.
        if (!Results.ContainsKey(node.Left) || !Results.ContainsKey(node.Right))
        {
            Results.Add(node, [new DummyVariable(node)]);
            return;
        }

        var leftVariables = Results[node.Left];
        var rightVariables = new List<IVirtualVariable>();
        // A right-hand variable is dropped when IntermediateValues for this node already holds one
        // with the same syntax node and an equal value.
        foreach (var variable in Results[node.Right])
        {
            if (!IntermediateValues.ContainsKey(node) ||
                !IntermediateValues[node].Any(calcVariable => calcVariable.GetNode() == variable.GetNode()
                                                              && calcVariable.GetValue().Equals(variable.GetValue())))
            {
                rightVariables.Add(variable);
            }
        }

        var kind = node.Kind();
        bool isNegated;
        // When the expression is negated, the kind becomes its counterpart: `==`/`!=`, `<`/`>=`,
        // `>`/`<=`, `&&`/`||` and `&`/`|`. For example, a negated `a < b` is handled as `a >= b`.
        // Other kinds are unchanged, and isNegated is passed separately to the `??` and `is`
        // handlers.
        if ((isNegated = IsNegated(node)))
        {
            kind = kind switch
            {
                SyntaxKind.EqualsExpression => SyntaxKind.NotEqualsExpression,
                SyntaxKind.NotEqualsExpression => SyntaxKind.EqualsExpression,
                SyntaxKind.LessThanExpression => SyntaxKind.GreaterThanOrEqualExpression,
                SyntaxKind.GreaterThanOrEqualExpression => SyntaxKind.LessThanExpression,
                SyntaxKind.GreaterThanExpression => SyntaxKind.LessThanOrEqualExpression,
                SyntaxKind.LessThanOrEqualExpression => SyntaxKind.GreaterThanExpression,
                SyntaxKind.LogicalAndExpression => SyntaxKind.LogicalOrExpression,
                SyntaxKind.BitwiseAndExpression => SyntaxKind.BitwiseOrExpression,
                SyntaxKind.LogicalOrExpression => SyntaxKind.LogicalAndExpression,
                SyntaxKind.BitwiseOrExpression => SyntaxKind.BitwiseAndExpression,
                _ => kind
            };
        }

        var nodeVariables = new List<IVirtualVariable>();
        // The list is registered before it is filled, so the handlers and the later steps all work
        // on the very list that Results holds for this node.
        Results.Add(node, nodeVariables);
        switch (kind)
        {
            case SyntaxKind.AddExpression:
                // AiO calls the handler once for every left/right pair, so 2 left and 3 right
                // variables give 6 calls.
                AiO(AddBinaryExpression);
                SetResultForConcatenationWithoutSeparator(node, nodeVariables);
                break;

            case SyntaxKind.SubtractExpression:
                AiO(SubtractBinaryExpression);
                break;

            case SyntaxKind.MultiplyExpression:
                AiO(MultiplyBinaryExpression);
                break;

            case SyntaxKind.DivideExpression:
                AiO(DivideBinaryExpression);
                // The divisor is annotated with its integer variables. Modulo below gets the same
                // annotation but computes no value.
                SetDivisionAnnotation(node.Right, rightVariables.OfType<IntegerVariable>());
                break;

            case SyntaxKind.LessThanExpression:
                AiO(LessThanBinaryExpression);
                ProcessCompareCoalesceOperationWithInteger(
                    node, kind, nodeVariables, leftVariables, rightVariables);
                break;

            case SyntaxKind.LessThanOrEqualExpression:
                AiO(LessThanOrEqualExpressionBinaryExpression);
                ProcessCompareCoalesceOperationWithInteger(
                    node, kind, nodeVariables, leftVariables, rightVariables);
                break;

            case SyntaxKind.GreaterThanExpression:
                AiO(GreaterThanExpressionBinaryExpression);
                ProcessCompareCoalesceOperationWithInteger(
                    node, kind, nodeVariables, leftVariables, rightVariables);
                break;

            case SyntaxKind.GreaterThanOrEqualExpression:
                AiO(GreaterThanOrEqualExpressionBinaryExpression);
                ProcessCompareCoalesceOperationWithInteger(
                    node, kind, nodeVariables, leftVariables, rightVariables);
                break;

            case SyntaxKind.EqualsExpression:
                AiO(EqualsExpressionBinaryExpression);
                ProcessBooleanMethodsIndicatingCountBinary(
                    node, kind, nodeVariables, leftVariables, rightVariables);
                ProcessIsNullOrEmptyOrWhitespaceBinary(node, kind, nodeVariables, leftVariables, rightVariables);
                ProcessCompareCoalesceOperationWithInteger(
                    node, kind, nodeVariables, leftVariables, rightVariables);
                break;

            case SyntaxKind.NotEqualsExpression:
                AiO(NotEqualsExpressionBinaryExpression);
                ProcessBooleanMethodsIndicatingCountBinary(
                    node, kind, nodeVariables, leftVariables, rightVariables);
                ProcessIsNullOrEmptyOrWhitespaceBinary(node, kind, nodeVariables, leftVariables, rightVariables);
                ProcessCompareCoalesceOperationWithInteger(
                    node, kind, nodeVariables, leftVariables, rightVariables);
                break;

            case SyntaxKind.LogicalAndExpression:
                LogicalAndExpressionBinaryExpression(node, nodeVariables, leftVariables, rightVariables);
                break;

            case SyntaxKind.LogicalOrExpression:
                LogicalOrExpressionBinaryExpression(node, nodeVariables, leftVariables, rightVariables);
                UpdateRefRelationsForIfStatement(node, nodeVariables, leftVariables, rightVariables);
                break;

            case SyntaxKind.BitwiseAndExpression:
                // `&` on two booleans is handled as logical and, and on two integer types as
                // bitwise and. Any other mix adds nothing and ends with the placeholder.
                var leftType = Model.GetTypeSymbol(node.Left);
                var rightType = Model.GetTypeSymbol(node.Right);
                var leftSpecialType = leftType.GetSpecialType();
                var rightSpecialType = rightType.GetSpecialType();
                if (leftSpecialType == SpecialType.System_Boolean && rightSpecialType == SpecialType.System_Boolean)
                {
                    LogicalAndExpressionBinaryExpression(node, nodeVariables, leftVariables, rightVariables);
                }
                else if (leftSpecialType.IsIntegerType() && rightSpecialType.IsIntegerType())
                {
                    BitwiseAndExpression(node, nodeVariables, leftVariables, rightVariables);
                }

                break;

            case SyntaxKind.BitwiseOrExpression:
                // Only boolean `|` is handled. For an integer `|` no variables are produced, so
                // the node ends with the placeholder.
                var leftType1 = Model.GetTypeSymbol(node.Left);
                var rightType1 = Model.GetTypeSymbol(node.Right);
                var leftSpecialType1 = leftType1.GetSpecialType();
                var rightSpecialType1 = rightType1.GetSpecialType();
                if (leftSpecialType1 == SpecialType.System_Boolean && rightSpecialType1 == SpecialType.System_Boolean)
                {
                    LogicalOrExpressionBinaryExpression(node, nodeVariables, leftVariables, rightVariables);
                }

                break;

            case SyntaxKind.CoalesceExpression:
                CoalesceExpressionBinaryExpression(node, nodeVariables, leftVariables, rightVariables, isNegated);
                break;

            case SyntaxKind.AsExpression:
                AsExpressionBinaryExpression(node, nodeVariables, leftVariables);
                break;

            case SyntaxKind.IsExpression:
                IsExpressionBinaryExpression(node, nodeVariables, isNegated, leftVariables);
                break;

            case SyntaxKind.ModuloExpression:
                SetDivisionAnnotation(node.Right, rightVariables.OfType<IntegerVariable>());
                break;
        }

        // Equality and `is` results are matched against variables produced by earlier `as`
        // expressions.
        if (kind is SyntaxKind.EqualsExpression or SyntaxKind.NotEqualsExpression or SyntaxKind.IsExpression)
        {
            ProcessVariablesConnectedWithAs(nodeVariables, node);
        }

        // Throw variables of the left operand are always added. Those of the right are skipped
        // only for `&&` when _calculateThrowBasedOnReachability is set and no left boolean is
        // known to be true, because then the right side may never run.
        if (kind is SyntaxKind.LogicalAndExpression
            or SyntaxKind.BitwiseAndExpression
            or SyntaxKind.BitwiseOrExpression)
        {
            if (ThrowVariables.ContainsKey(node.Left))
            {
                nodeVariables.AddRange(ThrowVariables[node.Left]);
            }

            if (ThrowVariables.ContainsKey(node.Right) &&
                !(kind is SyntaxKind.LogicalAndExpression &&
                  _calculateThrowBasedOnReachability &&
                  !leftVariables.OfType<BooleanVariable>().Any(
                      leftVar => leftVar.Value.State == VirtualState.Set && leftVar.Value.Value)))
            {
                nodeVariables.AddRange(ThrowVariables[node.Right]);
            }
        }
        else if (kind is SyntaxKind.LogicalOrExpression)
        {
            if (ThrowVariables.ContainsKey(node.Left))
            {
                nodeVariables.AddRange(ThrowVariables[node.Left]);
            }

            // For `||` the right side runs only when the left is false. Its throw variables are
            // therefore added only if some left boolean is set to false.
            if (ThrowVariables.ContainsKey(node.Right) &&
                leftVariables.OfType<BooleanVariable>().Any(leftVar =>
                    leftVar.Value.State == VirtualState.Set && leftVar.Value.Value == false))
            {
                nodeVariables.AddRange(ThrowVariables[node.Right]);
            }
        }
        else if (kind is SyntaxKind.NotEqualsExpression)
        {
            // For `!=`, throw variables are not placed in the node's result. They are merged into
            // ThrowVariables under this node, where an enclosing expression can find them.
            if (ThrowVariables.ContainsKey(node.Left))
            {
                ThrowVariables.AddOrUpdate(node, ThrowVariables[node.Left], (oldVal, newVal) => { oldVal.AddRange(newVal); }
                );
            }

            if (ThrowVariables.ContainsKey(node.Right))
            {
                ThrowVariables.AddOrUpdate(node, ThrowVariables[node.Right], (oldVal, newVal) => { oldVal.AddRange(newVal); }
                );
            }
        }

        // Boolean comparisons are also evaluated as a whole. A copy of the first container, cloned
        // with false, receives the left and right variables and is then passed to a
        // BooleanVirtualValuesEvaluator for this node.
        var operationSpecialType = Model.GetTypeSymbol(node).GetSpecialType();
        if (operationSpecialType == SpecialType.System_Boolean)
        {
            if (kind is SyntaxKind.EqualsExpression or SyntaxKind.NotEqualsExpression
                or SyntaxKind.GreaterThanExpression or SyntaxKind.LessThanExpression
                or SyntaxKind.GreaterThanOrEqualExpression or SyntaxKind.LessThanOrEqualExpression)
            {
                var container = Containers
                    .First()
                    .Clone(false);

                container.Substitute(leftVariables, Model);
                container.Substitute(rightVariables, Model);
                var virtualValuesEvaluator =
                    new BooleanVirtualValuesEvaluator(Model, node, container, false, false, _cancellationToken);

                var evaluationResult = virtualValuesEvaluator.Evaluate();
                // The evaluator works on the node itself, not on the swapped kind, so negation is
                // applied to its result here. A null result yields an unset BooleanVirtualValue.
                if (IsNegated(node))
                    evaluationResult = !evaluationResult;

                nodeVariables.Add(new BooleanVariable(node, null,
                    evaluationResult != null ? new BooleanVirtualValue((bool)evaluationResult, GetContractExpression()) : new BooleanVirtualValue()));
            }
        }

        // We need the contents of virtual variables to safely use the contents of data structures.
        foreach (var nodeVar in nodeVariables)
        {
            // For each variable with an owner, its owner is looked up in the same list by
            // reference identity of the syntax node. If that owner holds a MemberContainingValue,
            // it receives this variable's node together with the non-null values of the whole
            // list.
            var owner = nodeVar.GetOwner();
            if (owner is not null)
            {
                var virtualVariable = nodeVariables
                    .FirstOrDefault(var => ReferenceEquals(var.GetNode(), owner));

                var ownerValue = virtualVariable?.GetValue() as MemberContainingValue;

                if (ownerValue is not null)
                {
                    ownerValue.AddOrUpdateMemberValues(Model, nodeVar.GetNode(),
                        nodeVariables.WhereAndSelectOrNull(var => var.GetValue() is not null, var => var.GetValue()));
                }
            }
        }

        // Every path that reaches this point leaves at least one entry for the node, which parent
        // expressions rely on when they read Results.
        if (nodeVariables.Count == 0)
        {
            nodeVariables.Add(new DummyVariable(node));
        }
        return;

        // Pairs each left variable with each filtered right variable. Either list being empty
        // means the handler is never called.
        void AiO(Action<BinaryExpressionSyntax, List<IVirtualVariable>, IVirtualVariable, IVirtualVariable> action)
        {
            foreach (var leftVariable in leftVariables)
            {
                foreach (var rightVariable in rightVariables)
                {
                    action(node, nodeVariables, leftVariable, rightVariable);
                }
            }
        }
    }

    /// <summary>
    /// Records mutual reference annotations for an `||` that is the condition of an `if`, after any
    /// enclosing parentheses are skipped. Nothing is recorded if the `if` is inside a loop.
    /// </summary>
    private void UpdateRefRelationsForIfStatement(
        BinaryExpressionSyntax binaryExpression, 
        List<IVirtualVariable> listVirtualVariables, 
        List<IVirtualVariable> leftVariables, 
        List<IVirtualVariable> rightVariables)
    {
        if (binaryExpression.ParentSkippingParenthesized() is not IfStatementSyntax || 
            binaryExpression.IsInsideLoop())
        {
            return;
        }

        var leftReferences = leftVariables
            .OfType<ReferenceVariable>()
            .Where(x => x.IsConstant == false)
            .ToArray();
        var rightReferences = rightVariables
            .OfType<ReferenceVariable>()
            .Where(x => x.IsConstant == false)
            .ToArray();

        // Exactly one non-constant reference is required on each side; zero or several make the
        // pairing ambiguous, so nothing is recorded.
        if (leftReferences.Length != 1 || rightReferences.Length != 1)
        {
            return;
        }

        var leftReference = leftReferences[0];
        var rightReference = rightReferences[0];

        // Both references must have IsNull exactly false; unknown or null values are left without
        // annotations.
        if (leftReference.Value.IsNull == false && rightReference.Value.IsNull == false)
        {
            // The counterparts are looked up in the node's own result list. If either is missing
            // or is not a ReferenceVariable, no annotation is written.
            var leftVirtualVariable = VirtualValuesUtils.FindVirtualVariable(Model, listVirtualVariables, leftReference);
            if (leftVirtualVariable is not ReferenceVariable leftVariable)
            {
                return;
            }

            var rightVirtualVariable = VirtualValuesUtils.FindVirtualVariable(Model, listVirtualVariables, rightReference);
            if (rightVirtualVariable is not ReferenceVariable rightVariable)
            {
                return;
            }

            // The annotation is written twice with the roles of the two references swapped, so
            // each side records its relation to the other.
            VirtualValuesUtils.UpdateRefToRefAnnotation(leftVariable.Value, rightVariable.Value, binaryExpression, rightReference, false, leftReference, true);
            VirtualValuesUtils.UpdateRefToRefAnnotation(leftVariable.Value, rightVariable.Value, binaryExpression, leftReference, false, rightReference, true);
        }
    }

    /// <summary>
    /// Tags the result of a `+` when the utility judges the operands to be strings joined without a
    /// separator, with string values read from Results through GetValueFromResults.
    /// </summary>
    private void SetResultForConcatenationWithoutSeparator(BinaryExpressionSyntax node,
        List<IVirtualVariable> nodeVariables)
    {
        if (IncorrectConcatenationUtils.IsIncorrectConcatenation(Model, node.Left, node.Right,
                GetValueFromResults<StringVirtualValue>, out var concatenationOriginValue))
        {
            var referenceNodeVariables = nodeVariables
                .OfType<ReferenceVariable>();

            // Every reference variable already produced for the sum gets the origin with the value
            // the utility returned.
            foreach (var result in referenceNodeVariables)
            {
                result.Value.AppendOrigin(node, OriginType.ConcatenationWithoutSeparator, concatenationOriginValue);
            }

            // If the sum produced no reference variable, a new one with a default
            // ReferenceVirtualValue carries the origin instead. The sequence is evaluated lazily,
            // so this count re-reads the list before the new variable is added.
            if (referenceNodeVariables.Count() == 0)
            {
                var referenceVirtualValue = new ReferenceVirtualValue();
                referenceVirtualValue.AppendOrigin(node, OriginType.ConcatenationWithoutSeparator, concatenationOriginValue);
                nodeVariables.Add(new ReferenceVariable(node, null, referenceVirtualValue));
            }
        }
    }
}
