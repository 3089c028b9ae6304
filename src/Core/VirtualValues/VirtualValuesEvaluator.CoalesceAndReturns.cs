/*
 * Narrows the virtual values that the walker keeps for expressions, using comparisons,
 * null-coalescing operands and the return states of invoked members. UpdateConstantValue chooses
 * an action from the kind of a binary node and runs it on every pair of left and right variables.
 * For `??` it calls HandleCoalesceOperation twice, swapping the operands and mirroring the
 * comparison direction. ApplyInterproceduralResults makes sure Results has an entry for an
 * expression and stores callee variables under the invocation node.
 * CalculateReturningVirtualValues sorts terminal-node containers by boolean outcome, with
 * CanPerformBooleanAnalysis and RemoveControversal as helpers. Model, Results, resultVars,
 * compareKind and _cancellationToken come from the rest of the class.
 */
#undef DEBUG_DETAILED
#undef LEVEL_ANALYZE_VALUES
using System.Threading;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Collections.Generic;
using IEnumerable = System.Collections.IEnumerable;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Core.Utils;
using System.Linq;
using System.Diagnostics;
using System;
using System.Diagnostics.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    /// <summary>
    /// Walks the syntax tree using virtual values
    /// </summary>
    public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
    {
        /// <summary>
        /// Uses the fallback value of a `??` or `??=` to constrain the reference variables of its
        /// left operand when that operand takes part in a comparison whose bound is otherOperand's
        /// integer variable. It returns early if the operand is neither coalesce form, if the left
        /// side has no Results entry, if the other side has no integer variable or if the fallback
        /// has no integer value. The left-operand variables are then excluded or given an
        /// expression contract.
        /// </summary>
        private void HandleCoalesceOperation(SyntaxNode coalesceOperation, List<IVirtualVariable> coalesceOperationVars, SyntaxNode otherOperand, List<IVirtualVariable> otherOperandVars, bool inverseCompareKind)
        {
            // Parentheses, casts and `as` are unwrapped here and on both operands, so `((a ?? 0))`
            // is handled like `a ?? 0`.
            coalesceOperation = coalesceOperation.SkipParenthesizeCastAndAs();
            ExpressionSyntax? coalesceLeftOperand;
            ExpressionSyntax? coalesceRightOperand;
            switch (coalesceOperation)
            {
                case var _ when coalesceOperation is BinaryExpressionSyntax binary && binary.IsKind(SyntaxKind.CoalesceExpression):
                    coalesceLeftOperand = binary.Left.SkipParenthesizeCastAndAs();
                    coalesceRightOperand = binary.Right.SkipParenthesizeCastAndAs();
                    break;
                case var _ when coalesceOperation is AssignmentExpressionSyntax assign && assign.IsKind(SyntaxKind.CoalesceAssignmentExpression):
                    coalesceLeftOperand = assign.Left.SkipParenthesizeCastAndAs();
                    coalesceRightOperand = assign.Right.SkipParenthesizeCastAndAs();
                    break;
                // Any other node leaves both operands null, and the check below makes the method
                // return.
                default:
                    coalesceLeftOperand = null;
                    coalesceRightOperand = null;
                    break;
            }

            // Once the left operand is non-null, the right operand was set in the same case, so
            // the later uses of coalesceRightOperand always get a node.
            if (coalesceLeftOperand == null || !Results.ContainsKey(coalesceLeftOperand))
                return;

            // The last integer variable of the other comparison operand is the bound that the
            // fallback is checked against.
            if (otherOperandVars.LastOrDefault(v => v is IntegerVariable) is not IntegerVariable otherVar)
                return;

            List<ReferenceVariable> coalesceLeftOperandVariables = [];
            foreach (ReferenceVariable coalesceRefVar in Results[coalesceLeftOperand].OfType<ReferenceVariable>())
            {
                // A variable already in resultVars for the same node is reused, so several calls
                // narrow one shared variable. Otherwise a clone is added, and the variable stored
                // in Results is not the one that gets changed.
                if (resultVars.FirstOrDefault(v => v is ReferenceVariable && VirtualValuesUtils.AreNodesEqual(Model, v.GetNode(), coalesceRefVar.GetNode())) is not ReferenceVariable existingVariable)
                {
                    ReferenceVariable newVar = coalesceRefVar.Clone();
                    resultVars.Add(newVar);
                    coalesceLeftOperandVariables.Add(newVar);
                }
                else
                {
                    coalesceLeftOperandVariables.Add(existingVariable);
                }
            }
            // Without a reference variable on the left side there is nothing to narrow.
            if (!coalesceLeftOperandVariables.Any())
                return;

            SyntaxKind compareKind = this.compareKind;

            if (inverseCompareKind)
            {
                // Mirrors the direction when the coalesce is the right-hand comparison operand.
                // For example `5 < (a ?? 0)` is treated as `(a ?? 0) > 5`. Equality and inequality
                // kinds are kept as they are.
                compareKind = compareKind switch
                {
                    SyntaxKind.LessThanExpression => SyntaxKind.GreaterThanExpression,
                    SyntaxKind.LessThanOrEqualExpression => SyntaxKind.GreaterThanOrEqualExpression,
                    SyntaxKind.GreaterThanExpression => SyntaxKind.LessThanExpression,
                    SyntaxKind.GreaterThanOrEqualExpression => SyntaxKind.LessThanOrEqualExpression,
                    _ => compareKind
                };
            }

            // First looks for an integer variable among the operation's own variables whose node
            // matches the fallback expression, then for the last integer variable recorded in
            // Results for that expression. If neither exists the method gives up.
            if (coalesceOperationVars.LastOrDefault(v => v is IntegerVariable && VirtualValuesUtils.AreNodesEqual(Model, v.GetNode(), coalesceRightOperand)) is not IntegerVariable coalesceVar)
            {
                if (Results.ContainsKey(coalesceRightOperand))
                {
                    if (Results[coalesceRightOperand].LastOrDefault(v => v is IntegerVariable) is not IntegerVariable intVar)
                        return;

                    coalesceVar = intVar;
                }
                else
                {
                    return;
                }
            }

            // Null means the compare kind is none of the six handled below. For ordering kinds,
            // true means comparing the fallback with the bound gives an empty range set. For
            // example, a fallback of 0 with `>` against 5 gives no ranges, so the value is true.
            bool? excludeCoalesceLeftOperand = null;
            if (compareKind == SyntaxKind.LessThanExpression)
            {
                excludeCoalesceLeftOperand = (coalesceVar.Value < otherVar.Value).GetRanges().Count == 0;
            }
            else if (compareKind == SyntaxKind.LessThanOrEqualExpression)
            {
                excludeCoalesceLeftOperand = (coalesceVar.Value <= otherVar.Value).GetRanges().Count == 0;
            }
            else if (compareKind == SyntaxKind.GreaterThanExpression)
            {
                excludeCoalesceLeftOperand = (coalesceVar.Value > otherVar.Value).GetRanges().Count == 0;
            }
            else if (compareKind == SyntaxKind.GreaterThanOrEqualExpression)
            {
                excludeCoalesceLeftOperand = (coalesceVar.Value >= otherVar.Value).GetRanges().Count == 0;
            }
            else if (compareKind == SyntaxKind.NotEqualsExpression)
            {
                // Not-equal is built as the union of greater and less. It is empty only when the
                // fallback can only equal the bound.
                excludeCoalesceLeftOperand = ((coalesceVar.Value > otherVar.Value) | (coalesceVar.Value < otherVar.Value)).GetRanges().Count == 0;
            }
            else if (compareKind == SyntaxKind.EqualsExpression)
            {
                // For equality the test is inverted: true when the fallback can differ from the
                // bound at all.
                excludeCoalesceLeftOperand = ((coalesceVar.Value > otherVar.Value) | (coalesceVar.Value < otherVar.Value)).GetRanges().Count != 0;
            }

            // Only a definite true excludes. Both false and null (an unhandled kind) take the
            // SetContract branch.
            if (excludeCoalesceLeftOperand == true)
            {
                foreach (ReferenceVariable coalesceRefVar in coalesceLeftOperandVariables)
                {
                    coalesceRefVar.Value.ExcludeConstant(GetContractExpression(), ContractType.Expression, include: true);
                }
            }
            else
            {
                foreach (ReferenceVariable coalesceRefVar in coalesceLeftOperandVariables)
                {
                    coalesceRefVar.Value.SetContract(GetContractExpression(), ContractType.Expression);
                }
            }
        }

        /// <summary>
        /// Picks one action from the node kind and applies it to the cartesian product of left and
        /// right variables. With 2 left and 3 right variables it runs 6 times, and an empty list
        /// means no calls. Kinds other than `??`, `is` and the six comparisons return before any
        /// loop.
        /// </summary>
        private void UpdateConstantValue(List<IVirtualVariable> leftVariables, List<IVirtualVariable> rightVariables, BinaryExpressionSyntax node, List<IVirtualVariable> nodeVariables)
        {
            Action<BinaryExpressionSyntax, List<IVirtualVariable>, IVirtualVariable, IVirtualVariable> action;
            switch (node.Kind())
            {
                case SyntaxKind.CoalesceExpression:
                    action = (binaryOperation, binaryOperationVars, leftVar, rightVar) =>
                    {
                        // The first call tries the left operand as the coalesce and uses the plain
                        // direction. The second tries the right operand, uses the mirrored
                        // direction, and takes the left variable as the bound.
                        HandleCoalesceOperation(binaryOperation.Left, binaryOperationVars, binaryOperation.Right, [rightVar], false);
                        HandleCoalesceOperation(binaryOperation.Right, binaryOperationVars, binaryOperation.Left, [leftVar], true);
                    };
                    break;
                case not (   SyntaxKind.EqualsExpression
                          or SyntaxKind.IsExpression
                          or SyntaxKind.NotEqualsExpression
                          or SyntaxKind.LessThanExpression
                          or SyntaxKind.LessThanOrEqualExpression
                          or SyntaxKind.GreaterThanExpression
                          or SyntaxKind.GreaterThanOrEqualExpression):

                    return;
                default:
                    action = (binaryOperation, binaryOperationVars, leftVar, rightVar) =>
                    {
                        // Comparison action. It handles operands known to be identical, null
                        // checks against a null literal, integer results that contradict the
                        // operator, and finally constant contracts through CheckConditions.
                        var leftVal = leftVar.GetValue();
                        var rightVal = rightVar.GetValue();

                        // Two operands count as identical when both are member-containing
                        // variables over equal member nodes, or when both are reference values
                        // known to be null.
                        bool membersAreEqual = leftVar is MemberContainingVariable leftMember && rightVar is MemberContainingVariable rightMember
                                               && VirtualValuesUtils.AreNodesEqual(Model, leftMember.Member, rightMember.Member);

                        bool referencesAreEqual = leftVal is ReferenceVirtualValue lVal && lVal.IsNull && rightVal is ReferenceVirtualValue rVal && rVal.IsNull;

                        if (membersAreEqual || referencesAreEqual)
                        {
                            // For identical operands `==`, `is` and `<=` always hold, and `!=`,
                            // `<` and `>` never do. These two groups call ExcludeConstant with
                            // different include flags. `>=` is in neither group and is left
                            // untouched here.
                            if (binaryOperation.IsKind(SyntaxKind.EqualsExpression) || binaryOperation.IsKind(SyntaxKind.IsExpression) || binaryOperation.IsKind(SyntaxKind.LessThanOrEqualExpression))
                            {
                                leftVal.ExcludeConstant(GetContractExpression());
                                rightVal.ExcludeConstant(GetContractExpression());
                            }
                            else if (binaryOperation.IsKind(SyntaxKind.NotEqualsExpression) || binaryOperation.IsKind(SyntaxKind.LessThanExpression) || binaryOperation.IsKind(SyntaxKind.GreaterThanExpression))
                            {
                                leftVal.ExcludeConstant(GetContractExpression(), include: true);
                                rightVal.ExcludeConstant(GetContractExpression(), include: true);
                            }
                        }

                        // A missing integer side is replaced with a new IntegerVirtualValue so
                        // that Compare below always has two operands.
                        var intLeftVar = leftVar as IntegerVariable;
                        var intRightVar = rightVar as IntegerVariable;
                        var leftValue = intLeftVar?.Value ?? new IntegerVirtualValue();
                        var rightValue = intRightVar?.Value ?? new IntegerVirtualValue();
                        var nullRefLeftVar = leftVar as ReferenceVariable;
                        var nullRefRightVar = rightVar as ReferenceVariable;

                        // A reference operand is kept only if its value has a LastAccessNode.
                        // Otherwise it takes no part in the null-state inversion below.
                        if (nullRefLeftVar?.Value.LastAccessNode == null)
                            nullRefLeftVar = null;
                        if (nullRefRightVar?.Value.LastAccessNode == null)
                            nullRefRightVar = null;

                        // cmpResult keeps its default of 0 unless the matching clause in the
                        // condition below assigns it.
                        int cmpResult = default;

                        // Set when the comparison was settled as a null check, so the switch below
                        // treats it as settled without looking at cmpResult.
                        var isCmpDoneSecondary = false;

                        // Handles `ref == null` and `ref != null` only when the null is the right
                        // operand. The contract expression is taken from the null value when it
                        // carries one, and is otherwise passed as null.
                        if (rightVar is NullVariable nnn && leftVar is ReferenceVariable rvar
                                                         && (binaryOperation.IsKind(SyntaxKind.EqualsExpression)
                                                          || binaryOperation.IsKind(SyntaxKind.NotEqualsExpression)))
                        {
                            var nullConstExpr = nnn.Value switch
                            {
                                NullContractValue nulConst   => nulConst.ContractExpression,
                                NVirtualConstValue nVirtCons => nVirtCons.ContractExpression,
                                _                            => null
                            };
                            rvar.Value.SetNull(false, nullConstExpr, check: true);
                            isCmpDoneSecondary = true;
                        }

                        // Needs at least one integer operand. Because of short-circuiting, Compare
                        // runs only in the clause for the node's own kind. The branch is taken
                        // when the result contradicts the operator: nonzero for `==`, zero for
                        // `!=`, non-negative for `<`, positive for `<=`, non-positive for `>` and
                        // negative for `>=`.
                        if ((intLeftVar != null || intRightVar != null) &&
                            ((binaryOperation.IsKind(SyntaxKind.EqualsExpression) && (cmpResult = leftValue.Compare(rightValue)) != 0) ||
                            (binaryOperation.IsKind(SyntaxKind.NotEqualsExpression) && (cmpResult = leftValue.Compare(rightValue)) == 0) ||
                            (binaryOperation.IsKind(SyntaxKind.LessThanExpression) && (cmpResult = leftValue.Compare(rightValue)) >= 0) ||
                            (binaryOperation.IsKind(SyntaxKind.LessThanOrEqualExpression) && (cmpResult = leftValue.Compare(rightValue)) > 0) ||
                            (binaryOperation.IsKind(SyntaxKind.GreaterThanExpression) && (cmpResult = leftValue.Compare(rightValue)) <= 0) ||
                            (binaryOperation.IsKind(SyntaxKind.GreaterThanOrEqualExpression) && (cmpResult = leftValue.Compare(rightValue)) < 0)))
                        {
                            // A contradicted comparison clears any earlier null check on the
                            // tracked reference operands.
                            if (nullRefLeftVar != null)
                                nullRefLeftVar.Value.LastNullCheck = null;
                            if (nullRefRightVar != null)
                                nullRefRightVar.Value.LastNullCheck = null;

                            // Clearing the flag makes the switch below decide only from cmpResult,
                            // even if a null check was handled above.
                            isCmpDoneSecondary = false;

                            // The null state is inverted for every reference operand with an
                            // access node when the comparison above is contradicted.
                            if (nullRefLeftVar != null)
                                nullRefLeftVar.Value.IsNull = !nullRefLeftVar.Value.IsNull;
                            if (nullRefRightVar != null)
                                nullRefRightVar.Value.IsNull = !nullRefRightVar.Value.IsNull;
                        }

                        // Non-integer operands give null contract types and match no case. The
                        // comparison counts as settled when a null check was handled or cmpResult
                        // is 0.
                        switch (intLeftVar?.Value.ContractType, intRightVar?.Value.ContractType, isCmpDoneSecondary || cmpResult == 0)
                        {
                            case (ContractType.Constant, ContractType.Constant, true):
                                // if (x == y)
                                // If we know x and y then remove unknown constants
                                // if (x == 6 && y == 5 && x == y) -> all is false
                                // if (x == 6 && y == 6 && x == y) -> all is true
                                break;

                            // Runs only for an unsettled comparison whose left integer operand is
                            // a Constant or PreciseConstant. bothAreConstants is true only for
                            // Constant. Since this case comes first, it wins when both sides
                            // qualify.
                            case (var auxConstantElementContractType, _, false) when auxConstantElementContractType is ContractType.Constant or ContractType.PreciseConstant:
                                CheckConditions(binaaryOperation: binaryOperation, binaaryOperationVars: binaryOperationVars, bothAreConstants: auxConstantElementContractType == ContractType.Constant, constantVarContractType: auxConstantElementContractType, rightIsConstant: true);
                                break;

                            // The same check, reached only when the left side did not match,
                            // driven by the right operand's contract type.
                            case (_, var auxConstantElementContractType, false) when auxConstantElementContractType is ContractType.Constant or ContractType.PreciseConstant:
                                CheckConditions(binaaryOperation: binaryOperation, binaaryOperationVars: binaryOperationVars, bothAreConstants: auxConstantElementContractType == ContractType.Constant, constantVarContractType: auxConstantElementContractType, rightIsConstant: false);
                                break;
                        }
                    };
                    break;
            }

            // Every left variable is paired with every right variable, so each combination of
            // possible operand states is processed.
            foreach (var leftVar in leftVariables)
            {
                foreach (var rightVar in rightVariables)
                {
                    action(node, nodeVariables, leftVar, rightVar);
                }
            }
        }

        /// <summary>
        /// Returns false only for a property expression with no returning node, and true otherwise.
        /// When a returning node is given and callee variables for it can be found, they are
        /// recorded under invocationResultNode. The result entry for the expression is created
        /// before that, except for property symbols.
        /// </summary>
        private bool ApplyInterproceduralResults(ExpressionSyntax expression, SyntaxNode? returningNode, bool isPropertyExpression, SyntaxNode invocationResultNode)
        {
            // Throws OperationCanceledException if analysis was cancelled, before any Results
            // entry is changed.
            Debug.Assert(_cancellationToken != default);
            _cancellationToken.ThrowIfCancellationRequested();

            // The symbol found here decides both whether initialization is skipped and whether the
            // property access state is copied below.
            var interprocNodeSymbol = InvocationChecker.HasInvocationInsideWithReadonlyOperationOfTheSameVariable(this, expression, returningNode);

            initializeResultIfNeeded(expression);

            if (!isPropertyExpression || returningNode != null)
            {
                if (returningNode != null)
                {
                    var resultsByReturningNode = GetInterProceduralVirtualVariables(returningNode, expression);

                    if (resultsByReturningNode != null)
                        applyInterproceduralResultsIfNeeded(expression, interprocNodeSymbol, invocationResultNode, resultsByReturningNode);
                }

                // True is returned even when no callee variables were found for the returning
                // node.
                return true;
            }

            return false;

            // Creates a default variable list for an expression that has none yet. An existing
            // entry is left as it is.
            void initializeResultIfNeeded(SyntaxNode resultExpression)
            {
                if (interprocNodeSymbol?.Kind == SymbolKind.Property)
                    return;//at the moment local interprocedural is not supported for properties to prevent incorrect variable creation

                if (!Results.ContainsKey(resultExpression))
                {
                    // The variable kinds follow the expression's type. Reference or nullable types
                    // get a ReferenceVariable, plus a StringVariable for string. Integer types get
                    // an IntegerVariable sized by their special type. Anything else, including an
                    // unknown type, gets a DummyVariable.
                    ITypeSymbol? returnTypeSymbol = Model.GetTypeSymbol(resultExpression);
                    List<IVirtualVariable> nodeVariables = new List<IVirtualVariable>();
                    if (returnTypeSymbol.IsReferenceTypeOrNullable())
                    {
                        nodeVariables.Add(new ReferenceVariable(resultExpression, null, new ReferenceVirtualValue()));
                        if (returnTypeSymbol != null && returnTypeSymbol.SpecialType == SpecialType.System_String)
                            nodeVariables.Add(new StringVariable(resultExpression, null, new StringVirtualValue()));
                    }
                    else if ((returnTypeSymbol?.SpecialType).IsIntegerType())
                    {
                        nodeVariables.Add(new IntegerVariable(resultExpression, null, new IntegerVirtualValue(returnTypeSymbol!.SpecialType)));
                    }
                    else
                    {
                        nodeVariables.Add(new DummyVariable(resultExpression, null, new DummyVirtualValue()));
                    }

                    Results.Add(resultExpression, nodeVariables);
                }
            }

            // Stores the callee's variables as the result of the invocation node.
            void applyInterproceduralResultsIfNeeded(ExpressionSyntax expression, ISymbol? interprocNodeSymbol, SyntaxNode invocationResultNode, List<IVirtualVariable> invocationVars)
            {
                // For a property, if the current expression's first reference variable and the
                // callee's first reference variable have equal nodes, the last access node and
                // last null check are copied to the callee variable. Null-check tracking then
                // carries across the property call.
                if (interprocNodeSymbol?.Kind == SymbolKind.Property)
                {
                    var contractExpressioned = GetVirtualVariables(expression, true, true, false).OfType<ReferenceVariable>().FirstOrDefault();
                    var invocVar = invocationVars.OfType<ReferenceVariable>().FirstOrDefault();
                    if (contractExpressioned is not null && invocVar is not null &&
                        VirtualValuesUtils.AreNodesEqual(Model, contractExpressioned.Node, invocVar.Node))
                    {
                        invocVar.Value.LastAccessNode = contractExpressioned.Value.LastAccessNode;
                        invocVar.Value.LastNullCheck = contractExpressioned.Value.LastNullCheck;
                    }
                }

                Results.Add(invocationResultNode, invocationVars);
            }
        }

        /// <summary>
        /// Sorts terminal-node containers into a true list and a false list by evaluating each
        /// distinct contract expression against its container. Entries with a null node, or with no
        /// contract expression, are skipped. An expression already seen is not evaluated again.
        /// Keys whose lists stay empty are removed, so the result has zero, one or two keys.
        /// </summary>
        Dictionary<bool, List<VirtualValuesContainer>> CalculateReturningVirtualValues(Stack<BelraVex.ObmeRix.Analyzer.Core.InvocationStackItem> evaluationsStackForThread, List<(
            SyntaxNode? Node,
            VirtualValuesContainer Container)> virtualValueTerminalNodeStates)
        {
            var trueAndFalseConts = new Dictionary<bool, List<VirtualValuesContainer>>(2)
                {
                    { true, [] },
                    { false, [] }
                };

            var terminalExpressions = new List<ExpressionSyntax>();
            foreach (var (Node, Container) in virtualValueTerminalNodeStates)
            {
                if (Node is not null)
                {
                    var expr = GetContractExpressionForInterprocAnalysis(Node);

                    // Duplicates are found with List.Contains, so a repeated expression adds
                    // nothing for its later containers.
                    if (expr is not null && !terminalExpressions.Contains(expr))
                    {
                        terminalExpressions.Add(expr);

                        // True when the expression reaches a method or property already being
                        // evaluated on this thread, or when no model adapter exists. The negated
                        // value is passed to the boolean evaluator.
                        var performTrueColAnalysis = CanPerformBooleanAnalysis(expr, evaluationsStackForThread);

                        BooleanVirtualValuesEvaluator evaluator = new(Model, expr, Container, !performTrueColAnalysis, false, _cancellationToken);

                        var evalResult = evaluator.Evaluate();

                        // A definite outcome files the whole container under that key.
                        if (evalResult.HasValue)
                        {
                            trueAndFalseConts[evalResult.Value].Add(Container);
                        }
                        else if (!performTrueColAnalysis)
                        {
                            // An undetermined result with no recursion is split into true and
                            // false containers. Variables constrained in both are then removed.
                            var contVirtValCalc = new VirtualValuesEvaluator(Model, expr, Container, _cancellationToken);

                            var (resCont, falseCont) = contVirtValCalc.GetTrueAndFalseContainers(false);

                            (resCont, falseCont) = RemoveControversal(resCont, falseCont);

                            if (resCont != null)
                                trueAndFalseConts[true].Add(resCont);
                            if (falseCont != null)
                                trueAndFalseConts[false].Add(falseCont);
                        }
                        else
                        {
                            // An undetermined recursive case puts one shared empty container at
                            // the front of both lists.
                            var cont = new VirtualValuesContainer();
                            trueAndFalseConts[true].Insert(0, cont);
                            trueAndFalseConts[false].Insert(0, cont);
                        }
                    }
                }
            }

            // Removing empty keys lets callers tell a missing outcome apart from one that has
            // containers.
            if (!trueAndFalseConts[true].Any())
                trueAndFalseConts.Remove(true);
            if (!trueAndFalseConts[false].Any())
                trueAndFalseConts.Remove(false);

            return trueAndFalseConts;
        }

        /// <summary>
        /// Returns true when no model adapter exists for the expression. It also returns true when
        /// any node in the expression, itself included, binds to a method or property whose source
        /// definition matches that of an invoking method on the stack. For example, `Foo(x) &gt; 0`
        /// evaluated while Foo is on the stack returns true. It returns false otherwise.
        /// </summary>
        private bool CanPerformBooleanAnalysis(ExpressionSyntax expression, Stack<BelraVex.ObmeRix.Analyzer.Core.InvocationStackItem> evaluationsStackForThread)
        {
            var semanticModel = Model.GetModelAdapter(expression);
            if (semanticModel is null)
            {
                return true;
            }

            foreach (var node in expression.DescendantNodesAndSelf())
            {
                if (semanticModel.TryGetSymbol(node, out ISymbol? symbol))
                {
                    if (symbol is IMethodSymbol or IPropertySymbol)
                    {
                        // Original definitions are compared, so generic instantiations of the same
                        // member count as one.
                        var sourceSymbol = semanticModel.GetSourceDefinitionSymbol(symbol.OriginalDefinition ?? symbol);
                        foreach (var stackItem in evaluationsStackForThread)
                        {
                            if (stackItem.InvokingMethod is not null and (IMethodSymbol or IPropertySymbol))
                            {
                                var stackSourceSymbol = semanticModel.GetSourceDefinitionSymbol(stackItem.InvokingMethod.OriginalDefinition ?? stackItem.InvokingMethod);
                                if (sourceSymbol == stackSourceSymbol)
                                {
                                    return true;
                                }
                            }
                        }

                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Drops, from copies of both containers, each non-expression variable of the true
        /// container that has a false-container variable of the same runtime type over an equal
        /// node. Both members of each matched pair are dropped. The results are new containers
        /// built from those copied lists.
        /// </summary>
        private (VirtualValuesContainer trueContainer, VirtualValuesContainer falseContainer) RemoveControversal(VirtualValuesContainer trueContainer, VirtualValuesContainer falseContainer)
        {
            var trueVariables = trueContainer.AllVariables.ToList();
            var falseVariables = falseContainer.AllVariables.ToList();

            var trueVarsToDelete = new Stack<IVirtualVariable>();
            var falseVarsToDelete = new Stack<IVirtualVariable>();
            // Variables are enumerated from the container itself, while matches are searched in
            // the false container's AllVariables.
            foreach (var varOfTrueCont in trueContainer)
            {
                if (varOfTrueCont.GetValue().ContractType != ContractType.Expression)
                {
                    var varOfFalseCont = falseContainer.AllVariables.FirstOrDefault(candidate => candidate.GetType() == varOfTrueCont.GetType()
                                                                                                 && VirtualValuesUtils.AreNodesEqual(Model, varOfTrueCont.GetNode(), candidate.GetNode()));
                    if (varOfFalseCont != null)
                    {
                        trueVarsToDelete.Push(varOfTrueCont);
                        falseVarsToDelete.Push(varOfFalseCont);
                    }
                }
            }

            // Each pop removes one matching occurrence from the copied list.
            while (trueVarsToDelete.Count > 0)
                trueVariables.Remove(trueVarsToDelete.Pop());
            while (falseVarsToDelete.Count > 0)
                falseVariables.Remove(falseVarsToDelete.Pop());

            return (new VirtualValuesContainer(trueVariables), new VirtualValuesContainer(falseVariables));
        }
    }
}
