/*
 * Carries tracked variable values through switch sections, switch-expression arms, when clauses,
 * break and continue statements, and for, foreach and while loops. Each loop has a Before/After
 * pair: the Before method pushes a fresh list onto BreakContainers and ContinueContainers, builds
 * the container seen at the top of the body and signals the frequency calculator. Break and
 * continue statements in the body append a snapshot of their current container to the top list.
 * The After method pops those lists, merges every way out of the loop into the container at the
 * loop statement and copies assignments from all paths into it. Switch sections pop the break list
 * the same way and record it on the nearest SwitchVisitInfo; every pop is guarded by a Count
 * check, so an empty stack yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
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
        /// Records on the nearest SwitchVisitInfo the states that leave this section. Item1 of the
        /// section's entry collects the containers captured at break statements, and Item2 collects
        /// the container at the section's end. A section seen more than once adds to the same entry
        /// instead of replacing it.
        /// </summary>
        public void AfterProcessSwitchSection(SwitchSectionSyntax switchSection, VirtualValuesContainer switchSectionContainer)
        {
            // Takes the list filled by break statements in this section; with no list on the stack
            // the section contributes no break states.
            var breakContainers =
                BreakContainers.Count > 0 ? BreakContainers.Pop() : new List<VirtualValuesContainer>();

            SwitchVisitInfo? switchVisitInfo = null;
            // Uses the first SwitchVisitInfo met while enumerating VisitInfoContainer; if there is
            // none, nothing is recorded but condition variables are still popped.
            foreach (var visitInfo in VisitInfoContainer)
            {
                switchVisitInfo = visitInfo as SwitchVisitInfo;
                if (switchVisitInfo != null)
                {
                    break;
                }
            }

            if (switchVisitInfo != null)
            {
                if (switchVisitInfo.CaseContainers.ContainsKey(switchSection))
                {
                    switchVisitInfo.CaseContainers[switchSection].Item1.AddRange(breakContainers);
                }
                else
                {
                    switchVisitInfo.CaseContainers.Add(switchSection, (breakContainers, new List<VirtualValuesContainer>()));
                }
            }

            // The block above makes sure the key exists, so this block appends the end state to
            // the entry created or extended there.
            if (switchVisitInfo != null)
            {
                if (switchVisitInfo.CaseContainers.ContainsKey(switchSection))
                {
                    switchVisitInfo.CaseContainers[switchSection].Item2.Add(switchSectionContainer);
                }
                else
                {
                    switchVisitInfo.CaseContainers.Add(switchSection, (new List<VirtualValuesContainer>(), new List<VirtualValuesContainer>{switchSectionContainer}));
                }
            }

            // Runs last, after both lists are updated, with the section container passed for both
            // container arguments.
            PopConditionVariablesFromStack(switchSectionContainer, switchSectionContainer, switchSection);
        }

        /// <summary>
        /// Builds the state inside one arm of a switch expression. In a clone of the arm's
        /// container, every variable that is the governing expression is reset to its default
        /// value, and for a governing a?.B so is the receiver a, so no earlier knowledge of that
        /// value carries into the arm.
        /// </summary>
        public void BeforeProcessSwitchExpressionArm(SwitchExpressionArmSyntax switchExpressionArm, out VirtualValuesContainer switchExpressionArmContainer)
        {
            // Cloned so the reset touches only the arm's copy.
            var container = VirtualValuesFinder.GetVirtualValuesContainer(switchExpressionArm).Clone();
            var governingExpression = switchExpressionArm.UpTo<SwitchExpressionSyntax>().GoverningExpression;
            // For a governing expression such as a?.B this picks out a; for any other form it
            // stays null.
            ExpressionSyntax? conditionalAccessExpr = governingExpression is ConditionalAccessExpressionSyntax conditionalAccessExpression ? conditionalAccessExpression.Expression : null;
            foreach (var virtualVariable in container.AllVariables)
            {
                var node = virtualVariable.GetNode();
                if (SyntaxNodeUtils.AreNodesTheSameVariable(Model, governingExpression, node) || SyntaxNodeUtils.AreNodesTheSameVariable(Model, conditionalAccessExpr, node))
                {
                    virtualVariable.GetValue().ResetToDefault();
                }
            }

            switchExpressionArmContainer = container;
        }

        /// <summary>
        /// Builds the state in which a when clause is evaluated. It narrows the switch's container
        /// by what is known once execution reaches the clause: earlier constant labels in the same
        /// section did not match, and the clause's own pattern did. Handles when clauses on
        /// switch-expression arms and on case pattern labels; in any other position, or if the
        /// pattern, switch or governing expression is missing, the out container is null.
        /// </summary>
        public void BeforeVisitWhenClause(WhenClauseSyntax whenClause, out VirtualValuesContainer whenClauseContainer)
        {
            SyntaxNode? parent = null;
            ExpressionSyntax? governingExpression = null;
            PatternSyntax? pattern = null;
            SwitchSectionSyntax? switchSection = null;

            if (whenClause.Parent is SwitchExpressionArmSyntax switchExpressionArm)
            {
                parent = switchExpressionArm.Parent;
                governingExpression = ((SwitchExpressionSyntax?)parent)?.GoverningExpression;
                pattern = switchExpressionArm.Pattern;
            }
            else if (whenClause.Parent is CasePatternSwitchLabelSyntax casePatternSwitchLabel)
            {
                pattern = casePatternSwitchLabel.Pattern;
                switchSection = casePatternSwitchLabel.Parent as SwitchSectionSyntax;
                parent = switchSection?.Parent;
                governingExpression = ((SwitchStatementSyntax?)parent)?.Expression;
            }

            // Returns null through the non-nullable out parameter, so callers must check it before
            // use.
            if (pattern == null || parent == null || governingExpression == null)
            {
                whenClauseContainer = null!;
                return;
            }

            // Starts from a clone of the whole switch's container, not the section's or the arm's.
            whenClauseContainer = VirtualValuesFinder.GetVirtualValuesContainer(parent).Clone();

            if (switchSection != null)
            {
                // Walks only the labels written before this clause's label in the same section.
                // For case 1: case 2 when x > 0:, value 1 is excluded before the when clause is
                // checked, because a match on case 1 enters the section without evaluating it.
                foreach (var label in switchSection.Labels)
                {
                    if (label == whenClause.Parent)
                    {
                        break;
                    }

                    // Only constant patterns and plain case values yield a constant; default
                    // labels and other pattern labels leave it null and are skipped.
                    ExpressionSyntax? caseConstantValue = null;
                    if (label is CasePatternSwitchLabelSyntax casePatternSwitchLabel)
                    {
                        caseConstantValue = (casePatternSwitchLabel.Pattern as ConstantPatternSyntax)?.Expression;
                    }
                    else if (label is CaseSwitchLabelSyntax caseSwitchLabel)
                    {
                        caseConstantValue = caseSwitchLabel.Value;
                    }

                    if (caseConstantValue != null)
                    {
                        VirtualValuesUtils.ProcessComparisonWithConstant(Model, governingExpression, caseConstantValue, whenClauseContainer, VirtualValuesUtils.ConstantProcessingType.ExcludeConstant);
                    }
                }
            }

            // For case 5 when ..., the governing expression is set to the constant 5 inside the
            // clause.
            if (pattern is ConstantPatternSyntax constantPattern)
            {
                VirtualValuesUtils.ProcessComparisonWithConstant(Model, governingExpression, constantPattern.Expression, whenClauseContainer,
                    VirtualValuesUtils.ConstantProcessingType.SetConstant);
            }
            else if (pattern is DeclarationPatternSyntax declarationPattern)
            {
                // For a pattern such as string s, ExcludeConstant is applied to each tracked
                // variable of the governing expression that holds a reference value. The
                // designated variable s is then created with its own clone of that value.
                var virtualVariables = VirtualValuesUtils.FindVirtualVariables(Model, whenClauseContainer.AllVariables, governingExpression);
                foreach (var virtualVariable in virtualVariables)
                {
                    var virtualValue = virtualVariable.GetValue();
                    if (virtualValue is ReferenceVirtualValue referenceVirtualValue)
                    {
                        referenceVirtualValue.ExcludeConstant();
                    }
                    if (declarationPattern.Designation is SingleVariableDesignationSyntax singleVariableDesignationSyntax)
                    {
                        var newMatchedVariables = VirtualValuesUtils.CreateVariablesForNode(
                            singleVariableDesignationSyntax,
                            Model,
                            virtualValue.Clone());
                        // Only a non-empty result is added to the container.
                        if (newMatchedVariables.Count != 0)
                        {
                            whenClauseContainer.AddRange(newMatchedVariables);
                        }
                    }
                }
            }
            else
            {
                // Any other pattern kind is not modelled, so the governing expression's variables
                // are reset to default.
                var virtualVariables = VirtualValuesUtils.FindVirtualVariables(Model, whenClauseContainer.AllVariables, governingExpression);
                foreach (var virtualVariable in virtualVariables)
                {
                    virtualVariable.GetValue().ResetToDefault();
                }
            }
        }

        /// <summary>
        /// Counts the break for the frequency calculator on top of the stack. When a list is on the
        /// stack, it appends the container at this break, so the matching After method can merge it
        /// into the exit state.
        /// </summary>
        public void ProcessBreakStatement(BreakStatementSyntax node)
        {
            EventFrequencyCalculators.Peek().OnBreak();
            if (BreakContainers.Count > 0)
            {
                // A fresh finder bound to the current visit info and timeout token computes the
                // state at the break itself.
                var finder = new VirtualValuesFinder(Model, VisitInfoContainer, Walker.TimeoutAndGlobalCancellationToken);
                BreakContainers.Peek().Add(finder.GetVirtualValuesContainer(node));
            }
        }

        /// <summary>
        /// Counts the continue and, when a list is on the stack, appends the state at this point
        /// for AfterProcessFor or AfterProcessForEach to merge.
        /// </summary>
        public void ProcessContinueStatement(ContinueStatementSyntax node)
        {
            EventFrequencyCalculators.Peek().OnContinue();
            if (ContinueContainers.Count > 0)
            {
                var finder = new VirtualValuesFinder(Model, VisitInfoContainer, Walker.TimeoutAndGlobalCancellationToken);
                ContinueContainers.Peek().Add(finder.GetVirtualValuesContainer(node));
            }
        }

        /// <summary>
        /// Prepares a for loop. It pushes the break and continue lists for the body, runs the
        /// declaration and initializers on the container at the statement, derives the loop-entry
        /// container and narrows it to where the condition is true. Without a condition, as in
        /// for(;;), the entry container is used as it is.
        /// </summary>
        public void BeforeProcessFor(ForStatementSyntax forStatement, out VirtualValuesContainer forContainer)
        {
            BreakContainers.Push(new List<VirtualValuesContainer>());
            ContinueContainers.Push(new List<VirtualValuesContainer>());

            var container = VirtualValuesFinder.GetVirtualValuesContainer(forStatement);
            // Evaluates the declaration first and then each initializer in order; the evaluator is
            // disposed when done.
            using (var evaluator = new ForVirtualValuesEvaluator(Model, forStatement, container, Walker.TimeoutAndGlobalCancellationToken))
            {
                if (forStatement.Declaration != null)
                {
                    evaluator.Evaluate(forStatement.Declaration);
                }

                foreach (var initializer in forStatement.Initializers)
                {
                    evaluator.Evaluate(initializer);
                }
            }

            // The last argument tells GetForContainer whether a LoopVirtualValuesEvaluator walker
            // is running this; ProcessedLoopStatements is shared with AfterProcessFor, which may
            // remove the body from it.
            var resultContainer = VirtualValuesUtils.GetForContainer(Model, forStatement, container,
                Walker.TimeoutAndGlobalCancellationToken, ProcessedLoopStatements, Walker is LoopVirtualValuesEvaluator);

            if (forStatement.Condition != null)
            {
                var conditionVirtualValues =
                    new VirtualValuesEvaluator(Model, forStatement.Condition, resultContainer, Walker.TimeoutAndGlobalCancellationToken);
                // Keeps only the states where the condition holds, then tightens the loop
                // variable's range from the step taken by the incrementors.
                forContainer = conditionVirtualValues.GetTrueContainer(true);
                ProcessIncrementorsValues(forContainer, forStatement);
            }
            else
            {
                forContainer = resultContainer;
            }

            // Signals loop entry only after the container is built; AfterProcessFor signals the
            // exit.
            EventFrequencyCalculators.Peek().OnEnteringCycle();
        }

        /// <summary>
        /// Tightens the range of a loop variable that moves by a constant step, so that it keeps
        /// only values the loop can reach from its starting bound. Recognised incrementors are i +=
        /// k, i -= k, i = i + k, i = k + i and i = i - k; i++ and other forms are skipped. Also
        /// skipped are steps that are not a single known value and variables whose range is
        /// default, a single value or has an imprecise bound.
        /// </summary>
        void ProcessIncrementorsValues(VirtualValuesContainer forContainter, ForStatementSyntax forStatement)
        {
            foreach (var incrementor in forStatement.Incrementors)
            {
                if (incrementor is AssignmentExpressionSyntax assignmentExpressionSyntax)
                {
                    ExpressionSyntax value;
                    var left = assignmentExpressionSyntax.Left;

                    var kind = assignmentExpressionSyntax.Kind();
                    if (kind == SyntaxKind.SimpleAssignmentExpression)
                    {
                        // A plain assignment counts only when its right side adds to or subtracts
                        // from the assigned variable. kind then becomes the binary kind, so the
                        // later add/subtract choice sees AddExpression or SubtractExpression.
                        if (assignmentExpressionSyntax.Right is not BinaryExpressionSyntax rightExpr)
                        {
                            continue;
                        }

                        kind = rightExpr.Kind();
                        if (kind != SyntaxKind.AddExpression && kind != SyntaxKind.SubtractExpression)
                        {
                            continue;
                        }

                        if (SyntaxNodeUtils.AreNodesTheSameVariable(Model, left, rightExpr.Left))
                        {
                            value = rightExpr.Right;
                        }
                        else if (kind == SyntaxKind.AddExpression && SyntaxNodeUtils.AreNodesTheSameVariable(Model, left, rightExpr.Right))
                        {
                            // k + i is accepted because addition commutes; k - i is not, since it
                            // does not step i by k.
                            value = rightExpr.Left;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // For compound assignments the step is the right side, and kind stays the
                        // assignment kind.
                        value = assignmentExpressionSyntax.Right;
                        if (kind != SyntaxKind.SubtractAssignmentExpression && kind != SyntaxKind.AddAssignmentExpression)
                        {
                            continue;
                        }
                    }

                    // The step is evaluated in the loop-body container with an empty cancellation
                    // token; only a step known to be exactly one value is used.
                    var incrementorValue = VirtualValuesUtils.GetIntegerVirtualValue(Model, forContainter, value, true, new CancellationToken(), true);
                    if (incrementorValue.IsSingleValue)
                    {
                        var integerVariable =
                            VirtualValuesUtils.FindVirtualVariable<IntegerVariable>(Model, forContainter.IntegerVariables, left);

                        if (integerVariable != null)
                        {
                            var integerVirtualValue = integerVariable.Value;
                            // Needs a real range with precise bounds at both ends, since the new
                            // bound is computed from both of them.
                            if (!integerVirtualValue.IsDefault && !integerVirtualValue.IsSingleValue
                                                     && integerVirtualValue.GetIsMinBoundPrecise() &&
                                                     integerVirtualValue.GetIsMaxBoundPrecise())
                            {
                                // Skips only when all three checks fail together: the variable's
                                // max bound is too big, its min bound is too small and the step's
                                // max bound is too big. If any one passes, the computation goes
                                // ahead on BigInteger.
                                if (!integerVirtualValue.MaxBoundNotTooBigForOverflow()
                                    && !integerVirtualValue.MinBoundNotTooSmallForOverflow()
                                    && !incrementorValue.MaxBoundNotTooBigForOverflow())
                                {
                                    continue;
                                }

                                var incrementorBound = incrementorValue.GetMaxBound();
                                // A step of 0 makes no progress and would divide by zero below,
                                // and a step of 1 reaches every value in the range, so neither can
                                // tighten a bound.
                                if (incrementorBound.IsZero || incrementorBound.IsOne)
                                {
                                    continue;
                                }

                                BigInteger minBound;
                                BigInteger maxBound;
                                Func<BigInteger, BigInteger, BigInteger> operation;
                                // minBound is the end the progression starts from and maxBound the
                                // end it moves toward: low to high for addition, high to low for
                                // subtraction.
                                if (kind == SyntaxKind.AddAssignmentExpression || kind == SyntaxKind.AddExpression)
                                {
                                    minBound = integerVirtualValue.GetMinBound();
                                    maxBound = integerVirtualValue.GetMaxBound();
                                    operation = BigInteger.Add;
                                }
                                else if (kind == SyntaxKind.SubtractExpression || kind == SyntaxKind.SubtractAssignmentExpression)
                                {
                                    minBound = integerVirtualValue.GetMaxBound();
                                    maxBound = integerVirtualValue.GetMinBound();
                                    operation = BigInteger.Subtract;
                                }
                                else
                                {
                                    continue;
                                }

                                // bound = start ± floor(|end − start| / step) × step, the last
                                // value reached before passing the far end. Adding 3 over [0, 10]:
                                // 10 / 3 = 3, 3 × 3 = 9, so bound = 9. Subtracting 3 over [0, 10]:
                                // start 10, 10 − 9 = 1, so bound = 1.
                                var bound = operation(minBound, BigInteger.Multiply(BigInteger.Divide(BigInteger.Abs(maxBound - minBound), incrementorBound), incrementorBound));
                                // The order of the two values tells which end to restrict: swapped
                                // (subtraction) restricts the min bound, and natural order
                                // (addition) restricts the max bound.
                                if (minBound > maxBound)
                                {
                                    integerVirtualValue.RestrictMinBound(bound);
                                }
                                else if (minBound < maxBound)
                                {
                                    integerVirtualValue.RestrictMaxBound(bound);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes a for loop. It pops the lists pushed by BeforeProcessFor and builds
        /// falseContainer as the union of every way out of the loop. It writes that union into the
        /// container at the for statement, then copies assignments made on the entry, body,
        /// continue and break paths into it.
        /// </summary>
        public void AfterProcessFor(ForStatementSyntax forStatement, VirtualValuesContainer forContainer, CancellationToken cancellationToken)
        {
            // Only the outer walker removes the body from ProcessedLoopStatements; a
            // LoopVirtualValuesEvaluator walker leaves it in place.
            if (!(Walker is LoopVirtualValuesEvaluator) && ProcessedLoopStatements.Contains(forStatement.Statement))
            {
                ProcessedLoopStatements.Remove(forStatement.Statement);
            }

            var breakContainers = BreakContainers.Count > 0 ? BreakContainers.Pop() : new List<VirtualValuesContainer>();
            // Pops in the same pairing as BeforeProcessFor pushed; with no list on the stack, an
            // empty list stands in.
            var continueContainers = ContinueContainers.Count > 0 ? ContinueContainers.Pop() : new List<VirtualValuesContainer>();

            var container = VirtualValuesFinder.GetVirtualValuesContainer(forStatement);
            // A missing condition, or one whose constant value is true, means only break paths
            // reach the code after the loop.
            var isConditionAlwaysTrue = true;
            if (forStatement.Condition != null)
            {
                var constValue = Model.GetConstantValue(forStatement.Condition);
                isConditionAlwaysTrue = constValue.HasValue && constValue.Value is true;
            }

            VirtualValuesContainer falseContainer;
            if (!isConditionAlwaysTrue)
            {
                // Replays the declaration and initializers on a clone to get the state at the
                // first condition check, without altering container.
                var loopExecutedContainer = container.Clone();
                using (var evaluator = new ForVirtualValuesEvaluator(Model, forStatement, loopExecutedContainer, cancellationToken))
                {
                    if (forStatement.Declaration != null)
                    {
                        evaluator.Evaluate(forStatement.Declaration);
                    }

                    foreach (var initializer in forStatement.Initializers)
                    {
                        evaluator.Evaluate(initializer);
                    }
                }

                // If this evaluation yields true, the body is treated as always entered, so no
                // path skips the loop and falseContainer starts empty. Otherwise falseContainer
                // starts as the condition-false branch of the statement's container, the
                // zero-iteration exit.
                var conditionEvaluator = new BooleanVirtualValuesEvaluator(Model, forStatement.Condition, loopExecutedContainer, false, false, Walker.TimeoutAndGlobalCancellationToken);
                var conditionMustAlwaysBeFalse = conditionEvaluator.Evaluate();
                var mustAlwaysExecuteLoop = conditionMustAlwaysBeFalse != null && conditionMustAlwaysBeFalse.Value;
                if (mustAlwaysExecuteLoop)
                {
                    falseContainer = new VirtualValuesContainer();
                }
                else
                {
                    var conditionVirtualValues = new VirtualValuesEvaluator(Model, forStatement.Condition, container, Walker.TimeoutAndGlobalCancellationToken);
                    falseContainer = conditionVirtualValues.GetFalseContainer(false);
                }

                // Runs the incrementors on forContainer, the state at the end of the body, then
                // takes the condition-false branch of the result, which is the exit after a full
                // iteration. This changes forContainer itself, which is also copied into container
                // further down.
                using (var evaluator = new ForVirtualValuesEvaluator(Model, forStatement, forContainer, cancellationToken))
                {
                    foreach (var incrementor in forStatement.Incrementors)
                    {
                        evaluator.Evaluate(incrementor);
                    }
                }

                var conditionVirtualValuesAfterLoop = new VirtualValuesEvaluator(Model, forStatement.Condition, forContainer, Walker.TimeoutAndGlobalCancellationToken);
                var forFalseContainer = conditionVirtualValuesAfterLoop.GetFalseContainer(false);
                // The first flag is false exactly when falseContainer started empty.
                VirtualValuesUtils.MergeVirtualValuesContainers(Model, forFalseContainer, falseContainer, !mustAlwaysExecuteLoop,
                    true, true, false, false, false);

                // A continue goes on to the incrementors, so each continue state is stepped and
                // tested the same way before joining the exit states.
                foreach (var virtualValuesContainer in continueContainers)
                {
                    using (var evaluator = new ForVirtualValuesEvaluator(Model, forStatement, virtualValuesContainer, cancellationToken))
                    {
                        foreach (var incrementor in forStatement.Incrementors)
                        {
                            evaluator.Evaluate(incrementor);
                        }
                    }

                    var conditionVirtualValuesAfterContinue = new VirtualValuesEvaluator(Model, forStatement.Condition, virtualValuesContainer, Walker.TimeoutAndGlobalCancellationToken);
                    var continueFalseContainer = conditionVirtualValuesAfterContinue.GetFalseContainer(false);
                    VirtualValuesUtils.MergeVirtualValuesContainers(Model, continueFalseContainer, falseContainer, !mustAlwaysExecuteLoop,
                        true, true, false, false, false);
                }
            }
            else
            {
                falseContainer = new VirtualValuesContainer(); // empty container, because the outgoing container only considers jump statements
            }

            // Break states join the exit unchanged, since a break skips both incrementors and
            // condition; with an always-true condition they are the only exit states.
            foreach (var virtualValuesContainer in breakContainers)
            {
                VirtualValuesUtils.MergeVirtualValuesContainers(Model, virtualValuesContainer, falseContainer, !isConditionAlwaysTrue,
                    true, true, false, false, false);
            }

            // Takes the clone before falseContainer is copied in, so
            // CopyAssignedContainersAfterLoop below also receives the state as it was at the loop
            // statement.
            var containerClone = container.Clone();
            VirtualValuesUtils.CopyVirtualValuesContainers(Model, falseContainer, container, false, false, false);
            VirtualValuesUtils.CopyAssignedContainersAfterLoop(Model, containerClone, container, false);
            VirtualValuesUtils.CopyAssignedContainersAfterLoop(Model, forContainer, container, false);
            // Jump paths pass true as the last flag, unlike the entry and body containers.
            foreach (var assignedContainer in continueContainers)
            {
                VirtualValuesUtils.CopyAssignedContainersAfterLoop(Model, assignedContainer, container, true);
            }
            foreach (var assignedContainer in breakContainers)
            {
                VirtualValuesUtils.CopyAssignedContainersAfterLoop(Model, assignedContainer, container, true);
            }

            // Contracts tied to the condition and variables with relations are reset last, after
            // all copies are done.
            VirtualValuesUtils.ResetContractsAfterLoop(container.AllVariables, forStatement.Condition);
            ResetVariablesWithRelationsAfterLoop(forStatement, container, Model);

            EventFrequencyCalculators.Peek().OnExitingCycle();
        }

        /// <summary>
        /// Prepares a foreach loop. It pushes the break and continue lists, records the collection
        /// access on the statement's container and builds the body's entry container. It then logs
        /// a LazyLinqExecuted event on the collection's reference value in both the entry container
        /// and the statement's own container, each with a clone of the value as it stands.
        /// </summary>
        public void BeforeProcessForEach(CommonForEachStatementSyntax forEachStatement, out VirtualValuesContainer forEachContainer)
        {
            BreakContainers.Push(new List<VirtualValuesContainer>());
            ContinueContainers.Push(new List<VirtualValuesContainer>());

            var container = VirtualValuesFinder.GetVirtualValuesContainer(forEachStatement);
            // SetLastAccessNode runs on the statement's container before the entry container is
            // derived from it.
            VirtualValuesUtils.SetLastAccessNode(Model, forEachStatement, container, false, Walker.TimeoutAndGlobalCancellationToken);

            var isLoopVirtualValuesWalker = Walker is LoopVirtualValuesEvaluator;
            forEachContainer = VirtualValuesUtils.GetForEachContainer(Model, forEachStatement, container,
                Walker.TimeoutAndGlobalCancellationToken, ProcessedLoopStatements, isLoopVirtualValuesWalker);

            var referenceVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(Model,
                forEachContainer, forEachStatement.Expression, false, Walker.TimeoutAndGlobalCancellationToken);
            referenceVirtualValue.AppendUtilizationEvent(forEachStatement.Expression, UtilizationEventType.LazyLinqExecuted, forEachStatement.Expression,
                referenceVirtualValue.Clone());

            var sourceReferenceVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(Model,
                container, forEachStatement.Expression, false, Walker.TimeoutAndGlobalCancellationToken);
            sourceReferenceVirtualValue.AppendUtilizationEvent(forEachStatement.Expression, UtilizationEventType.LazyLinqExecuted, forEachStatement.Expression,
                sourceReferenceVirtualValue.Clone());

            EventFrequencyCalculators.Peek().OnEnteringCycle();
        }

        public void AfterProcessForEach(CommonForEachStatementSyntax forEachStatement, VirtualValuesContainer forEachContainer)
        {
            if (!(Walker is LoopVirtualValuesEvaluator) && ProcessedLoopStatements.Contains(forEachStatement.Statement))
            {
                ProcessedLoopStatements.Remove(forEachStatement.Statement);
            }

            // Pops in the same pairing as BeforeProcessForEach pushed; with no list on the stack,
            // an empty list stands in.
            var breakContainers = BreakContainers.Count > 0 ? BreakContainers.Pop() : new List<VirtualValuesContainer>();
            var continueContainers = ContinueContainers.Count > 0 ? ContinueContainers.Pop() : new List<VirtualValuesContainer>();

            var container = VirtualValuesFinder.GetVirtualValuesContainer(forEachStatement);
            VirtualValuesContainer falseContainer = null!;

            // The loop is taken to run at least once when the collection's count has a minimum
            // above zero. For a count range [2, 5] no zero-iteration path exists and
            // falseContainer starts empty; for [0, 5] it starts as a clone of the pre-loop state.
            var mustAlwaysBeExecuted = VirtualValuesUtils.GetReferenceVirtualValue(Model,
                container, forEachStatement.Expression, false, Walker.TimeoutAndGlobalCancellationToken).Count.GetMinBound() > BigInteger.Zero;
            if (!mustAlwaysBeExecuted)
            {
                falseContainer = container.Clone();
            }
            else
            {
                falseContainer = new VirtualValuesContainer();
            }
            // Unlike for, the body's end state joins the exit directly, as there is no incrementor
            // or condition to apply; continue and break states join the same way.
            VirtualValuesUtils.MergeVirtualValuesContainers(Model, forEachContainer, falseContainer, !mustAlwaysBeExecuted,
                true, true, false, false, false);

            foreach (var virtualValuesContainer in continueContainers)
            {
                VirtualValuesUtils.MergeVirtualValuesContainers(Model, virtualValuesContainer, falseContainer, !mustAlwaysBeExecuted,
                    true, true, false, false, false);
            }
            foreach (var virtualValuesContainer in breakContainers)
            {
                VirtualValuesUtils.MergeVirtualValuesContainers(Model, virtualValuesContainer, falseContainer, !mustAlwaysBeExecuted,
                    true, true, false, false, false);
            }

            // Takes the clone before falseContainer is copied in, so the state at the loop
            // statement also reaches CopyAssignedContainersAfterLoop.
            var containerClone = container.Clone();
            VirtualValuesUtils.CopyVirtualValuesContainers(Model, falseContainer, container, false, false, false);
            VirtualValuesUtils.CopyAssignedContainersAfterLoop(Model, containerClone, container, false);
            VirtualValuesUtils.CopyAssignedContainersAfterLoop(Model, forEachContainer, container, false);
            foreach (var assignedContainer in continueContainers)
            {
                VirtualValuesUtils.CopyAssignedContainersAfterLoop(Model, assignedContainer, container, true);
            }
            foreach (var assignedContainer in breakContainers)
            {
                VirtualValuesUtils.CopyAssignedContainersAfterLoop(Model, assignedContainer, container, true);
            }

            // Iterating dereferences the collection expression, so it is annotated for a potential
            // null dereference before ResetNullValues runs on the container's reference variables
            // for that expression.
            SetAnnotationForPotentialNull(forEachStatement.Expression, container, UtilizationEventType.Dereference);

            ResetNullValues(container.ReferenceVariables, forEachStatement.Expression);

            EventFrequencyCalculators.Peek().OnExitingCycle();
        }

        /// <summary>
        /// Prepares a while loop. It pushes the break and continue lists, builds the loop-entry
        /// container, pushes the condition's variables for the body and narrows the entry container
        /// to where the condition is true.
        /// </summary>
        public void BeforeProcessWhile(WhileStatementSyntax whileStatement, out VirtualValuesContainer whileContainer)
        {
            BreakContainers.Push(new List<VirtualValuesContainer>());
            ContinueContainers.Push(new List<VirtualValuesContainer>());

            var container = VirtualValuesFinder.GetVirtualValuesContainer(whileStatement);
            var loopContainer = VirtualValuesUtils.GetWhileContainer(Model, whileStatement,
                container, Walker.TimeoutAndGlobalCancellationToken, ProcessedLoopStatements, Walker is LoopVirtualValuesEvaluator);

            // Pushes the condition variables using the loop container before it is narrowed by the
            // condition.
            PushConditionVariablesToStack(whileStatement.Condition, whileStatement.Statement, loopContainer);
            var conditionVirtualValues =
                new VirtualValuesEvaluator(Model, whileStatement.Condition, loopContainer, Walker.TimeoutAndGlobalCancellationToken);
            whileContainer = conditionVirtualValues.GetTrueContainer(true);

            EventFrequencyCalculators.Peek().OnEnteringCycle();
        }
    }
}
