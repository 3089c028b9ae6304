/*
 * Updates the tracked virtual values in a container to reflect one assignment expression. The left
 * side's special type or reference-ness picks the branches that run: boolean, integer, string and
 * reference. They are independent checks, so more than one may run for the same assignment. Each
 * branch whose target is assignable evaluates the right side first and then calls
 * preAssignmentCallback before writing. Non-field-like property targets are reset instead of
 * receiving the right value. After the branches, origin annotations, member values and
 * interprocedural annotations are appended for everything the assignment touched.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using SpecialType = Microsoft.CodeAnalysis.SpecialType;

using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

using global::System.Threading;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public static partial class VirtualValuesUtils
    {
        #region Methods.Public.Assignment
        /// <summary>
        /// assignedLoopVariables lists expressions whose value changes per loop iteration; copying
        /// one of them inside a loop yields an unknown value. preAssignmentCallback is invoked once
        /// in each branch that runs with an assignable target, after the right side is read and
        /// before the left value changes.
        /// </summary>
        public static void ProccessAssignmentContainer(AssignmentExpressionSyntax assignment, VirtualValuesContainer container, SemanticModelAdapter model, List<ExpressionSyntax> assignedLoopVariables, CancellationToken cancellationToken, Action preAssignmentCallback)
        {
            #region Methods

            #region Methods.TransferAnnotations

            // Pushes the annotations of the newly assigned value up to the object that holds the
            // target. For `obj.Prop = x` this happens only when the property's annotation sets
            // AnnotationsTransferToCaller. For `arr[i] = x` it always happens, onto the value of
            // `arr`.
            void TransferAnnotationsInsideAssignmentExpression(AssignmentExpressionSyntax assign, SemanticModelAdapter model, ReferenceVirtualValue leftAssignmentExprValue, VirtualValuesContainer container)
            {
                if (assign.Left is MemberAccessExpressionSyntax { } memberAccess && model.TryGetSymbol(memberAccess, out IPropertySymbol property))
                {
                    var ann = model.GetPropertyAnnotation(property);
                    if (ann != null && ann.AnnotationsTransferToCaller)
                    {
                        var var = GetOrCreateReferenceVirtualValue(model, container, memberAccess.Expression);
                        TransferAnnotationsBetweenValues(leftAssignmentExprValue, var);
                    }
                }

                // This check is separate from the property check above, so an element access
                // target is handled whatever the property lookup returned.
                if (assign.Left is ElementAccessExpressionSyntax { } elementAccess)
                {
                    var var = GetOrCreateReferenceVirtualValue(model, container, elementAccess.Expression);
                    TransferAnnotationsBetweenValues(leftAssignmentExprValue, var);
                }
            }

            #endregion

            #endregion

            // These three values are taken from the original left side and drive every branch
            // below.
            var leftSymb = model.GetSymbol(assignment.Left);
            var leftTypeSymb = model.GetTypeSymbol(assignment.Left);
            var leftSpecType = leftTypeSymb.GetSpecialType();

            var rExpressionSyntax = assignment.Right;
            // The type is read before the chain and ref unwrapping below, so it describes the
            // whole original right expression.
            var rTypeSymb = model.GetTypeSymbol(rExpressionSyntax);
            var values = new List<IVirtualValue>();

            // For a chained `a = b = c` the source becomes `b`, the inner target, rather than the
            // nested assignment node.
            if (rExpressionSyntax.Kind() == SyntaxKind.SimpleAssignmentExpression)
                if (rExpressionSyntax is AssignmentExpressionSyntax { } rAssignment)
                    rExpressionSyntax = rAssignment.Left;
            //Ignore ref modifier
            if (rExpressionSyntax is RefExpressionSyntax { } refExpr)
                rExpressionSyntax = refExpr.Expression;

            // In a deconstruction such as `(x, y) = t`, every variable named in the tuple is reset
            // to default; no per-element value is computed here.
            if (assignment.Left is TupleExpressionSyntax { } tLeft)
                foreach (var arg in tLeft.Arguments)
                    foreach (var v in FindVirtualVariables(model, container.AllVariables, arg.Expression))
                        v.GetValue().ResetToDefault();

            // True for anything that is not a property, and for properties whose
            // IsFieldLikeProperty result is true or null. Only a property known not to be
            // field-like fails; the branches then reset its value, record the contract and mark it
            // assigned without reading the right side.
            var isAssignable = !(leftSymb is IPropertySymbol) || assignment.Left.IsFieldLikeProperty(model) != false;

            if (leftSpecType == SpecialType.System_Boolean)
            {
                var booleanVariable = GetOrCreateBooleanVirtualValue(model, container, assignment.Left, cancellationToken);
                booleanVariable.RemoveAnnotations(OriginType.Value);
                values.Add(booleanVariable);

                if (!isAssignable)
                {
                    booleanVariable.ResetToDefault();
                    booleanVariable.SetContract(assignment, ContractType.Explicit);
                    booleanVariable.Assigned = true;
                }
                else
                {
                    // preAssignmentCallback runs only after evaluation, so the right side is read
                    // with the pre-assignment state.
                    var evaluator = new BooleanVirtualValuesEvaluator(model, rExpressionSyntax, container, true, true, cancellationToken);
                    var value = evaluator.Evaluate();
                    preAssignmentCallback();

                    // Only a plain `=` with a known result keeps a constant; compound forms such
                    // as `&=` or `|=` leave the value at default.
                    if (value.HasValue && assignment.Kind() == SyntaxKind.SimpleAssignmentExpression)
                    {
                        // Inside a loop, copying a non-constant expression that matches an
                        // assigned loop variable yields an unknown value, because the source
                        // differs on each iteration.
                        var isLoopVariableValue = assignment.IsInsideLoop()
                            && !model.GetConstantValue(rExpressionSyntax).HasValue
                            && assignedLoopVariables.Any(loopVariable => AreNodesEqual(model, rExpressionSyntax, loopVariable));

                        if (isLoopVariableValue)
                            booleanVariable.ResetToDefault();
                        else
                        {
                            booleanVariable.SetConstant(value.Value, null, ContractType.Explicit, true);
                            booleanVariable.SetContract(assignment, ContractType.Explicit);
                        }
                    }
                    else
                        booleanVariable.ResetToDefault();

                    booleanVariable.Assigned = true;
                }
            }

            if (leftSpecType.IsIntegerType())
            {
                var integerVariable = GetOrCreateIntegerVirtualValue(model, container, assignment.Left, cancellationToken);
                integerVariable.RemoveAnnotations(OriginType.Value);
                values.Add(integerVariable);

                if (!isAssignable)
                {
                    integerVariable.ResetToDefault();
                    integerVariable.SetContract(assignment, ContractType.Explicit);
                    integerVariable.Assigned = true;
                }
                else
                {
                    IntegerVirtualValue value = null;
                    var isStepValue = false;

                    // Detects a loop step: `i = i + s`, `i = i - s` or `i = s + i`. The swapped
                    // form is accepted only for addition, since `s - i` is not a step of `i`.
                    if (rExpressionSyntax is BinaryExpressionSyntax binaryExpression
                        && rExpressionSyntax.IsKindEqual(SyntaxKind.AddExpression, SyntaxKind.SubtractExpression)
                        && assignment.IsInsideLoop())
                    {
                        ExpressionSyntax stepExpression = null;

                        if (SyntaxNodeUtils.AreNodesTheSameVariable(model, assignment.Left, binaryExpression.Left, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true))
                            stepExpression = binaryExpression.Right;
                        else if (binaryExpression.IsKind(SyntaxKind.AddExpression)
                                 && SyntaxNodeUtils.AreNodesTheSameVariable(model, assignment.Left, binaryExpression.Right, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true))
                            stepExpression = binaryExpression.Left;

                        if (stepExpression != null)
                        {
                            // Only the step operand is evaluated, so the switch below treats the
                            // assignment like `+=` or `-=` of that step.
                            value = GetIntegerVirtualValue(model, container, stepExpression, true, cancellationToken, true, true, true);
                            isStepValue = true;
                        }
                    }

                    // Without a recognised step, the whole right side is evaluated.
                    if (value == null)
                        value = GetIntegerVirtualValue(model, container, rExpressionSyntax, true, cancellationToken);
                    preAssignmentCallback();

                    switch (assignment.Kind())
                    {
                        case SyntaxKind.AddAssignmentExpression:
                        case SyntaxKind.SimpleAssignmentExpression when isStepValue && rExpressionSyntax.IsKind(SyntaxKind.AddExpression):
                            {
                                // Inside a loop the variable may move any number of times: a step
                                // that can be negative widens it to the minimum, and one that can
                                // be positive widens it to the maximum. With a constant step
                                // outside a for header and a defined variable, the bound behind
                                // the step is then tightened. For example, [0, 10] with step 1
                                // becomes [1, max]. Outside a loop the sum is computed directly.
                                if (assignment.IsInsideLoop())
                                {
                                    if (value.GetMinBound() < 0)
                                        integerVariable.ExpandToMinValue();

                                    if (value.GetMaxBound() > 0)
                                        integerVariable.ExpandToMaxValue();

                                    if (value.IsConstant && !assignment.IsInsideForDeclaration() && !integerVariable.Undefined())
                                    {
                                        if (value.GetMinBound() < 0)
                                            integerVariable.RestrictMaxBound(integerVariable.GetMaxBound() + value.GetMinBound());

                                        if (value.GetMaxBound() > 0)
                                            integerVariable.RestrictMinBound(integerVariable.GetMinBound() + value.GetMaxBound());
                                    }
                                }
                                else
                                    integerVariable.CopyFrom( integerVariable + value );
                            }
                            break;

                        // Mirrors the addition case with the directions swapped. For example, [0,
                        // 10] with `-= 3` inside a loop is widened to the minimum and its max is
                        // restricted to 10 - 3 = 7.
                        case SyntaxKind.SubtractAssignmentExpression:
                        case SyntaxKind.SimpleAssignmentExpression when isStepValue && rExpressionSyntax.IsKind(SyntaxKind.SubtractExpression):
                            {
                                if (assignment.IsInsideLoop())
                                {
                                    if (value.GetMinBound() < 0)
                                        integerVariable.ExpandToMaxValue();

                                    if (value.GetMaxBound() > 0)
                                        integerVariable.ExpandToMinValue();

                                    if (value.IsConstant && !assignment.IsInsideForDeclaration() && !integerVariable.Undefined())
                                    {
                                        if (value.GetMinBound() < 0)
                                            integerVariable.RestrictMinBound(integerVariable.GetMinBound() - value.GetMinBound());

                                        if (value.GetMaxBound() > 0)
                                            integerVariable.RestrictMaxBound(integerVariable.GetMaxBound() - value.GetMaxBound());
                                    }
                                }
                                else
                                    integerVariable.CopyFrom( integerVariable - value );
                            }
                            break;

                        // Inside a loop, a non-constant value is widened on each side where it
                        // exceeds the variable's current range. For example, variable [0, 5] and
                        // value [3, 8] give [3, max]. Note that this mutates `value` itself.
                        case SyntaxKind.SimpleAssignmentExpression:
                            {
                                if (assignment.IsInsideLoop() && !model.GetConstantValue(rExpressionSyntax).HasValue)
                                {
                                    if (value.GetMinBound() < integerVariable.GetMinBound())
                                        value.ExpandToMinValue();

                                    if (value.GetMaxBound() > integerVariable.GetMaxBound())
                                        value.ExpandToMaxValue();
                                }

                                integerVariable.CopyFrom(value);
                            }
                            break;

                        // A product is computed only outside loops and for headers; otherwise
                        // repeated multiplication makes the range unknown.
                        case SyntaxKind.MultiplyAssignmentExpression:
                            {
                                if (!assignment.IsInsideForDeclaration() && !assignment.IsInsideLoop())
                                    integerVariable.CopyFrom( integerVariable * value );
                                else
                                    integerVariable.ResetToDefault();
                            }
                            break;

                        // Other compound forms, such as division, remainder or shifts, leave the
                        // value unknown.
                        default:
                            integerVariable.ResetToDefault();
                            break;
                    }

                    integerVariable.Assigned = true;
                    integerVariable.SetContract(assignment, ContractType.Explicit);

                    // A "compared to zero" mark is stale once the new range cannot contain 0.
                    if (integerVariable.ContainsAnnotation(UtilizationEventType.ComparedToZero) && !integerVariable.IsInRange(0))
                        integerVariable.RemoveAnnotations(UtilizationEventType.ComparedToZero);

                    // The predicate limits descent to operator nodes, so this yields the right
                    // side itself plus operands reachable through binary, prefix or postfix
                    // operators, looking through parentheses, casts and `as`.
                    var allValReadLocs = rExpressionSyntax.DescendantNodesAndSelf(
                        n => n.SkipParenthesizeCastAndAs() is BinaryExpressionSyntax or PostfixUnaryExpressionSyntax or PrefixUnaryExpressionSyntax);

                    // Every tracked integer read on the right side (local, field, property or
                    // parameter) gets a relation to this assignment with BelongsToAssignedValue
                    // false.
                    foreach (var readLoc in allValReadLocs)
                    {
                        if (!model.TryGetSymbol(readLoc, out ISymbol symbol) || !symbol.IsKindEqual(SymbolKind.Local, SymbolKind.Field, SymbolKind.Property, SymbolKind.Parameter))
                            continue;

                        var leftVar = FindVirtualVariable<IntegerVariable>(model, container.IntegerVariables, readLoc, null);

                        leftVar?.Value.AppendAnnotations(new IVariableAnnotation[] { new IntegersRelation(false, assignment) });
                    }

                    // If the target also appears on the right, as in `i = i + 1`, the loop above
                    // already gave it this assignment's relation. That relation is flipped to
                    // belong to the assigned value rather than added a second time.
                    var relation = (integerVariable.FindAnnotations<OriginType>(OriginType.IntegersRelation).LastOrDefault(r => ReferenceEquals(r.Site, assignment)) as IntegersRelation);
                    if (relation != null)
                    {
                        relation.BelongsToAssignedValue = true;
                    }
                    else
                    {
                        relation = new IntegersRelation(true, assignment);
                        integerVariable.AppendAnnotations(new IVariableAnnotation[] { relation });
                    }
                }
            }

            // Strings keep the right value only for a plain `=`; `+=` and other compound forms
            // reset the target to default.
            if (leftSpecType == SpecialType.System_String)
            {
                var stringVariable = GetOrCreateStringVirtualValue(model, container, assignment.Left, cancellationToken);
                stringVariable.RemoveAnnotations(OriginType.Value);
                values.Add(stringVariable);

                if (!isAssignable)
                {
                    stringVariable.ResetToDefault();
                    stringVariable.SetContract(assignment, ContractType.Explicit);
                    stringVariable.Assigned = true;
                }
                else
                {
                    var value = GetStringVirtualValue(model, container, rExpressionSyntax, true, cancellationToken);
                    preAssignmentCallback();

                    if (assignment.Kind() == SyntaxKind.SimpleAssignmentExpression)
                    {
                        var isLoopVariableValue = assignment.IsInsideLoop()
                            && !model.GetConstantValue(rExpressionSyntax).HasValue
                            && assignedLoopVariables.Any(loopVariable => AreNodesEqual(model, rExpressionSyntax, loopVariable));

                        if (isLoopVariableValue)
                            stringVariable.ResetToDefault();
                        else
                            stringVariable.CopyFrom(value);
                    }
                    else
                        stringVariable.ResetToDefault();

                    stringVariable.Assigned = true;
                    stringVariable.SetContract(assignment, ContractType.Explicit);
                }
            }

            if (leftTypeSymb.IsReferenceTypeOrNullable())
            {
                // Previous access and null-check information for the target no longer applies once
                // it is reassigned.
                ResetLastAccessAndLastNullCheckNode(model, assignment.Left, container);

                var referenceVariable = GetOrCreateReferenceVirtualValue(model, container, assignment.Left, cancellationToken);

                referenceVariable.RemoveAnnotations(OriginType.Value);
                values.Add(referenceVariable);

                if (!isAssignable)
                {
                    referenceVariable.ResetToDefault();
                    referenceVariable.SetContract(assignment, ContractType.Explicit);
                    referenceVariable.Assigned = true;
                }
                else
                {
                    var value = GetReferenceVirtualValue(model, container, rExpressionSyntax, true, cancellationToken);
                    preAssignmentCallback();

                    // Either lookup may return null when the expression has no tracked variable;
                    // the updates below that use them are null-conditional.
                    var leftFoundVar = FindVirtualVariable<ReferenceVariable>(model, container.ReferenceVariables, assignment.Left, null);
                    var rFoundVar = FindVirtualVariable<ReferenceVariable>(model, container.ReferenceVariables, rExpressionSyntax, null);

                    // The destroy state is captured here so that it survives when `value` is
                    // replaced below.
                    var destroyState = value.GetUnityObjDestroyState(out var sn, out var declSrc);

                    // An unset value assigned from a non-reference, non-nullable expression into a
                    // nullable target, such as `int? x = 5`, is replaced with a value built from
                    // false and the same contract. The replacement is also copied onto the right
                    // variable if one is tracked.
                    if (value.State == VirtualState.NotSet && leftTypeSymb.IsNullable() && !rTypeSymb.IsReferenceTypeOrNullable())
                    {
                        value = new ReferenceVirtualValue(false, value.ContractExpression, value.ContractType);
                        value.SetUnityObjDestroyState(destroyState, sn, declSrc);

                        rFoundVar?.Value.CopyFrom(value);
                    }

                    // For `a = b?.c` with an unset result: unless `b` is set and known non-null,
                    // the result becomes a null-condition value with unknown null state.
                    if (value.State != VirtualState.Set && rExpressionSyntax is ConditionalAccessExpressionSyntax { Expression: { } condAccExprSyntax })
                    {
                        var condAccessValue = GetReferenceVirtualValue(model, container, condAccExprSyntax, true, cancellationToken);

                        if (condAccessValue.State != VirtualState.Set || condAccessValue.IsNull is not false)
                        {
                            value = new ReferenceVirtualValue(VirtualState.NullCondition, NullState.Unknown, null, ContractType.Explicit);
                            value.SetUnityObjDestroyState(destroyState, sn, declSrc);

                            rFoundVar?.Value.CopyFrom(value);
                        }
                    }

                    if (assignment.Kind() == SyntaxKind.SimpleAssignmentExpression)
                    {
                        var isLoopVariableValue = assignment.IsInsideLoop()
                            && !model.GetConstantValue(rExpressionSyntax).HasValue
                            && assignedLoopVariables.Any(loopVariable => AreNodesEqual(model, rExpressionSyntax, loopVariable));

                        if (isLoopVariableValue)
                            referenceVariable.ResetToDefault();
                        else
                        {
                            // ApplyAssignment receives both found variables, which may be null,
                            // along with the computed value.
                            ApplyAssignment(leftFoundVar, value, rFoundVar, container, assignment, model);

                            if (!IsValidOwnerForMemberContainingValue(model, assignment.Left))
                                referenceVariable.ResetMemberValues();
                        }
                    }
                    else
                    {
                        // A compound assignment starts from a fresh value. For `+=`, such as
                        // string or delegate concatenation, it merges the annotations of both
                        // operands. For `??=` with a right side known non-null, the null constant
                        // is excluded. Other compound forms keep the plain fresh value.
                        var copyValue = new ReferenceVirtualValue();

                        if (assignment.IsKind(SyntaxKind.AddAssignmentExpression))
                        {
                            TransferAnnotationsBetweenValues(referenceVariable, copyValue);
                            TransferAnnotationsBetweenValues(value, copyValue);
                        }

                        if (assignment.IsKind(SyntaxKind.CoalesceAssignmentExpression) && value is { IsNull: false })
                            copyValue.ExcludeConstant(null, ContractType.Explicit);

                        referenceVariable.CopyFrom(copyValue);
                    }

                    // ReAssigned is set only on this reference path; the other branches set
                    // Assigned alone.
                    referenceVariable.Assigned = referenceVariable.ReAssigned = true;
                    referenceVariable.SetContract(assignment, ContractType.Explicit);
                    // Runs last, so the annotations it transfers are those left on the target
                    // after the write above.
                    TransferAnnotationsInsideAssignmentExpression(assignment, model, referenceVariable, container);
                }
            }

            // Writing an element drops the StringToByteArray origin from the indexed collection's
            // variable.
            if (assignment.Left is ElementAccessExpressionSyntax { } elementAccess)
            {
                var indexerAccessed = FindVirtualVariable<IVirtualVariable>(model, container.AllVariables, elementAccess.Expression, typeof(ReferenceVariable));
                indexerAccessed?.GetValue().RemoveAnnotations(OriginType.StringToByteArray);
            }

            // Each variable matching the target records the right side as its value origin, unless
            // it already has one. The typed branches removed that origin from their own values
            // first, so those values get a fresh origin here.
            foreach (var accessedVirtVarLeft in FindVirtualVariables(model, container.AllVariables, assignment.Left))
            {
                if (accessedVirtVarLeft.GetValue().FindAnnotation(OriginType.Value) != null)
                    continue;

                accessedVirtVarLeft.GetValue().AppendOrigin(rExpressionSyntax, OriginType.Value);
            }

            // When the target's type cannot be resolved, no branch ran. Instead, each container
            // variable whose node matches the target is reset and given this assignment as its
            // contract.
            if (leftTypeSymb is null)
                foreach (IVirtualVariable variable in container)
                    if (AreNodesEqual(model, variable.GetNode(), assignment.Left))
                    {
                        variable.GetValue().ResetToDefault();
                        variable.GetValue().SetContract(assignment, ContractType.Explicit);
                    }
            
            // `values` holds one entry per typed branch that ran, and is empty when none did.
            AppendMemberValues(model, values, container, assignment.Left);
            AppendInterproceduralAnnotations(assignment, model, container, cancellationToken);
        }
        #endregion
    }
}
