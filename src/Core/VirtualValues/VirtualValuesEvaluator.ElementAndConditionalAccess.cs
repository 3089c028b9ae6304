/*
 * Evaluates indexer access, null-conditional access, ternary, parenthesized, cast and checked
 * expressions into virtual variables, storing each node's list in Results, mostly after its
 * children have been visited, so a parent reads what its operands produced. Branching constructs
 * push a cloned or condition-specific container onto Containers while one branch is visited and
 * pop it afterwards, so state learned inside that branch does not reach the outer container.
 * Wrapper nodes such as parentheses and checked expressions reuse the inner node's entries. The
 * three private helpers narrow variables from == and != comparisons over integer operands, or over
 * booleans paired with invocations or IsNullOrEmpty/IsNullOrWhiteSpace calls.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
{
    /// <summary>
    /// Children are visited first, then the variables for the access itself are taken; that list is
    /// stored only if no result for node exists by the end, after the taint annotation, the
    /// annotation transfer and the stop-node check have run.
    /// </summary>
    public override void VisitElementAccessExpression(ElementAccessExpressionSyntax node)
    {
        // Static local function, so the evaluator is passed in as inst. A taint annotation with
        // extended transmission is attached only when the symbol bound to the access is a property
        // whose annotation marks it as a tainted data source; a null annotation fails the property
        // pattern and adds nothing.
        static void AppendTaintAnnotation(
            ElementAccessExpressionSyntax node,
            VirtualValuesEvaluator inst
        )
        {
            if (
                inst.Model.GetPropertyAnnotation(inst.Model.GetSymbol(node) as IPropertySymbol)
                    is { TaintedDataSource: true }
            )
            {
                var taintAnnotation = new TaintAnnotation(node);
                inst.AppendInitialAnnotationToResults(
                    taintAnnotation,
                    node,
                    TransmissionMode.ExtendedTransmission
                );
            }
        }

        // When GetConstant reports true, the access is finished here: this method visits no
        // children, adds no annotation and stores no result.
        if (GetConstant(node))
            return;

        // Children are walked before the access is read, so the indexed expression and its
        // arguments already have their entries in Results.
        base.VisitElementAccessExpression(node);

        var elementAccessNodeVariables = GetVirtualVariables(
            node);

        AppendTaintAnnotation(node, this);

        TransferAnnotationInsideElementAccess(node);

        CheckStopNode(node);

        if (!Results.ContainsKey(node))
            Results.Add(node, elementAccessNodeVariables);
    }

    /// <summary>
    /// Copies annotations from the indexed expression onto the access, keeping each annotation's
    /// transmission mode. The copy is skipped only when the expression resolves to a variable
    /// declarator whose initializer is an object or array creation that itself has an initializer,
    /// as in var a = new[] { x }; followed by a[0]. Any other declaring syntax, or a declarator
    /// without such an initializer, still transfers.
    /// </summary>
    private void TransferAnnotationInsideElementAccess(ElementAccessExpressionSyntax node)
    {
        if (
            node.Expression.GetDeclaringSyntax(Model)
                is not VariableDeclaratorSyntax
                {
                    Initializer.Value: ObjectCreationExpressionSyntax
                    {
                        Initializer: not null,
                    } or ArrayCreationExpressionSyntax { Initializer: not null },
                }
        )
        {
            TransferAnnotationsToResults(
                node.Expression,
                (annotationsGroup, attribute) =>
                    AppendAnnotationsGroupToResults(
                        annotationsGroup,
                        node,
                        attribute.TransmissionMode
                    )
            );
        }
    }

    /// <summary>
    /// Handles the [i] part of a ?[i] access. Unlike VisitElementAccessExpression, no children are
    /// visited, and the result is added without a ContainsKey check.
    /// </summary>
    public override void VisitElementBindingExpression(ElementBindingExpressionSyntax node)
    {
        if (GetConstant(node))
            return;

        CheckStopNode(node, false);

        Results.Add(
            node,
            GetVirtualVariables(
                node)
        );
    }

    /// <summary>
    /// Evaluates a?.b in three phases: the left operand in the current container, the right part in
    /// a cloned container where the left operand is treated as accessed, and then a combined result
    /// list. When GetConstant is false, the stored list holds at least one reference variable. That
    /// variable is derived from the left operand's result, or it is created fresh with a
    /// null-conditional, unknown-null value.
    /// </summary>
    public override void VisitConditionalAccessExpression(ConditionalAccessExpressionSyntax node)
    {
        if (GetConstant(node))
            return;

        // The left side is visited against the outer container, so its result and side effects are
        // recorded before the clone is taken.
        node.Expression.Accept(this);

        // The clone gives the WhenNotNull part its own state. The accessed variable is marked
        // non-constant there; when none is found, a new reference variable for the expression is
        // added to the clone instead.
        var leftSubContainer = Container.Clone();
        var accessingVariable = VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(
            Model,
            leftSubContainer.ReferenceVariables,
            node.Expression
        );
        if (accessingVariable != null)
            accessingVariable.Value.ExcludeConstant();
        else
            leftSubContainer.AddReferenceVariable(
                new ReferenceVariable(
                    node.Expression,
                    VirtualValuesUtils.GetOwner(node.Expression),
                    new ReferenceVirtualValue(false)
                )
            );

        // Push, visit and pop must stay paired; whatever the WhenNotNull part learns is discarded
        // together with the clone once it is popped.
        Containers.Push(leftSubContainer);
        node.WhenNotNull.Accept(this);
        Containers.Pop();

        var variables = new List<IVirtualVariable>(2);

        // The left operand's first reference variable is combined through & with a
        // null-conditional, unknown-null value, keeping its node, owner and constness; the count
        // is copied onto the new value first.
        if (Results.ContainsKey(node.Expression))
        {
            var expressionVariable = Results[node.Expression].OfType<ReferenceVariable>().FirstOrDefault();

            if (expressionVariable != null)
            {
                var value = new ReferenceVirtualValue(VirtualState.NullCondition, NullState.Unknown);
                value.Count.CopyFrom(expressionVariable.Value.Count);

                variables.Add(
                    new ReferenceVariable(
                        expressionVariable.Node,
                        expressionVariable.Owner,
                        expressionVariable.Value & value,
                        expressionVariable.IsConstant
                    )
                );
            }
        }

        if (Results.ContainsKey(node.WhenNotNull))
        {
            // Built from item.Clone(), so the reset loop below works on these copies rather than
            // directly on the variables stored for WhenNotNull.
            var simpleNameVariables = Results[node.WhenNotNull].ConvertAll(item => item.Clone());

            var refVar = variables.OfType<ReferenceVariable>().FirstOrDefault();
            // When the left operand may be null (no reference variable, or IsNull not false),
            // every right-hand value is reset to its default, because the member access does not
            // run for a null receiver. A right-hand value without a tainted-object annotation also
            // strips that annotation from the combined left reference variable.
            if (refVar == null || refVar.Value.IsNull != false)
            {
                foreach (var variable in simpleNameVariables)
                {
                    if (!variable.GetValue().ContainsAnnotation(OriginType.TaintedObject))
                        variables.OfType<ReferenceVariable>()
                            .FirstOrDefault()
                            ?.Value.RemoveAnnotations(OriginType.TaintedObject);

                    variable.GetValue().ResetToDefault(true);
                }
            }

            variables.AddRange(simpleNameVariables);
        }

        // Fallback so the result carries a reference variable for the left operand even when the
        // left operand produced no result of its own.
        if (!variables.OfType<ReferenceVariable>().Any())
        {
            variables.Add(
                new ReferenceVariable(
                    node.Expression,
                    VirtualValuesUtils.GetOwner(node.Expression),
                    new ReferenceVirtualValue(VirtualState.NullCondition, NullState.Unknown)
                )
            );
        }

        if (variables.Count == 0)
            variables.Add(new DummyVariable(node, null, new DummyVirtualValue()));

        Results.Add(node, variables);
        CheckStopNode(node);
    }

    /// <summary>
    /// Evaluates c ? a : b. A separate evaluator supplies the containers that hold when the
    /// condition is true and when it is false, and each branch is visited under its own container.
    /// The method then either picks one branch's results, when the condition evaluates to a known
    /// boolean, or merges both branches pairwise.
    /// </summary>
    public override void VisitConditionalExpression(ConditionalExpressionSyntax node)
    {
        // Containers.First() is read before anything is pushed, so both evaluators start from the
        // state in effect at the ternary itself.
        var currentContainer = Containers.First();
        var condEvaluator = new VirtualValuesEvaluator(
            Model,
            node.Condition,
            currentContainer,
            _cancellationToken
        );
        var (trueContainer, falseContainer) = condEvaluator.GetTrueAndFalseContainersInternal(
            false,
            false,
            true,
            true,
            true,
            false
        );

        // The condition is also visited on this evaluator so that its own results are recorded.
        // The branch containers were already computed from the state before this visit.
        node.Condition.Accept(this);

        Containers.Push(trueContainer);
        node.WhenTrue.Accept(this);
        Containers.Pop();

        Containers.Push(falseContainer);
        node.WhenFalse.Accept(this);
        Containers.Pop();

        // When WhenFalse, after parentheses, is a jump, as in c ? x : throw e, the ternary's value
        // can only come from WhenTrue. The WhenTrue variables are therefore returned with a Throw
        // contract pointing at the jump node, and no merging or boolean-state step runs. A null
        // from SelectOrNull becomes an empty list.
        if (
            Results.ContainsKey(node.WhenTrue)
            && VirtualValuesUtils.IsJumpKind(
                node.WhenFalse.SkipParenthesize().Kind(),
                VirtualValuesUtils.JumpKind.AllJumps
            )
        )
        {
            var throwVariables = Results[node.WhenTrue];

            Results.Add(
                node,
                throwVariables.SelectOrNull(throwVar =>
                {
                    _ = throwVar.Clone();
                    throwVar.GetValue().SetContract(node.WhenFalse.SkipParenthesize(), ContractType.Throw);
                    return throwVar;
                }) ?? []
            );

            return;
        }

        var whenTrue = node.WhenTrue.SkipParenthesize();
        var whenFalse = node.WhenFalse.SkipParenthesize();

        // Without results for both branches, nothing is stored for the ternary and the
        // boolean-state step below is skipped as well.
        if (!(Results.ContainsKey(whenTrue) && Results.ContainsKey(whenFalse)))
            return;

        var variablesTrue = Results[whenTrue];
        var variablesFalse = Results[whenFalse];

        // A second evaluator decides the condition. A definite true or false selects that branch's
        // list as it is, while a null result falls through to merging.
        var booleanEvaluator = new BooleanVirtualValuesEvaluator(
            Model,
            node.Condition,
            currentContainer,
            false,
            false,
            _cancellationToken
        );
        if (booleanEvaluator.Evaluate() is { } conditionIsTrue)
        {
            if (conditionIsTrue)
                Results.Add(node, variablesTrue);
            else
                Results.Add(node, variablesFalse);
        }
        else
        {
            // Every true-branch variable is paired with every false-branch variable. A merged
            // variable is produced only for a pair of the same kind; its value combines both
            // through |, and it is constant only if both sides are. For example, two true-branch
            // and three false-branch integer variables give six merged integer variables, and a
            // boolean paired with a string gives none.
            var variables = new List<IVirtualVariable>();
            foreach (var valueTrue in variablesTrue)
            foreach (var valueFalse in variablesFalse)
            {
                if (valueTrue is BooleanVariable && valueFalse is BooleanVariable)
                    variables.Add(
                        new BooleanVariable(
                            node,
                            null,
                            ((BooleanVariable)valueTrue).Value | ((BooleanVariable)valueFalse).Value,
                            valueTrue.GetIsConstant() && valueFalse.GetIsConstant()
                        )
                    );

                if (valueTrue is IntegerVariable && valueFalse is IntegerVariable)
                    variables.Add(
                        new IntegerVariable(
                            node,
                            null,
                            ((IntegerVariable)valueTrue).Value | ((IntegerVariable)valueFalse).Value,
                            valueTrue.GetIsConstant() && valueFalse.GetIsConstant()
                        )
                    );

                if (valueTrue is StringVariable && valueFalse is StringVariable)
                    variables.Add(
                        new StringVariable(
                            node,
                            null,
                            ((StringVariable)valueTrue).Value | ((StringVariable)valueFalse).Value,
                            valueTrue.GetIsConstant() && valueFalse.GetIsConstant()
                        )
                    );

                if (valueTrue is ReferenceVariable && valueFalse is ReferenceVariable)
                {
                    variables.Add(
                        new ReferenceVariable(
                            node,
                            null,
                            ((ReferenceVariable)valueTrue).Value | ((ReferenceVariable)valueFalse).Value,
                            valueTrue.GetIsConstant() && valueFalse.GetIsConstant()
                        )
                    );

                    // If either side's reference value carries a destroy state other than None,
                    // the merged reference is marked PotentialDestroyed with that side's destroy
                    // node and source type. The true side is checked first and wins when both
                    // sides have a destroy state.
                    if (
                        ((ReferenceVariable)valueTrue).Value.GetUnityObjDestroyState(
                            out var destroyNode,
                            out var sourceType
                        ) != UnityObjectDestroyState.None
                    )
                    {
                        var variable = variables.Last() as ReferenceVariable;
                        variable?.Value.SetUnityObjDestroyState(
                            UnityObjectDestroyState.PotentialDestroyed,
                            destroyNode,
                            sourceType
                        );
                    }
                    else if (
                        ((ReferenceVariable)valueFalse).Value.GetUnityObjDestroyState(
                            out destroyNode,
                            out sourceType
                        ) != UnityObjectDestroyState.None
                    )
                    {
                        var variable = variables.Last() as ReferenceVariable;
                        variable?.Value.SetUnityObjDestroyState(
                            UnityObjectDestroyState.PotentialDestroyed,
                            destroyNode,
                            sourceType
                        );
                    }
                }
            }

            // When the ternary is directly awaited (ignoring parentheses) and has no entry yet,
            // the merged list is stored under the await expression instead of under the ternary.
            if (node.ParentSkippingParenthesized() is AwaitExpressionSyntax awaitExpression && !Results.ContainsKey(node))
                Results.Add(awaitExpression, variables);
            
            else Results.Add(node, variables);
        }

        // For a boolean ternary whose branches both produced boolean variables bound to the branch
        // nodes themselves, the branch states that make the ternary yield the tested outcome are
        // appended to its results. The tested outcome is true, or false when the ternary is
        // negated.
        var resultType = Model.GetTypeSymbol(node);
        if (resultType?.SpecialType == SpecialType.System_Boolean
            && Results[whenTrue].FirstOrDefault(v => v is BooleanVariable && v.GetNode() == whenTrue) is BooleanVariable booleanVarTrue
            && Results[whenFalse].FirstOrDefault(v => v is BooleanVariable && v.GetNode() == whenFalse) is BooleanVariable booleanVarFalse
        )
        {
            var isNegated = IsNegated(node);

            // When both branches give the same value and it matches the tested outcome, either
            // branch may be taken. The false container is then merged into a clone of the true
            // container, and the merged variables are appended. For c ? true : true, not negated,
            // true equals !false, so the merged state is used.
            if (booleanVarTrue.Value.Value == booleanVarFalse.Value.Value)
            {
                if (booleanVarTrue.Value.Value == !isNegated)
                {
                    var tmpTrueContainer = trueContainer.Clone();
                    VirtualValuesUtils.MergeVirtualValuesContainers(
                        Model,
                        falseContainer,
                        tmpTrueContainer, false);

                    Results[node].AddRange(tmpTrueContainer.AllVariables);
                }
            }
            else if (booleanVarTrue.Value.State == VirtualState.Set && booleanVarTrue.Value.Value == !isNegated)
            {
                // Only the true branch yields the tested outcome, for example c ? true : false
                // with no negation, so the true container's state is appended.
                Results[node].AddRange(trueContainer.AllVariables);
            }
            else if (booleanVarFalse.Value.State == VirtualState.Set && booleanVarFalse.Value.Value == !isNegated)
            {
                // This is the mirror case: only the false branch yields the tested outcome, as in
                // c ? false : true with no negation.
                Results[node].AddRange(falseContainer.AllVariables);
            }
        }
    }

    /// <summary>
    /// Forwards the inner expression's results, throw variables and intermediate values to the
    /// parentheses node, so a lookup by either node finds them; the inner node's entries are reused
    /// rather than rebuilt.
    /// </summary>
    public override void VisitParenthesizedExpression(ParenthesizedExpressionSyntax node)
    {
        base.VisitParenthesizedExpression(node);

        if (Results.ContainsKey(node.Expression))
            Results.Add(node, Results[node.Expression]);

        if (ThrowVariables.ContainsKey(node.Expression))
            ThrowVariables.Add(node, ThrowVariables[node.Expression]);

        if (IntermediateValues.ContainsKey(node.Expression))
            IntermediateValues.Add(node, IntermediateValues[node.Expression]);
    }

    /// <summary>
    /// Integer values are recomputed for the cast's target type through EvaluateCast, which
    /// produces a new variable with the same node, owner and constness. Reference variables keep
    /// their identity but record an explicit-cast utilization event holding a clone of their
    /// current value. Every other variable passes through unchanged, and nothing is stored if the
    /// operand has no result.
    /// </summary>
    public override void VisitCastExpression(CastExpressionSyntax node)
    {
        base.VisitCastExpression(node);

        if (Results.ContainsKey(node.Expression))
        {
            var variables = new List<IVirtualVariable>(Results[node.Expression].Count);

            foreach (var variable in Results[node.Expression])
            {
                if (variable is IntegerVariable integerVariable)
                {
                    var targetSpecialType = Model.GetTypeSymbol(node).GetSpecialType();
                    var value = IntegerVirtualValue.EvaluateCast(
                        integerVariable.Value,
                        targetSpecialType
                    );
                    variables.Add(
                        new IntegerVariable(
                            integerVariable.Node,
                            integerVariable.Owner,
                            value,
                            integerVariable.IsConstant
                        )
                    );
                }
                else if (variable is ReferenceVariable referenceVariable)
                {
                    referenceVariable.Value.AppendUtilizationEvent(
                        node,
                        UtilizationEventType.ExplisitCast,
                        node,
                        variable.GetValue().Clone()
                    );

                    variables.Add(variable);
                }
                else
                {
                    variables.Add(variable);
                }
            }

            Results.Add(node, variables);
        }
    }

    /// <summary>
    /// Covers both checked(...) and unchecked(...), and only reuses the inner expression's result
    /// list; no overflow re-evaluation happens here.
    /// </summary>
    public override void VisitCheckedExpression(CheckedExpressionSyntax node)
    {
        base.VisitCheckedExpression(node);

        if (Results.ContainsKey(node.Expression))
            Results.Add(node, Results[node.Expression]);
    }

    /// <summary>
    /// Narrows integer operands of a == or != comparison by running Core twice: once with the left
    /// operand's variables and once with the right operand's, the second time with inverseLogic
    /// set. Each produced variable is appended to resultVars, and nothing is returned.
    /// </summary>
    private void ProcessCompareCoalesceOperationWithInteger(
        BinaryExpressionSyntax compareNode,
        SyntaxKind compareKind,
        List<IVirtualVariable> resultVars,
        List<IVirtualVariable> leftVars,
        List<IVirtualVariable> rightVars
    )
    {
        void Core(
            ExpressionSyntax exprNode,
            List<IVirtualVariable> variables,
            ExpressionSyntax valuesNode,
            List<IVirtualVariable> valueVariables,
            bool inverseLogic
        )
        {
            // When the other operand, after parentheses, is a ?? expression, each integer variable
            // is first limited to its members >= 1 and then combined with the other side through
            // GetCoalesceOpResults; otherwise the variables are used as given. For example, {0, 1,
            // 5} becomes {1, 5}. Since {-2, 0} keeps no member, it falls back to a single value
            // built from Minimum, or the type's default when Minimum has no value.
            var integers = valuesNode.SkipParenthesize().IsKind(SyntaxKind.CoalesceExpression)
                ? GetCoalesceOpResults<IntegerVariable>(
                    variables.ConvertAll(item =>
                    {
                        if (item is not IntegerVariable integerVariable)
                            return item;

                        var integersInInterval = integerVariable.Value.Integers
                            .Where(integer => integer >= 1)
                            .ToArray();

                        return new IntegerVariable(
                            integerVariable.Node,
                            integerVariable.Owner,
                            integersInInterval.Length > 0
                                ? new IntegerVirtualValue(integersInInterval)
                                : new IntegerVirtualValue(integerVariable.Value.Minimum.GetValueOrDefault()),
                            item.GetIsConstant()
                        );
                    }),
                    valueVariables
                ).Cast<IVirtualVariable>().ToList()
                : variables;

            // The other operand is narrowed by, or narrows by, its first integer: a ?. operand
            // also holds the null it may give, and an operand with no integer gives nothing.
            var valuesVariable = valueVariables.OfType<IntegerVariable>().FirstOrDefault();
            if (valuesVariable == null)
                return;

            foreach (var variable in integers.OfType<IntegerVariable>())
            {
                // Only variables whose value state is Set are narrowed; the others are skipped and
                // add nothing.
                if (variable.Value.State != VirtualState.Set)
                    continue;

                // exprNode != value || value != exprNode                   false
                // exprNode != value || value != value                      exprNode != valueMin
                // exprNode != value || value > value                       exprNode != min(value)
                // exprNode != value || value == value                      true
                // exprNode != value || value > min(value)                  true
                if (compareKind == SyntaxKind.NotEqualsExpression)
                {
                    if (inverseLogic)
                    {
                        // With inverted logic, the other operand is the one narrowed.
                        if (valuesVariable.Value.State != VirtualState.Set)
                            continue;

                        resultVars.Add(
                            new IntegerVariable(
                                valuesVariable.Node,
                                valuesVariable.Owner,
                                IntegerVirtualValue.ExceptInterval(
                                    valuesVariable.Value,
                                    variable.Value
                                ),
                                variable.IsConstant && valuesVariable.IsConstant
                            )
                        );
                    }
                    else
                    {
                        // Normal pass: the operand's own integer value has the other operand's
                        // first integer excluded through ExceptInterval.
                        resultVars.Add(
                            new IntegerVariable(
                                variable.Node,
                                variable.Owner,
                                IntegerVirtualValue.ExceptInterval(
                                    variable.Value,
                                    valuesVariable.Value
                                ),
                                variable.IsConstant && valuesVariable.IsConstant)
                        );
                    }
                }

                // e.g., exprNode == value || value != value                 exprNode == valueMax
                // e.g., exprNode == value || value == value                 true
                if (compareKind == SyntaxKind.EqualsExpression && inverseLogic == false)
                {
                    // For ==, only the normal pass contributes, and it is computed the same way as
                    // the != normal pass; the inverse pass adds nothing for ==.
                    resultVars.Add(
                        new IntegerVariable(
                            variable.Node,
                            variable.Owner,
                            IntegerVirtualValue.ExceptInterval(
                                variable.Value,
                                valuesVariable.Value
                            ),
                            variable.IsConstant && valuesVariable.IsConstant
                        )
                    );
                }
            }
        }

        // Normal pass: the left operand's integers against the right operand's first integer.
        Core(
            compareNode.Left,
            leftVars,
            compareNode.Right,
            rightVars,
            false
        );
        // Inverse pass: the right operand's integers against the left operand's first integer. For
        // != the produced variables still carry the left operand's node and owner, because the
        // narrowed value is that first left integer.
        Core(
            compareNode.Right,
            rightVars,
            compareNode.Left,
            leftVars,
            true
        );
    }

    /// <summary>
    /// Links a boolean constant on one side of a == or != to an invocation on the other side, and
    /// lets ProcessBooleanMethodsIndicatingCount narrow the invocation using the resulting polarity
    /// flag.
    /// </summary>
    private void ProcessBooleanMethodsIndicatingCountBinary(
        BinaryExpressionSyntax node,
        SyntaxKind kind,
        List<IVirtualVariable> resultVariables,
        List<IVirtualVariable> leftVars,
        List<IVirtualVariable> rightVars
    )
    {
        var leftBoolean = leftVars.OfType<BooleanVariable>();
        var rightBoolean = rightVars.OfType<BooleanVariable>();

        // && binds tighter than ||, so this returns when either side has more than one boolean
        // variable, or when neither side has any.
        if (leftBoolean.Count() > 1
            || rightBoolean.Count() > 1
            || !leftBoolean.Any()
            && !rightBoolean.Any())
            return;

        // The trick is that the first non-null expression should be an invocation
        // since non-null expression should be 'true' in the branch
        var actionToConditionalPair
            = new List<(InvocationExpressionSyntax, BooleanVariable)>();

        // Parentheses and prefix unary operators are stripped, and for a ?. operand the invocation
        // reached through the conditional-access chain is used, so list?.Any() can still be
        // paired.
        var leftNode = node.Left.SkipParenthesizeAndPrefixUnary();

        if (leftNode is ConditionalAccessExpressionSyntax leftConditionalAccess)
        {
            // Yep, it's possible
            leftNode = leftConditionalAccess.GetWhenNotNullSkippingConditionalAccess();
        }

        if (leftNode is InvocationExpressionSyntax leftInvocationExpression &&
            rightBoolean.Any()
           )
        {
            actionToConditionalPair.Add((leftInvocationExpression, rightBoolean.First()));
        }

        var rightNode = node.Right.SkipParenthesizeAndPrefixUnary();

        if (rightNode is ConditionalAccessExpressionSyntax rightConditionalAccess)
        {
            // Yep, it's possible
            rightNode = rightConditionalAccess.GetWhenNotNullSkippingConditionalAccess();
        }

        if (rightNode is InvocationExpressionSyntax rightInvocationExpression &&
            leftBoolean.Any()
           )
        {
            actionToConditionalPair.Add((rightInvocationExpression, leftBoolean.First()));
        }

        // Only Set booleans are used. The flag starts as IsNegated(invocation) and is flipped once
        // each for a negated binary node, a false constant and the != operator. For list.Any() ==
        // false with neither node negated, the flag goes from false to true because of the false
        // constant, is left alone by ==, and true is passed.
        foreach (var (invocation, boolean) in actionToConditionalPair)
        {
            if (boolean.Value.State == VirtualState.Set)
            {
                var notNullInsideBinary = IsNegated(invocation);
                if (IsNegated(node))
                    notNullInsideBinary = !notNullInsideBinary;

                if (!boolean.Value.Value)
                    notNullInsideBinary = !notNullInsideBinary;

                if (kind == SyntaxKind.NotEqualsExpression)
                    notNullInsideBinary = !notNullInsideBinary;

                ProcessBooleanMethodsIndicatingCount(
                    invocation,
                    resultVariables,
                    notNullInsideBinary
                );
            }
        }
    }

    /// <summary>
    /// Links a boolean constant on one side of == or != to a call recognized by IsIsNullOrEmpty or
    /// IsIsNullOrWhiteSpace on the other side, then hands the call and a polarity flag to the
    /// matching argument-values helper.
    /// </summary>
    private void ProcessIsNullOrEmptyOrWhitespaceBinary(
        BinaryExpressionSyntax node,
        SyntaxKind kind,
        List<IVirtualVariable> resultVariables,
        List<IVirtualVariable> leftVars,
        List<IVirtualVariable> rightVars
    )
    {
        var leftBoolean = leftVars.OfType<BooleanVariable>();
        var rightBoolean = rightVars.OfType<BooleanVariable>();

        if (leftBoolean.Count() > 1
            || rightBoolean.Count() > 1
            || !leftBoolean.Any()
            && !rightBoolean.Any())
            return;

        // We need to understand with which if boolean we are dealing with.
        // For this purpose a pair of (IsNullOrEmpty or IsNullOrWhite, anything) is constructed.
        // After that the old semantics is used.
        var methodNodeToConditionalVarPair
            = new List<(InvocationExpressionSyntax, BooleanVariable)>();
        // Unlike the count variant, the operand is tested as written, without stripping
        // parentheses or unary operators, and is cast straight to an invocation.
        if (node.Left.IsIsNullOrEmpty() || node.Left.IsIsNullOrWhiteSpace())
        {
            if (rightBoolean.Any())
            {
                methodNodeToConditionalVarPair.Add(
                    ((InvocationExpressionSyntax)node.Left, rightBoolean.First())
                );
            }
        }

        if (node.Right.IsIsNullOrEmpty() || node.Right.IsIsNullOrWhiteSpace())
        {
            if (leftBoolean.Any())
            {
                methodNodeToConditionalVarPair.Add(
                    ((InvocationExpressionSyntax)node.Right, leftBoolean.First())
                );
            }
        }

        foreach (var (methodNode, variable) in methodNodeToConditionalVarPair)
        {
            if (variable.Value.State == VirtualState.Set)
            {
                bool notNullInsideBinary;

                // == gives the negated constant and != gives the constant itself, so
                // IsNullOrEmpty(s) == false and IsNullOrEmpty(s) != true both give true. Any other
                // kind throws, so callers must pass only == or != whenever a Set boolean gets
                // paired.
                switch (kind)
                {
                    case SyntaxKind.EqualsExpression:
                    {
                        notNullInsideBinary = !variable.Value.Value;
                        break;
                    }
                    case SyntaxKind.NotEqualsExpression:
                    {
                        notNullInsideBinary = variable.Value.Value;
                        break;
                    }
                    default:
                    {
                        throw new ArgumentException("Unsupported expression kind.");
                    }
                }

                // The IsNullOrEmpty test runs first, so a call matching both recognizers goes to
                // the IsNullOrEmpty helper.
                if (methodNode.IsIsNullOrEmpty())
                    GetIsNullOrEmptyArgumentValues(methodNode, resultVariables, notNullInsideBinary);
                else if (methodNode.IsIsNullOrWhiteSpace())
                    GetIsNullOrWhitespaceArgumentValues(
                        methodNode,
                        resultVariables,
                        notNullInsideBinary
                    );
            }
        }
    }
}
