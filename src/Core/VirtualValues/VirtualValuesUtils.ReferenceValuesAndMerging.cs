/*
 * Works out what is known about whether a reference expression is null, and copies or merges the
 * per-variable state containers that hold those values. The public GetReferenceVirtualValue
 * overloads build a container with VirtualValuesFinder and hand it to
 * GetReferenceVirtualValueOrNull. That method answers from a compile-time constant, from a
 * VirtualValuesEvaluator run over the enclosing full expression, or from a direct variable lookup.
 * The copy and merge helpers walk one container's variables, find each counterpart in the other,
 * and join values and Assigned flags. GetLastOfNodes and SetLastOfNodes decide which last-access
 * and last-null-check nodes survive, and SetLastAccessNode records dereference sites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public static partial class VirtualValuesUtils
{
    /// <summary>
    /// Returns null when nothing is known: a constant of a type not handled below, no full
    /// expression to evaluate, or no tracked variable found. The public wrappers replace that null
    /// with a default value or a newly registered one.
    /// </summary>
    private static ReferenceVirtualValue? GetReferenceVirtualValueOrNull(
        SemanticModelAdapter model,
        VirtualValuesContainer container,
        ExpressionSyntax expression,
        bool analyzeFullExpression = true,
        CancellationToken cancellationToken = default,
        bool descendOutOfInvocation = true,
        bool descendOutOfAssignment = true
    )
    {
        // These three lookups run on every call, so that constants are handled before any
        // evaluation or variable search.
        var typeSymbol = model.GetTypeSymbol(expression);
        var specialType = typeSymbol.GetSpecialType();
        var constant = model.GetConstantValue(expression);

        if (constant.HasValue)
        {
            if (constant.Value is null)
            {
                // A literal null or null-valued constant is definitely null, and the expression is
                // kept with that state.
                return new ReferenceVirtualValue(isNull: true, expression);
            }

            // Constants of value types can never be null, so no length or origin is tracked for
            // them.
            if (typeSymbol?.IsValueType == true)
            {
                return new ReferenceVirtualValue(isNull: false);
            }

            if (specialType == SpecialType.System_String)
            {
                var value = constant.Value as string;
                // The string length is kept as an Int64 constant in Count; for "abc" Count becomes
                // 3, and a null string value gives 0.
                var length = new IntegerVirtualValue(SpecialType.System_Int64);
                length.SetConstant(value?.Length ?? 0, null);

                var reference = new ReferenceVirtualValue(isNull: false);
                reference.Count.CopyFrom(length);
                // A constant concatenation such as two string constants joined with + is checked,
                // and a suspicious join is recorded as a ConcatenationWithoutSeparator origin
                // naming the offending part.
                if (expression is BinaryExpressionSyntax { RawKind: (int)SyntaxKind.AddExpression } binaryExpression
                    && IncorrectConcatenationUtils.IsIncorrectConcatenationOfConstant(binaryExpression.Left, binaryExpression.Right, model, container, out var wrongPart))
                {
                    reference.AppendOrigin(expression, OriginType.ConcatenationWithoutSeparator, wrongPart);
                }

                return reference;
            }

            if (typeSymbol.IsReferenceTypeOrNullable())
            {
                return new ReferenceVirtualValue(constant.Value is null);
            }
        }
        else
        {
            ReferenceVariable? variable = null;
            ExpressionSyntax? fullExpression = null;
            if (analyzeFullExpression)
            {
                // A non-nullable boolean or integer expression cannot be null, so it is reported
                // as not null without evaluating the full expression.
                if (!typeSymbol.IsReferenceTypeOrNullable()
                    && (specialType == SpecialType.System_Boolean
                        || specialType.IsIntegerType()))
                {
                    return new ReferenceVirtualValue(isNull: false);
                }

                // The two descend flags control how far upward the enclosing expression is taken,
                // past invocations and assignments.
                fullExpression = expression.GetFullExpression(descendOutOfInvocation, descendOutOfAssignment);
                if (fullExpression is not null)
                {
                    // Combines two branch states with &, then keeps the later (by line) of the two
                    // last-access nodes and of the two last-null-check nodes. Those nodes are read
                    // before CopyFrom replaces the target's value.
                    var mergeLogicFunc = (ReferenceVariable from, ReferenceVariable to) =>
                    {
                        var lastToAccessNode = from.Value.LastAccessNode;
                        var lastFromAccessNode = to.Value.LastAccessNode;
                        var lastToNullCheck = from.Value.LastNullCheck;
                        var lastFromNullCheck = to.Value.LastNullCheck;
                        to.Value.CopyFrom(from.Value & to.Value);
                        to.Value.LastAccessNode = GetLastOfNodes(lastToAccessNode, lastFromAccessNode);
                        to.Value.LastNullCheck = GetLastOfNodes(lastToNullCheck, lastFromNullCheck);
                        return;
                    };
                    // Same as mergeLogicFunc but combines the two states with | instead of &.
                    var mergeBackLogicFunc = (ReferenceVariable from, ReferenceVariable to) =>
                    {
                        var lastToAccessNode = from.Value.LastAccessNode;
                        var lastFromAccessNode = to.Value.LastAccessNode;
                        var lastToNullCheck = from.Value.LastNullCheck;
                        var lastFromNullCheck = to.Value.LastNullCheck;
                        to.Value.CopyFrom(from.Value | to.Value);
                        to.Value.LastAccessNode = GetLastOfNodes(lastToAccessNode, lastFromAccessNode);
                        to.Value.LastNullCheck = GetLastOfNodes(lastToNullCheck, lastFromNullCheck);
                        return;
                    };
                    var evaluator = new VirtualValuesEvaluator(
                        model,
                        fullExpression,
                        expression,
                        container,
                        cancellationToken
                    );
                    // The evaluator walks fullExpression and stops at expression, returning the
                    // variable state there; the two delegates are how it joins states from
                    // different paths.
                    variable = evaluator.GetStopNodeVariable<ReferenceVariable>(mergeLogicFunc, mergeBackLogicFunc);
                }
            }
            else
            {
                // Without full-expression analysis the current state of the tracked variable is
                // taken as is, so conditions in the surrounding expression are not applied.
                variable = FindVirtualVariable<ReferenceVariable>(model, container.ReferenceVariables, expression);
            }

            if (variable is not null)
            {
                // The full expression is only computed here, with default descend flags, when the
                // branch above did not compute it.
                fullExpression ??= expression.GetFullExpression();
                // A volatile member's value is reset by ResetToDefault(false) instead of being
                // passed to ResetByRefOutArguments.
                if (IsVolatile(model, expression))
                {
                    variable.Value.ResetToDefault(false);
                }
                else if (fullExpression is not null)
                {
                    // The enclosing full expression and this expression are handed to
                    // ResetByRefOutArguments, which may change the variable before its value is
                    // returned.
                    ResetByRefOutArguments(model, fullExpression, expression, variable);
                }

                // The variable's own value object is returned, not a copy, so callers that modify
                // it change the container's state.
                return variable.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the walker's timeout and global cancellation token, so a slow evaluation stops together
    /// with the walk. With considerConditionals, a value left unknown after an earlier condition
    /// compared it with null counts as potentially null: the check says that the code expects a
    /// null there.
    /// </summary>
    public static ReferenceVirtualValue? GetReferenceVirtualValue(
        SemanticModelAdapter model,
        VisitInfoContainer visitInfoContainer,
        ExpressionSyntax expression,
        bool descendOutOfInvocation = true,
        bool considerConditionals = false
    )
    {
        var cancellation = visitInfoContainer.Walker.TimeoutAndGlobalCancellationToken;
        var value = GetReferenceVirtualValue(model, visitInfoContainer, expression, cancellation, descendOutOfInvocation);
        // Example: a value in state Unknown with LastNullCheck set becomes PotentialNull, keeping
        // that null check, its Count and its annotations. Known values and unchecked unknowns are
        // returned unchanged.
        return considerConditionals && value is { State: VirtualState.Unknown, LastNullCheck: not null }
            ? new ReferenceVirtualValue(NullState.PotentialNull, value.LastNullCheck, value.Count, annotations: value.Annotations)
            : value;
    }

    public static ReferenceVirtualValue? GetReferenceVirtualValue(
        SemanticModelAdapter model,
        VisitInfoContainer visitInfoContainer,
        ExpressionSyntax expression,
        CancellationToken cancellationToken,
        bool descendOutOfInvocation = true
    )
    {
        // A fresh finder builds the container for this expression on every call, and
        // full-expression analysis is always on here.
        var finder = VirtualValuesFinder.Create(model, visitInfoContainer, expression, cancellationToken);
        var container = finder.GetVirtualValuesContainer(expression);
        return GetReferenceVirtualValue(model, container, expression, analyzeFullExpression: true, cancellationToken, descendOutOfInvocation);
    }

    public static ReferenceVirtualValue GetReferenceVirtualValue(
        SemanticModelAdapter model,
        VirtualValuesContainer container,
        ExpressionSyntax expression,
        bool analyzeFullExpression = true,
        CancellationToken cancellationToken = default,
        bool descendOutOfInvocation = true,
        bool descendOutOfAssignment = true
    )
    {
        // Never returns null: an unknown case becomes a new default ReferenceVirtualValue, which
        // is not added to the container.
        return GetReferenceVirtualValueOrNull(
            model,
            container,
            expression,
            analyzeFullExpression,
            cancellationToken,
            descendOutOfInvocation,
            descendOutOfAssignment
        ) ?? new ReferenceVirtualValue();
    }

    public static ReferenceVirtualValue GetOrCreateReferenceVirtualValue(
        SemanticModelAdapter model,
        VirtualValuesContainer container,
        SyntaxNode node,
        CancellationToken cancellationToken = default
    )
    {
        // Expressions go through lookup by expression; any other node is treated as a declarator.
        if (node is ExpressionSyntax expression)
        {
            return GetOrCreateReferenceVirtualValue(model, container, expression, cancellationToken);
        }

        return GetOrCreateReferenceVirtualValue(model, container, node);
    }

    public static ReferenceVirtualValue GetOrCreateReferenceVirtualValue(
        SemanticModelAdapter model,
        VirtualValuesContainer container,
        ExpressionSyntax expression,
        CancellationToken cancellationToken = default
    )
    {
        // Full-expression analysis is off, so only constants and the directly tracked variable are
        // considered. The descend flags have no effect in this mode.
        var value = GetReferenceVirtualValueOrNull(
            model,
            container,
            expression,
            analyzeFullExpression: false,
            cancellationToken,
            descendOutOfInvocation: true,
            descendOutOfAssignment: true
        );

        // When nothing is tracked yet, a variable is registered for the expression with the owner
        // found by GetOwner. Later lookups of the same expression then return this instance.
        return value ?? CreateReferenceVirtualValue(model, container, expression, owner: GetOwner(expression));
    }

    public static ReferenceVirtualValue GetOrCreateReferenceVirtualValue(
        SemanticModelAdapter model,
        VirtualValuesContainer container,
        SyntaxNode declarator
    )
    {
        // Declarators and parameters have no owner expression, so new variables for them are
        // registered with a null owner.
        var variable = FindVirtualVariable<ReferenceVariable>(model, container.ReferenceVariables, declarator);
        return variable?.Value ?? CreateReferenceVirtualValue(model, container, node: declarator, owner: null);
    }

    public static ReferenceVirtualValue GetOrCreateReferenceVirtualValue(
        SemanticModelAdapter model,
        VirtualValuesContainer container,
        ParameterSyntax node
    )
    {
        var variable = FindVirtualVariable<ReferenceVariable>(model, container.ReferenceVariables, node);
        return variable?.Value ?? CreateReferenceVirtualValue(model, container, node, owner: null);
    }

    /// <summary>
    /// The model parameter is not used; the new default value is stored in the container and the
    /// same instance is returned, so writes through it update the tracked state.
    /// </summary>
    private static ReferenceVirtualValue CreateReferenceVirtualValue(
        SemanticModelAdapter model,
        VirtualValuesContainer container,
        SyntaxNode node,
        ExpressionSyntax? owner
    )
    {
        var referenceValue = new ReferenceVirtualValue();
        container.AddReferenceVariable(new ReferenceVariable(node, owner: owner, referenceValue));

        return referenceValue;
    }

    /// <summary>
    /// Only variables already present in the target are updated, and absent ones are ignored.
    /// Assigned and ReAssigned are OR-ed, so either side having assigned counts.
    /// </summary>
    public static void CopyAssignedContainersAfterLoop(
        SemanticModelAdapter model,
        VirtualValuesContainer from,
        VirtualValuesContainer to,
        bool preserveToContainerLastChecks = false
    )
    {
        foreach (var variable in from)
        {
            var toVar = FindVirtualVariable(model, to, variable);
            if (toVar is not null)
            {
                toVar.GetValue().Assigned |= variable.GetValue().Assigned;
                if (toVar is ReferenceVariable variableTo)
                {
                    var variableFrom = (ReferenceVariable)variable;
                    variableTo.Value.ReAssigned |= variableFrom.Value.ReAssigned;
                    // If the source reassigned the variable, SetLastOfNodes clears both nodes,
                    // because checks and accesses from before the reassignment no longer apply.
                    // Otherwise the later nodes are written unless preserveToContainerLastChecks
                    // is set.
                    var reassigned = variableFrom.Value.ReAssigned;
                    var lastAccessNode = GetLastOfNodes(variableTo.Value.LastAccessNode, variableFrom.Value.LastAccessNode);
                    var lastNullCheck = GetLastOfNodes(variableTo.Value.LastNullCheck, variableFrom.Value.LastNullCheck);
                    var rewriteCondition = !preserveToContainerLastChecks;
                    SetLastOfNodes(variableTo, lastAccessNode, lastNullCheck, reassigned, rewriteCondition);
                }
            }
        }
    }

    public static void CopyVirtualValuesContainers(
        SemanticModelAdapter model,
        VirtualValuesContainer from,
        VirtualValuesContainer to,
        bool copyAssignments = false,
        bool copyAssignedOnly = false,
        bool skipOwnerNotNull = false
    )
    {
        // A snapshot list of the source is taken, so adding to the target cannot disturb the
        // iteration even if both are the same container.
        CopyVirtualValuesContainers(model, from.AllVariables.ToList(), to, copyAssignments, copyAssignedOnly, skipOwnerNotNull);
    }

    public static void CopyVirtualValuesContainers(
        SemanticModelAdapter model,
        List<IVirtualVariable> from,
        VirtualValuesContainer to,
        bool copyAssignments = false,
        bool copyAssignedOnly = false,
        bool skipOwnerNotNull = false
    )
    {
        foreach (var variable in from)
        {
            // Variables whose value carries the OwnerNotNull contract are not copied at all when
            // skipOwnerNotNull is set.
            if (skipOwnerNotNull && variable.GetValue().ContractType == ContractType.OwnerNotNull)
            {
                continue;
            }

            var toVariable = FindVirtualVariable(model, to, variable);
            if (toVariable is not null)
            {
                // copyAssignedOnly only filters variables that already exist in the target; absent
                // variables are still cloned below.
                if (copyAssignedOnly && !variable.GetValue().Assigned)
                {
                    continue;
                }

                toVariable.GetValue().CopyFrom(variable.GetValue(), copyAssignments, copyAnnotations: true);
                // The copied value keeps a Parent link to the source value it was copied from.
                toVariable.GetValue().Parent = variable.GetValue();
            }
            else
            {
                to.Add(variable.Clone());
            }
        }

        // Member values are synchronised once after all copies, so owners and members reflect the
        // final state.
        to.SyncMemberValues(model);
    }

    /// <summary>
    /// Existing variables in the container keep their values; only variables with no counterpart
    /// are added, as clones.
    /// </summary>
    public static void AddAbsentVariablesToContainer(
        SemanticModelAdapter model,
        VirtualValuesContainer container,
        List<IVirtualVariable> variables)
    {
        foreach (var variable in variables)
        {
            var absentVariable = FindVirtualVariable(model, container, variable);
            if (absentVariable is null)
            {
                container.Add(variable.Clone());
            }
        }
    }

    /// <summary>
    /// An empty sequence gives an empty container, and later merges go through
    /// MergeVirtualValuesContainers.
    /// </summary>
    public static VirtualValuesContainer MergeMultipleContainers(
        IEnumerable<VirtualValuesContainer> containers,
        SemanticModelAdapter model,
        bool mergeAssigned,
        bool initializeWithDefault = false,
        bool ensureVariables = false)
    {
        var final = new VirtualValuesContainer();
        var merge = false;
        foreach (var container in containers)
        {
            // The first container always lands in the empty result as full clones; only later
            // containers can introduce variables with default values. Example: x appears only in
            // the second container, so with initializeWithDefault it enters as the default value,
            // not as the second container's value.
            MergeVirtualValuesContainers(
                model,
                container,
                final,
                merge && initializeWithDefault,
                mergeAssigned: mergeAssigned,
                ensureVariables: ensureVariables);
            merge = true;
        }

        return final;
    }

    public static void MergeVirtualValuesContainers(
        SemanticModelAdapter model,
        VirtualValuesContainer from,
        VirtualValuesContainer to,
        bool initializeWithDefault,
        bool mergeAssigned = true,
        bool twoWayAssignmentMerge = true,
        bool intersectParamAnnotations = false,
        bool unionIntegersRelAnnotations = false,
        bool ensureVariables = false)
    {
        // Before the loop, the source and a snapshot of the target's variables are passed to
        // EnsureVirtualVariables.
        if (ensureVariables)
        {
            EnsureVirtualVariables(model, from, to.AllVariables.ToList());
        }

        foreach (var fromVar in from)
        {
            SyntaxNode? lastAccessNode = null;
            SyntaxNode? lastNullCheck = null;
            var fromVarAsRef = fromVar as ReferenceVariable;
            var toVar = FindVirtualVariable(model, to, fromVar);
            var toVarAsRef = toVar as ReferenceVariable;

            if (toVar is not null)
            {
                // The target's nodes are captured before the join below so that afterwards the
                // later of the target's and source's nodes can be kept.
                lastAccessNode = toVarAsRef?.Value.LastAccessNode;
                lastNullCheck = toVarAsRef?.Value.LastNullCheck;

                HashSet<VariableAnnotation<OriginType>>? origins = null;
                HashSet<VariableAnnotation<OriginType>>? fromOrigins = null;
                // Parameter origins are kept only if both sides have them. Example: target {p1,
                // p2} and source {p2} leave only p2. If the target has none, the source's are not
                // collected and all Parameter origins are removed.
                if (intersectParamAnnotations)
                {
                    foreach (var value in toVar.GetValue().Annotations)
                    {
                        if (value is VariableAnnotation<OriginType> { Type: OriginType.Parameter } anno)
                        {
                            origins ??= [];
                            origins.Add(anno);
                        }
                    }

                    if (origins is not null)
                    {
                        foreach (var value in fromVar.GetValue().Annotations)
                        {
                            if (value is VariableAnnotation<OriginType> { Type: OriginType.Parameter } anno)
                            {
                                fromOrigins ??= [];
                                fromOrigins?.Add(anno);
                            }
                        }
                    }
                }

                var toValue = toVar.GetValue();
                List<VariableAnnotation<OriginType>>? integersRelOrigins = null;
                // Integer relation annotations of the target are saved before the OR, then
                // restored after it, together with the source's integer-relation and
                // reference-relation annotations.
                if (unionIntegersRelAnnotations && toValue is IntegerVirtualValue)
                {
                    integersRelOrigins = toValue.FindAnnotations(OriginType.IntegersRelation).ToList();
                }

                // A placeholder (DummyVirtualValue) has no value to join, and its operators throw.
                if (toValue is not DummyVirtualValue && fromVar.GetValue() is not DummyVirtualValue)
                    toValue.CopyFrom(toVar.GetValue().OrOperator(fromVar.GetValue()));
                if (integersRelOrigins is not null)
                {
                    toValue.RemoveAnnotations(OriginType.IntegersRelation);
                    toValue.AppendAnnotations(integersRelOrigins);
                    toValue.AppendAnnotations(fromVar.GetValue().FindAnnotations(OriginType.IntegersRelation));
                    toValue.AppendAnnotations(fromVar.GetValue().FindAnnotations(OriginType.RelationOfRefsAnnotation));
                }

                if (intersectParamAnnotations)
                {
                    toValue.RemoveAnnotations(OriginType.Parameter);
                    if (fromOrigins is not null && origins is not null)
                    {
                        fromOrigins.IntersectWith(origins);
                        foreach (var anno in fromOrigins)
                        {
                            toValue.AppendOrigin(anno.OriginatingNode, anno.Type);
                        }
                    }
                }
            }
            else
            {
                // A variable absent from the target is cloned. With initializeWithDefault the
                // clone has the default value and no last nodes, so it carries no state from this
                // path.
                toVar = initializeWithDefault ? fromVar.CloneWithDefaultValue() : fromVar.Clone();
                toVarAsRef = toVar as ReferenceVariable;
                lastAccessNode = initializeWithDefault ? null : fromVarAsRef?.Value.LastAccessNode;
                lastNullCheck = initializeWithDefault ? null : fromVarAsRef?.Value.LastNullCheck;
                to.Add(toVar);
            }

            // Without mergeAssigned both flags are cleared instead of combined.
            if (mergeAssigned)
            {
                toVar.GetValue().Assigned |= fromVar.GetValue().Assigned;
                if (toVarAsRef is not null)
                {
                    // The null-forgiving operator assumes the source variable is a reference
                    // variable whenever the target one is.
                    toVarAsRef.Value.ReAssigned |= fromVarAsRef!.Value.ReAssigned;
                }
            }
            else
            {
                toVar.GetValue().Assigned = false;
                if (toVarAsRef is not null)
                {
                    toVarAsRef.Value.ReAssigned = false;
                }
            }

            // Nodes are cleared when the source reassigned the variable, or, with
            // twoWayAssignmentMerge, when the target's ReAssigned is set after the step above.
            // Otherwise the later of each node pair is written.
            if (toVarAsRef is not null)
            {
                SetLastOfNodes(
                    toVarAsRef,
                    GetLastOfNodes(fromVarAsRef!.Value.LastAccessNode, lastAccessNode),
                    GetLastOfNodes(fromVarAsRef.Value.LastNullCheck, lastNullCheck),
                    setToNullCondition: fromVarAsRef.Value.ReAssigned || (twoWayAssignmentMerge && toVarAsRef.Value.ReAssigned),
                    rewriteCondition: true);
            }
        }

        // Owner values are synced once, after every variable has been merged.
        to.SyncOwnerValues();
    }

    /// <summary>
    /// Returns at most four variables, one per kind (reference, integer, string, boolean), all
    /// bound to node and owner. For each kind only the last variable of that kind on each side is
    /// used.
    /// </summary>
    public static List<IVirtualVariable> MergeVariablesOr(
        SyntaxNode node,
        IEnumerable<IVirtualVariable> left,
        IEnumerable<IVirtualVariable> right,
        ExpressionSyntax? owner = null
    )
    {
        var result = new List<IVirtualVariable>(2);

        var leftV = left.OfType<ReferenceVariable>().LastOrDefault()?.Value;
        var rightV = right.OfType<ReferenceVariable>().LastOrDefault()?.Value;
        if (leftV is not null || rightV is not null)
        {
            // A side with no reference variable counts as not null, so a reference on the other
            // side is OR-ed with a not-null value.
            leftV ??= new ReferenceVirtualValue(isNull: false);
            rightV ??= new ReferenceVirtualValue(isNull: false);
            result.Add(new ReferenceVariable(node, owner: owner, leftV | rightV));
        }

        var leftI = left.OfType<IntegerVariable>().LastOrDefault()?.Value;
        var rightI = right.OfType<IntegerVariable>().LastOrDefault()?.Value;
        if (leftI is not null || rightI is not null)
        {
            // Missing integer, string and boolean sides are new default values; an integer default
            // has SpecialType.None.
            leftI ??= new IntegerVirtualValue(SpecialType.None);
            rightI ??= new IntegerVirtualValue(SpecialType.None);
            result.Add(new IntegerVariable(node, owner: owner, leftI | rightI));
        }

        var leftS = left.OfType<StringVariable>().LastOrDefault()?.Value;
        var rightS = right.OfType<StringVariable>().LastOrDefault()?.Value;
        if (leftS is not null || rightS is not null)
        {
            leftS ??= new StringVirtualValue();
            rightS ??= new StringVirtualValue();
            result.Add(new StringVariable(node, owner: owner, leftS | rightS));
        }

        var leftB = left.OfType<BooleanVariable>().LastOrDefault()?.Value;
        var rightB = right.OfType<BooleanVariable>().LastOrDefault()?.Value;
        if (leftB is not null || rightB is not null)
        {
            leftB ??= new BooleanVirtualValue();
            rightB ??= new BooleanVirtualValue();
            result.Add(new BooleanVariable(node, owner: owner, leftB | rightB));
        }

        return result;
    }

    public static void SetLastOfNodes(
        ReferenceVariable toVar,
        SyntaxNode? lastAccessNode,
        SyntaxNode? lastNullCheck,
        bool setToNullCondition,
        bool rewriteCondition = true
    )
    {
        SetLastOfNodes(toVar.Value, lastAccessNode, lastNullCheck, setToNullCondition, rewriteCondition);
    }

    /// <summary>
    /// setToNullCondition takes priority and clears both nodes; with neither flag set the value is
    /// left unchanged.
    /// </summary>
    public static void SetLastOfNodes(
        ReferenceVirtualValue toVal,
        SyntaxNode? lastAccessNode,
        SyntaxNode? lastNullCheck,
        bool setToNullCondition,
        bool rewriteCondition = true
    )
    {
        if (setToNullCondition)
        {
            toVal.LastAccessNode = null;
            toVal.LastNullCheck = null;
        }
        else if (rewriteCondition)
        {
            toVal.LastAccessNode = lastAccessNode;
            toVal.LastNullCheck = lastNullCheck;
        }
    }

    public static SyntaxNode? GetLastOfNodes(SyntaxNode? leftNode, SyntaxNode? rightNode)
    {
        if (leftNode is null && rightNode is null)
        {
            return null;
        }

        var leftLine = leftNode?.GetLineNumber() ?? 0;
        var rightLine = rightNode?.GetLineNumber() ?? 0;
        return leftLine < rightLine ? rightNode : leftNode;
    }

    /// <summary>
    /// Records expression as the variable's last access node, but only when its null state is still
    /// in question.
    /// </summary>
    private static void SetLastAccessNodeCore(
        SemanticModelAdapter model,
        ExpressionSyntax expression,
        VirtualValuesContainer container,
        bool analyzeFullExpression,
        CancellationToken cancellationToken
    )
    {
        // Accesses in a for loop's incrementors are not recorded.
        if (expression.IsInsideForIncrementors())
        {
            return;
        }

        var fullExpression = expression.GetFullExpression();
        var invocationExpressions = fullExpression
            ?.DescendantNodesAndSelf()
            .OfType<InvocationExpressionSyntax>()
            .ToList();

        if (invocationExpressions is not null)
        {
            foreach (var invocation in invocationExpressions)
            {
                foreach (var argument in invocation.ArgumentList.Arguments)
                {
                    // An expression passed by ref or out to any invocation in its full expression,
                    // nested ones included, is being written rather than dereferenced, so nothing
                    // is recorded.
                    if (argument.RefOrOutKeyword.IsKindEqual(SyntaxKind.RefKeyword, SyntaxKind.OutKeyword)
                        && AreNodesEqual(model, argument.Expression, expression))
                    {
                        return;
                    }
                }
            }
        }

        // The type comes from the expression's symbol, so expressions without a symbol are
        // skipped.
        var typeSymbol = model.GetSymbol(expression).GetTypeSymbol();
        if (typeSymbol.IsReferenceTypeOrNullable())
        {
            var value = GetReferenceVirtualValue(model, container, expression, analyzeFullExpression, cancellationToken);
            // Recording requires a non-empty value that is not known to be not null (State Set
            // with IsNull false skips it), no null-forgiving annotation, no volatile member and no
            // nameof context. Example: a variable already proven not null is not recorded.
            if (value.State != VirtualState.Empty && (value.State != VirtualState.Set || value.IsNull != false) && !value.ContainsAnnotation(OriginType.NullSuppressed)
                && !IsVolatile(model, expression) && !expression.IsInsideNameof())
            {
                // A variable is registered first if needed, so the access is recorded even for
                // expressions not yet tracked.
                container.EnsureReferenceVariable(model, expression);
                var variable = FindVirtualVariable<ReferenceVariable>(model, container.ReferenceVariables, expression);
                if (variable is not null)
                {
                    variable.Value.LastAccessNode = expression;
                }
            }
        }
    }

    public static void SetLastAccessNode(
        SemanticModelAdapter model,
        MemberAccessExpressionSyntax memberAccess,
        VirtualValuesContainer container,
        bool analyzeFullExpression,
        CancellationToken cancellationToken
    )
    {
        // Members usable on a null receiver, per IsNullableMemberOrExtensionMethod, are not
        // dereferences. For others, the access is recorded on the receiver: for a.b, on a.
        if (model.IsNullableMemberOrExtensionMethod(memberAccess))
        {
            return;
        }

        SetLastAccessNodeCore(model, memberAccess.Expression, container, analyzeFullExpression, cancellationToken);
    }
}
