/*
 * Tracks virtual values (the abstract states of variables) and code-frequency data while a syntax
 * walker visits throw expressions, binary expressions, return statements, blocks and if
 * statements. The Before and After hooks work in pairs. BeforeProcessBlock picks or clones the
 * container a block starts from, and AfterProcessBlock merges the block's end state back into the
 * enclosing container or stores it on the try info. A frequency calculator pushed for declaration
 * bodies is popped on the same condition. A context added to the right operand of `??` is removed
 * after the binary expression. BeforeProcessIf splits the state before an if into true and false
 * containers.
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

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public partial class VirtualValuesProcessor
    {
        /// <summary>
        /// Searches ancestors, including the throw itself, up to the first lambda or local function
        /// boundary, and keeps the outermost binary or conditional expression. For `a ?? (b ? c :
        /// throw e)` that is the whole `??` expression.
        /// </summary>
        public void AfterProcessThrowExpression(ThrowExpressionSyntax throwExpression)
        {
            var tc = VirtualValuesFinder.GetVirtualValuesContainer(throwExpression);
            var binary = throwExpression.Ancestors(true)
                    .TakeWhile(anc => !(anc is AnonymousFunctionExpressionSyntax ||
                            anc is LocalFunctionStatementSyntax))
                    .LastOrDefault(anc => anc is BinaryExpressionSyntax
                            || anc is ConditionalExpressionSyntax) as ExpressionSyntax;
            // A throw outside any such expression only gets the potential-null annotation below.
            if (binary != null)
            {
                var vv = new VirtualValuesEvaluator(Model, binary, tc, Walker.TimeoutAndGlobalCancellationToken);
                // The states found for the reachable throw are copied into the container at the
                // throw.
                var vvs = vv.GetReachableThrowVariables();
                VirtualValuesUtils.CopyVirtualValuesContainers(Model, vvs, tc, false, false, true);
            }
            // Runs in every case, so the thrown expression is always checked for a possible null.
            SetAnnotationForPotentialNull(throwExpression.Expression, tc, UtilizationEventType.PotentialNullThrow);
        }

        /// <summary>
        /// Always returns a pair of nulls, so callers get no containers from this hook. Its effects
        /// are the rarely-executed context and the math event.
        /// </summary>
        internal Tuple<VirtualValuesContainer, List<VirtualValuesContainer>> BeforeProcessBinaryExpression(BinaryExpressionSyntax node)
        {
            if (node.Kind() == SyntaxKind.CoalesceExpression && CodeFrequencyUtils.IsRightPartOfCoalescingExecutedRarely(node.Left, node.Right, Model, true))
            {
                // Marks the right side of `??` as rarely executed when the utility judges it so.
                // AfterProcessBinaryExpression removes the contexts on the right operand.
                _contextManager.AddNodeContext(node.Right, StaticContext.RarelyExecutedCode);
            }
            // The event is built only through the callback, and its frequency comes from the
            // calculator currently on top of the stack.
            UnoptimizedMathOperationEvent.AppendIfNecessary(node, Model, () =>
                AppendEvent(new UnoptimizedMathOperationEvent(
                    parent: node.Parent,
                    node: node.Left,
                    frequency: EventFrequencyCalculators.Peek().CalculateFrequency(node))));

            return Tuple.Create<VirtualValuesContainer, List<VirtualValuesContainer>>(null, null);
        }
        public void AfterProcessBinaryExpression(BinaryExpressionSyntax binary)
        {
            // Records the last null check for this expression before the annotations below read
            // the container.
            VirtualValuesUtils.SetLastNullCheck(Model, binary, VirtualValuesFinder.GetVirtualValuesContainer(binary));
            var vc = VirtualValuesFinder.GetVirtualValuesContainer(binary);
            if (binary.Kind() == SyntaxKind.DivideExpression || binary.Kind() == SyntaxKind.ModuloExpression)
            {
                // Only the divisor (right operand) is checked for a zero value.
                SetDivisionByZeroAnnotation(binary.Right, vc);
            }
            // In `x as T` the right operand is the type and the left operand is the value. For `i
            // as object` with `i` an int, the left type is a value type and the target is a
            // reference type, so a boxing event is raised for `i`.
            if (binary.IsKind(SyntaxKind.AsExpression))
            {
                var TypeOfVarLeft = Model.GetTypeSymbol(binary.Right);
                var TypeOfVarRight = Model.GetTypeSymbol(binary.Left);
                if (TypeOfVarRight != null && TypeOfVarRight.IsValueType
                    && TypeOfVarLeft != null && !TypeOfVarLeft.IsValueType)
                {
                    AppendEvent(new BoxingEvent(node: binary.Left, frequency: EventFrequencyCalculators.Peek().CalculateFrequency(binary), type: TypeOfVarRight));
                }
            }
            // Division gets both the zero check above and this overflow check.
            if (binary.Kind() is SyntaxKind.AddExpression or SyntaxKind.SubtractExpression or SyntaxKind.MultiplyExpression or SyntaxKind.DivideExpression)
            {
                ArithmeticOverflowAnnotation(binary, vc);
            }
            // Runs for every binary expression, clearing any context the Before hook attached to
            // the right operand.
            _contextManager.RemoveNodeContexts(binary.Right);
        }

        public void ProcessReturnStatement(ReturnStatementSyntax returnStatement)
        {
            // Tells the current frequency calculator that a return was reached, then resets
            // variables changed by the returned expression.
            EventFrequencyCalculators.Peek().OnReturnStatement();
            VirtualValuesUtils.ResetChangedVariables(Model, returnStatement.Expression, VirtualValuesFinder.GetVirtualValuesContainer(returnStatement), true, true);
        }
        /// <summary>
        /// Produces the container the block's statements will update, or null when no merge is
        /// wanted. AfterProcessBlock depends on that null to skip merging.
        /// </summary>
        public void BeforeProcessBlock(BlockSyntax block, out VirtualValuesContainer blockContainer)
        {
            var parentKind = block.Parent.Kind();
            var parent = block.Parent;
            // Each declaration body or local function gets its own calculator. AfterProcessBlock
            // pops it on the same test, so the two hooks must be called once each per block.
            if (SyntaxNodeUtils.IsDeclaration(parentKind) || parentKind == SyntaxKind.LocalFunctionStatement)
            {
                EventFrequencyCalculators.Push(new InterproceduralEventFrequencyCalculator());
            }
            if (parentKind == SyntaxKind.Block || parentKind == SyntaxKind.CheckedStatement
                || parentKind == SyntaxKind.UncheckedStatement || parentKind == SyntaxKind.LockStatement
                || parentKind == SyntaxKind.UsingStatement || parentKind == SyntaxKind.ForStatement
                || parentKind == SyntaxKind.ForEachStatement || parentKind == SyntaxKind.ForEachVariableStatement
                || parentKind == SyntaxKind.WhileStatement || parentKind == SyntaxKind.DoStatement
                || parentKind == SyntaxKind.TryStatement || parentKind == SyntaxKind.CatchClause ||
                parentKind == SyntaxKind.FinallyClause || parentKind == SyntaxKind.FixedStatement)
            {
                // Lazy, so the try lookup runs only in branches that use it. No locking is done,
                // since the value is only used within this call.
                var tryVisitInfo = new Lazy<TryVisitInfo>(() => VirtualValuesFinder.FindTryVisitInfo(parent), LazyThreadSafetyMode.None);
                VirtualValuesContainer beforeContainer = null;
                // A finally body can be reached after the try or after any catch. It therefore
                // starts from the merge of the try state with every catch end state, or just the
                // try state when there are no catches.
                if (parentKind == SyntaxKind.FinallyClause)
                {
                    if (tryVisitInfo.Value.CatchContainers.Any())
                    {
                        var vvSum = new List<VirtualValuesContainer>
                        {
                            tryVisitInfo.Value.VirtualValues
                        };
                        vvSum.AddRange(tryVisitInfo.Value.CatchContainers.Select(kvp => kvp.Value));
                        beforeContainer = VirtualValuesUtils.MergeMultipleContainers(vvSum, Model, true);
                    }
                    else
                    {
                        beforeContainer = tryVisitInfo.Value.VirtualValues;
                    }
                }
                else
                {
                    // A standalone evaluator with exactly one visit info hands its container to
                    // the block directly, without a clone, so the block's changes land in that
                    // container.
                    if (Walker is StandaloneBlockEvaluator && VisitInfoContainer.CountEqualTo(1) && VisitInfoContainer.First().VirtualValues != null)
                    {
                        blockContainer = VisitInfoContainer.First().VirtualValues;
                        return;
                    }
                    var vcb = VirtualValuesFinder.GetVirtualValuesContainer(block);
                    // For a non-throwing sub-block, OwnerNotNull contracts whose contract
                    // expression appears in the enclosing if condition take their value from the
                    // variable of the same identity in the block's current container.
                    if (tryVisitInfo.Value != null && tryVisitInfo.Value.NonThrowingSubBlockContainer != null)
                    {
                        beforeContainer = tryVisitInfo.Value.NonThrowingSubBlockContainer;
                        foreach (var rv in beforeContainer.ReferenceVariables)
                        {
                            if (rv.Value.ContractType == ContractType.OwnerNotNull
                                && tryVisitInfo.Value.NonThrowingEnclosingIf.Condition.Contains(rv.Value.ContractExpression))
                            {
                                var rvFromBranch = VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(Model, vcb.ReferenceVariables, rv);
                                if (rvFromBranch != null)
                                {
                                    rv.Value.CopyFrom(rvFromBranch.Value);
                                }
                            }
                        }
                    }
                    else
                    {
                        beforeContainer = vcb;
                    }
                }
                // The block works on a clone; the enclosing container changes only through the
                // merge in AfterProcessBlock.
                blockContainer = beforeContainer.Clone(true);
                if (parentKind == SyntaxKind.CatchClause || parentKind == SyntaxKind.FinallyClause)
                {
                    foreach (var vv in blockContainer)
                    {
                        var vvInBlock = VirtualValuesUtils.FindVirtualVariable(Model, beforeContainer, vv);
                        // Parsed as catch OR (finally AND flag). A catch always resets, and a
                        // finally only when the try info asks for it. The variables reset are
                        // those assigned in the state the body started from.
                        if (parentKind == SyntaxKind.CatchClause || parentKind == SyntaxKind.FinallyClause && tryVisitInfo.Value.ResetAssignedVarsInFinally)
                        {
                            if (vvInBlock != null && vvInBlock.GetValue().Assigned)
                            {
                                vv.GetValue().ResetToDefault();
                            }
                        }
                    }
                    if (parentKind == SyntaxKind.CatchClause)
                    {
                        var catchClause = block.Parent as CatchClauseSyntax;
                        if (catchClause?.Declaration is not null)
                        {
                            // The caught exception variable enters the block as a reference
                            // variable with an Explicit contract and no contract expression.
                            var exceptionReferenceVariable = new ReferenceVariable(catchClause.Declaration,
                                                                                   null, //contract expression(assignment)
                                                                                   new ReferenceVirtualValue(false,
                                                                                                             null,
                                                                                                             ContractType.Explicit,
                                                                                                             null,
                                                                                                             null));
                            blockContainer.AddReferenceVariable(exceptionReferenceVariable);
                        }
                        if (catchClause?.Filter?.FilterExpression != null)
                        {
                            // A catch body runs only when its filter is true, so the block starts
                            // from the filter's true container.
                            var evaluator = new VirtualValuesEvaluator(Model, catchClause.Filter.FilterExpression, blockContainer, Walker.TimeoutAndGlobalCancellationToken);
                            var filterContainer = evaluator.GetTrueContainer();
                            VirtualValuesUtils.CopyVirtualValuesContainers(Model, filterContainer, blockContainer);
                        }
                    }
                }
                return;
            }
            if (parentKind == SyntaxKind.MethodDeclaration || parentKind == SyntaxKind.ConstructorDeclaration
                || parentKind == SyntaxKind.SetAccessorDeclaration || parentKind == SyntaxKind.GetAccessorDeclaration
                || parentKind == SyntaxKind.LocalFunctionStatement)
            {
                // An invocation evaluator with exactly one visit info reuses that container
                // directly for the body of a method, constructor, accessor or local function.
                if (Walker is InvocationVirtualValuesEvaluator && VisitInfoContainer.CountEqualTo(1))
                {
                    blockContainer = VisitInfoContainer.First().VirtualValues;
                    return;
                }
            }
            if (parentKind == SyntaxKind.MethodDeclaration || parentKind == SyntaxKind.ConstructorDeclaration)
            {
                if (VisitInfoContainer.Any() && VisitInfoContainer.First().VirtualValues != null)
                {
                    var visitInfo = VisitInfoContainer.First();
                    if (visitInfo.Node.IsKind(SyntaxKind.MethodDeclaration) ||
                        visitInfo.Node.IsKind(SyntaxKind.ConstructorDeclaration))
                    {
                        // When the first visit info is itself a method or constructor declaration,
                        // its values are cloned with `Clone(false)` as the body's starting state.
                        blockContainer = visitInfo.VirtualValues.Clone(false);
                        return;
                    }
                }
            }
            // Every other parent gives null, so AfterProcessBlock only pops the calculator if one
            // was pushed.
            blockContainer = null;
        }

        public void AfterProcessBlock(BlockSyntax block, VirtualValuesContainer blockContainer)
        {
            var parentKind = block.Parent.Kind();
            var parent = block.Parent;
            if (SyntaxNodeUtils.IsDeclaration(parentKind) || parentKind == SyntaxKind.LocalFunctionStatement)
            {
                // Matches the push in BeforeProcessBlock under the same test.
                EventFrequencyCalculators.Pop();
            }
            if (blockContainer == null)
            {
                return;
            }
            VirtualValuesContainer parentContainer = null;
            var isParentJumpStatement = false;
            if (parentKind == SyntaxKind.CatchClause)
            {
                // For a catch, the merge target is the catch clause's own container. Whether the
                // try block contains any kind of jump changes how the merge treats assigned
                // values.
                parentContainer = VirtualValuesFinder.GetCatchClauseVirtualValuesContainer((CatchClauseSyntax) parent);
                var tryInfo = VirtualValuesFinder.FindTryVisitInfo(parent);
                if (tryInfo != null)
                {
                    isParentJumpStatement = VirtualValuesUtils.IsJumpStatement(Model, ((TryStatementSyntax) tryInfo.Node).Block, VirtualValuesUtils.JumpKind.AllJumps);
                }
            }
            else if (parentKind == SyntaxKind.FinallyClause)
            {
                var tryInfo = VirtualValuesFinder.FindTryVisitInfo(parent);
                if (tryInfo != null)
                {
                    // A finally's end state is not merged here. A clone is stored on the try info,
                    // and the method returns before the merge and before contexts are removed.
                    tryInfo.FinallyContainer = blockContainer.Clone(true);
                }
                return;
            }
            else{ parentContainer = VirtualValuesFinder.GetVirtualValuesContainer(block); }
            MergeBlockContainer(blockContainer, parentKind, parentContainer, block, isParentJumpStatement);
            _contextManager.RemoveNodeContexts(block);
        }

        /// <summary>
        /// Writes the block's end state into the parent container, one variable at a time. Parent
        /// variables with no match in the block are left unchanged.
        /// </summary>
        private void MergeBlockContainer(VirtualValuesContainer blockContainer, SyntaxKind parentKind, VirtualValuesContainer parentContainer, BlockSyntax block, bool isParentJumpStatement = false)
        {
            VirtualValuesUtils.EnsureVirtualVariables(Model, parentContainer, new List<VirtualValuesContainer> {blockContainer});
            foreach (var vv in parentContainer)
            {
                var vvInBlock = VirtualValuesUtils.FindVirtualVariable(Model, blockContainer, vv);
                var rvv = vv as ReferenceVariable;
                if (vvInBlock != null)
                {
                    var rvvFromBlock = vvInBlock as ReferenceVariable;
                    // Read before the copy below, so the later choice of last nodes compares the
                    // parent's values from before the merge with the block's values.
                    var lastAccessNode = rvv?.Value.LastAccessNode;
                    var lastNullCheck = rvv?.Value.LastNullCheck;
                    if (parentKind == SyntaxKind.CatchClause)
                    {
                        // Otherwise the value after the try/catch is the union (OrOperator) of the
                        // state before the catch and the state at its end, because either path may
                        // reach the code that follows. A placeholder (DummyVirtualValue, such as the
                        // name of a method called in a condition) has no value to join, and its
                        // operators throw.
                        if (vv.GetValue() is not DummyVirtualValue)
                            vv.GetValue().CopyFrom(isParentJumpStatement && vvInBlock.GetValue().Assigned ? vvInBlock.GetValue() : vv.GetValue().OrOperator(vvInBlock.GetValue()));
                    }
                    else
                    {
                        //handle try of last catch containers, when  block has exception
                        if (block?.Parent is TryStatementSyntax { Catches.Count: > 0 } tryStatement)
                        {
                            // For the main block of a try that has catches, a variable whose value
                            // comes from a Throw contract raised inside this block keeps its
                            // parent value. Only the Assigned flag is taken, and the `continue`
                            // skips the flag union and the reference updates below.
                            if (tryStatement.Block == block && vvInBlock.GetValue().ContractType == ContractType.Throw
                                && block.Contains(vvInBlock.GetValue().ContractExpression))
                            {
                                vv.GetValue().Assigned = vvInBlock.GetValue().Assigned;
                                continue;
                            }
                        }
                        // Any other parent simply takes the block's end value.
                        vv.GetValue().CopyFrom(vvInBlock.GetValue());
                    }

                    // Assigned is unioned, so a variable assigned on either side stays assigned.
                    vv.GetValue().Assigned |= vvInBlock.GetValue().Assigned;
                    if (rvv != null && rvvFromBlock != null)
                    {
                        rvv.Value.ReAssigned = rvvFromBlock.Value.ReAssigned;
                        // ReAssigned comes from the block. The last access and last null check are
                        // chosen from the parent's earlier nodes and the block's nodes.
                        VirtualValuesUtils.SetLastOfNodes(rvv,
                                                          VirtualValuesUtils.GetLastOfNodes(
                                                                                            lastAccessNode,
                                                                                            rvvFromBlock.Value.LastAccessNode),
                                                          VirtualValuesUtils.GetLastOfNodes(
                                                                                            lastNullCheck,
                                                                                            rvvFromBlock.Value.LastNullCheck),
                                                          rvvFromBlock.Value.ReAssigned,
                                                          true);
                    }
                }
            }
            // Called once after all variables are merged, so member values match their owners.
            parentContainer.SyncMemberValues(Model);
        }

        public void BeforeProcessIf(IfStatementSyntax ifStatement, out VirtualValuesContainer ifContainer, out VirtualValuesContainer elseContainer)
        {
            var beforeIfContainer = VirtualValuesFinder.GetVirtualValuesContainer(ifStatement);
            // Changed variables in the condition are reset both before and after the true and
            // false containers are built from the same before-if state.
            VirtualValuesUtils.ResetChangedVariables(Model, ifStatement.Condition, beforeIfContainer);
            var evaluator = new VirtualValuesEvaluator(Model, ifStatement.Condition, beforeIfContainer, Walker.TimeoutAndGlobalCancellationToken);
            var containers = evaluator.GetTrueAndFalseContainers();

            ifContainer = containers.Item1;
            elseContainer = containers.Item2;
            VirtualValuesUtils.ResetChangedVariables(Model, ifStatement.Condition, beforeIfContainer);
            EventFrequencyCalculators.Peek().OnEnteringIfStatement(ifStatement, beforeIfContainer, Model);
            CodeFrequencyUtils.CheckBranchesFrequency(ifStatement, Model, out var isNestedIfInBlock, out var isNestedIfReadOnly,
                                                      out var isIfStatementHandlerReadOnly, out var isElseStatementHandlerReadOnly);
            // Condition variables are pushed for the then branch together with its true container.
            PushConditionVariablesToStack(ifStatement.Condition, ifStatement.Statement, ifContainer);
            // When the if is nested in a block with a read-only else handler, or nested read-only
            // with a read-only if handler, the whole enclosing block is marked rarely executed.
            // Otherwise only the then branch or the else branch is marked, by the matching flag.
            if (isNestedIfInBlock && isElseStatementHandlerReadOnly || isNestedIfReadOnly && isIfStatementHandlerReadOnly)
            {
                if (ifStatement.Parent is BlockSyntax block)
                {
                    _contextManager.AddNodeContext(block, StaticContext.RarelyExecutedCode);
                }
            }
            else
            {
                if (isNestedIfInBlock)
                {
                    _contextManager.AddNodeContext(ifStatement.Statement, StaticContext.RarelyExecutedCode);
                }
                if (isNestedIfReadOnly && ifStatement.Else != null)
                {
                    _contextManager.AddNodeContext(ifStatement.Else.Statement, StaticContext.RarelyExecutedCode);
                }
            }
            // For a condition like `x.Count > 0` the member access `x.Count` is picked, provided
            // the other side is not itself a binary expression. Both branch containers then get a
            // fresh member value for `x` when the member is a field or property.
            if (ifStatement.Condition is BinaryExpressionSyntax be)
            {
                ExpressionSyntax memberAccess = null;
                if (be.Left is MemberAccessExpressionSyntax && be.Right.SkipParenthesize() is not BinaryExpressionSyntax)
                {
                    memberAccess = be.Left;
                }
                else if (be.Right is MemberAccessExpressionSyntax && be.Left.SkipParenthesize() is not BinaryExpressionSyntax)
                {
                    memberAccess = be.Right;
                }
                var s = Model.GetSymbol(memberAccess);
                if (VirtualValuesUtils.IsValidOwnerForMemberContainingValue(Model, memberAccess.GetCaller()))
                {
                    if (s?.Kind == SymbolKind.Field || s?.Kind == SymbolKind.Property)
                    {
                        ProcessNewMemberValue(ifContainer, memberAccess.GetCaller(), memberAccess);
                        ProcessNewMemberValue(elseContainer, memberAccess.GetCaller(), memberAccess);
                    }
                }
            }
        }
    }
}
