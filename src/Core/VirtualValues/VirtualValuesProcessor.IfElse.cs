/*
 * Merges the virtual-value state of an if statement's branches back into the enclosing container
 * once the walker has visited them. It also pushes and pops condition variables around else
 * clauses, prepares a try container, and judges whether a try block can throw. AfterProcessIf
 * decides which branches reach the code after the if, from jumps and from any constant result of
 * the condition. It then merges each variable kind, the last-access and null-check nodes, and the
 * annotations into the parent. BeforeProcessElse and AfterProcessElse must run as a pair so that
 * pushes and pops on the condition stack stay balanced.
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
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public partial class VirtualValuesProcessor
    {
        public void AfterProcessIf(IfStatementSyntax ifStatement, VirtualValuesContainer ifContainer, VirtualValuesContainer elseContainer,
            VisitInfo visitInfo)
        {
            // Holds the constant result of the condition when one was recorded under the
            // evaluation tag, and null when the condition could not be evaluated.
            var evaluationResult = visitInfo.Tag.GetNullable<bool>(Walker.EvaluationResultTagger);

            // Only an if with no else and an unknown condition can be the single guarded body of a
            // try block. The search over the visit infos stops at the first enclosing if or
            // switch.
            if (ifStatement.Else == null && !evaluationResult.HasValue)
                foreach (var interceptorInfo in VisitInfoContainer)
                {
                    if (interceptorInfo is IfVisitInfo)
                        break;
                    if (interceptorInfo is SwitchVisitInfo)
                        break;

                    if (interceptorInfo is TryVisitInfo tryVisitInfo &&
                        tryVisitInfo.Node is TryStatementSyntax tryStatementSyntax)
                        if (tryStatementSyntax.Block.DescendantNodesAndSelf(desc => desc != ifStatement).All(desc =>
                            {
                                if (desc == ifStatement)
                                    return true;

                                return desc is BlockSyntax block && block.Statements.Count == 1 &&
                                       (block.Statements.First() == ifStatement ||
                                        block.Statements.First() is BlockSyntax);
                            }))
                        {
                            // Records the if branch's container and the if itself on the enclosing
                            // try's visit info, then stops searching.
                            tryVisitInfo.NonThrowingSubBlockContainer = ifContainer;
                            tryVisitInfo.NonThrowingEnclosingIf = ifStatement;
                            break;
                        }
                }

            // This is the container the if statement belongs to. Every merge below writes its
            // results into it.
            var containerVariables = VirtualValuesFinder.GetVirtualValuesContainer(ifStatement);

            var ifStatementContainsJump =
                VirtualValuesUtils.IsJumpStatement(Model, ifStatement.Statement, VirtualValuesUtils.JumpKind.AllJumps);
            var elseStatementContainsJump =
                ifStatement.Else != null
                    ? VirtualValuesUtils.IsJumpStatement(Model, ifStatement.Else.Statement,
                        VirtualValuesUtils.JumpKind.AllJumps)
                    // ReSharper disable once ConditionIsAlwaysTrueOrFalseAccordingToNullableAPIContract
                    : false;

            // A branch that contains a jump never reaches the code after the if, so its state does
            // not flow on. For example, if (x) return; gives false here.
            var ifStatementTakesPlace = !ifStatementContainsJump;
            // The constant result is ignored under the loop evaluator, or when the other branch
            // jumps. Otherwise a condition known to be false drops the if branch, since null !=
            // false and true != false both leave it in.
            if (ifStatementTakesPlace && !(Walker is LoopVirtualValuesEvaluator) && !elseStatementContainsJump)
                ifStatementTakesPlace = evaluationResult != false;

            // With no else, this flag stands for the fall-through path when the condition is
            // false.
            var elseStatementTakesPlace = ifStatement.Else == null || !elseStatementContainsJump;
            if (elseStatementTakesPlace && !(Walker is LoopVirtualValuesEvaluator) && !ifStatementContainsJump)
                elseStatementTakesPlace = !evaluationResult.GetValueOrDefault();

            // ClearAnnotationsIfNeed returns at once for a missing else clause.
            ClearAnnotationsIfNeed(ifContainer, ifStatement.Statement);
            ClearAnnotationsIfNeed(elseContainer, ifStatement.Else);

            VirtualValuesUtils.EnsureVirtualVariables(Model, containerVariables,
                new List<VirtualValuesContainer> { ifContainer, elseContainer });

            // The same merge runs once for each variable kind: boolean, integer, string and
            // reference. Each call gets a factory that builds a variable of that kind from a node,
            // an owner and the merged value.
            AfterIfProcessVariables<BooleanVariable, BooleanVirtualValue>(ifContainer, elseContainer, (ifStatementTakesPlace, ifStatementContainsJump),
                (elseStatementTakesPlace, elseStatementContainsJump), containerVariables,
                (node, owner, value) => new BooleanVariable(node, owner, value), ifStatement
            );
            AfterIfProcessVariables<IntegerVariable, IntegerVirtualValue>(ifContainer, elseContainer, (ifStatementTakesPlace, ifStatementContainsJump),
                (elseStatementTakesPlace, elseStatementContainsJump), containerVariables,
                (node, owner, value) => new IntegerVariable(node, owner, value), ifStatement
            );
            AfterIfProcessVariables<StringVariable, StringVirtualValue>(ifContainer, elseContainer, (ifStatementTakesPlace, ifStatementContainsJump),
                (elseStatementTakesPlace, elseStatementContainsJump), containerVariables,
                (node, owner, value) => new StringVariable(node, owner, value), ifStatement
            );
            AfterIfProcessVariables<ReferenceVariable, ReferenceVirtualValue>(ifContainer, elseContainer, (ifStatementTakesPlace, ifStatementContainsJump),
                (elseStatementTakesPlace, elseStatementContainsJump), containerVariables,
                (node, owner, value) => new ReferenceVariable(node, owner, value), ifStatement
            );

            // Each branch is merged with the other branch as its counterpart, using its own
            // takes-place flag.
            MergeLastAccessNodeAndLastNullCheckWithParentVariable(ifContainer, elseContainer, containerVariables,
                ifStatementTakesPlace);
            MergeLastAccessNodeAndLastNullCheckWithParentVariable(elseContainer, ifContainer, containerVariables,
                elseStatementTakesPlace);

            // Utilization annotations flow to the parent only from branches that reach the code
            // after the if.
            if (ifStatementTakesPlace)
                MergeAnnotationsWithParent(ifContainer, containerVariables);
            if (elseStatementTakesPlace)
                MergeAnnotationsWithParent(elseContainer, containerVariables);

            // When an else exists, BeforeProcessElse has already popped the if body's condition
            // variables, so they are popped here only for an if without else.
            if (ifStatement.Else == null)
                PopConditionVariablesFromStack(ifContainer, containerVariables, ifStatement.Statement);

            UpdateBooleanRelationsForIfStatement(ifStatement, containerVariables, ifContainer, elseContainer);

            // Members are synced and default variables removed only after every merge above has
            // updated the parent.
            containerVariables.SyncMemberValues(Model);
            containerVariables.RemoveDefaultVariables();

            EventFrequencyCalculators.Peek().OnExitingIfStatement();

            // Node contexts for both branches are dropped once their state has been merged.
            _contextManager.RemoveNodeContexts(ifStatement.Statement);
            if (ifStatement.Else != null)
                _contextManager.RemoveNodeContexts(ifStatement.Else);
        }

        public void BeforeProcessElse(ElseClauseSyntax elseNode)
        {
            // Pops the condition variables pushed for the if body, then, for a plain else, pushes
            // the condition again with its when-false values. Code inside the else then sees the
            // condition as false.
            var elseContainer = VirtualValuesFinder.GetVirtualValuesContainer(elseNode);
            var parentIfTaggingData =
                VisitInfoContainer.OfType<IfVisitInfo>().FirstOrDefault(visitInfo => visitInfo.Node == elseNode.Parent);
            if (parentIfTaggingData is { Node: IfStatementSyntax ifStatementSyntax })
            {
                var parentEnclosingIf = elseNode.Parent as IfStatementSyntax;
                if (parentEnclosingIf != null)
                    PopConditionVariablesFromStack(parentIfTaggingData.VirtualValues, elseContainer,
                        parentEnclosingIf.Statement);
                // An else if is skipped because its nested if handles its own condition, and
                // AfterProcessElse skips the same case so the push and pop stay matched.
                if (elseNode.Statement is not IfStatementSyntax) // to do not clear stack for 'else if'
                    PushConditionVariablesToStack(ifStatementSyntax.Condition, elseNode,
                        parentIfTaggingData.WhenFalseVirtualValues);
            }
        }

        public void AfterProcessElse(ElseClauseSyntax elseNode)
        {
            // to do not clear stack for 'else if'
            if (elseNode.Statement is not IfStatementSyntax)
            {
                // Pops the when-false variables that BeforeProcessElse pushed for this else
                // clause.
                var parentIfTaggingData =
                    VisitInfoContainer.OfType<IfVisitInfo>().FirstOrDefault(vi => vi.Node == elseNode.Parent);
                if (parentIfTaggingData != null)
                    PopConditionVariablesFromStack(parentIfTaggingData.WhenFalseVirtualValues,
                        parentIfTaggingData.WhenFalseVirtualValues, elseNode);
            }
        }

        private void ClearAnnotationsIfNeed(VirtualValuesContainer branchContainer, SyntaxNode? branch)
        {
            if (branch == null)
                return;

            foreach (var integerVariable in branchContainer.IntegerVariables)
            {
                var annotation = integerVariable.Value.FindAnnotation(UtilizationEventType.ComparedToZero);
                if (annotation != null)
                {
                    if (branch.Contains(integerVariable.Value.ContractExpression) &&
                        annotation.OriginatingNode.GetLineNumber() >=
                        integerVariable.Value.ContractExpression.GetLineNumber())
                        integerVariable.Value.RemoveAnnotations(UtilizationEventType.ComparedToZero);
                }

                var divisionAnnotation = integerVariable.Value.FindAnnotation(UtilizationEventType.Division);
                if (divisionAnnotation != null)
                {
                    if (branch.Contains(integerVariable.Value.ContractExpression) &&
                        divisionAnnotation.OriginatingNode.GetLineNumber() >=
                        integerVariable.Value.ContractExpression.GetLineNumber())
                        integerVariable.Value.RemoveAnnotations(UtilizationEventType.Division);
                }
            }
        }

        /// <summary>
        /// Builds merged variables of kind T into newVariables and then copies them over the
        /// parent's variables. If only one branch takes place, ResetBranchVariables takes that
        /// branch's variables. If both do, each if variable is OR-merged with its else counterpart,
        /// or with the parent's variable when the else branch lacks it. If neither takes place,
        /// nothing is copied, but the assignment flags are still OR-ed into the parent at the end.
        /// </summary>
        private void AfterIfProcessVariables<T, F>(
            VirtualValuesContainer ifContainer, VirtualValuesContainer elseContainer,
            (bool ifConditions, bool ifContainJump) ifConditions,
            (bool elseConditions, bool elseContainJump) elseConditions,
            VirtualValuesContainer parentContainer,
            Func<SyntaxNode, ExpressionSyntax?, F, T> getNewVariable,
            IfStatementSyntax ifStatement)
            where T : class, IVirtualVariable
            where F : IVirtualValue
        {
            var parentVariables = parentContainer.AllVariables.OfType<T>();
            var ifVariables = ifContainer.AllVariables.OfType<T>();
            var elseVariables = elseContainer.AllVariables.OfType<T>();
            var newVariables = new List<T>(ifVariables.Count());

            if (ifConditions.ifConditions && !elseConditions.elseConditions)
                ResetBranchVariables(ifVariables, newVariables, elseConditions.elseContainJump, ifStatement,
                    getNewVariable);

            if (!ifConditions.ifConditions && elseConditions.elseConditions)
                ResetBranchVariables(elseVariables, newVariables, ifConditions.ifContainJump, ifStatement,
                    getNewVariable);

            if (ifConditions.ifConditions && elseConditions.elseConditions)
                foreach (var ifVar in ifVariables)
                {
                    // A variable that the else branch never touched keeps the parent's state on
                    // that path, so the parent's variable serves as the counterpart.
                    var correspondingElseVar = VirtualValuesUtils.FindVirtualVariable(Model, elseVariables, ifVar);
                    var correspondingVar = correspondingElseVar ??
                                           VirtualValuesUtils.FindVirtualVariable(Model, parentContainer, ifVar);
                    if (correspondingVar == null)
                        continue;

                    var ifValue = ifVar.GetValue();
                    var elseValue = correspondingVar.GetValue();
                    // A variable assigned in neither path needs no merge.
                    if (!ifValue.Assigned && !elseValue.Assigned)
                        continue;

                    // When the counterpart's owner-not-null contract comes from this if's own
                    // condition, that contract is cleared before merging. Reference values use a
                    // selective reset, and all other kinds a full reset.
                    if (ifStatement.Condition.Contains(elseValue.ContractExpression))
                    {
                        if (elseValue.ContractType == ContractType.OwnerNotNull)
                        {
                            var elseValueRef = elseValue as ReferenceVirtualValue;
                            elseValueRef?.ResetToDefault(false, true, false, true);
                            if (elseValueRef == null)
                                elseValue.ResetToDefault();
                        }
                    }
                    
                    var orResultOfValues = (F)ifValue.OrOperator(elseValue);

                    var otherVar = VirtualValuesUtils.FindVirtualVariable(Model, parentContainer, ifVar);
                    if (otherVar != null)
                    {
                        // A reference or boolean relation to another variable survives only if
                        // both paths carry it. If the parent has one that either path lacks, all
                        // relation annotations of both kinds are dropped from the merged value.
                        var otherReferenceAnnotations = otherVar.GetValue().Annotations.Where(annotation =>
                            annotation is ReferenceRelatedToVarAnnotation or BoolRelatedToVarAnnotation);
                        foreach (var relatedAnnotation in otherReferenceAnnotations)
                            if (!ifVar.GetValue().Annotations.Contains(relatedAnnotation) ||
                                !correspondingVar.GetValue().Annotations.Contains(relatedAnnotation))
                            {
                                orResultOfValues.RemoveAnnotations(OriginType.ReferenceToVariableRelation);
                                orResultOfValues.RemoveAnnotations(OriginType.BoolToVariableRelation);
                                break;
                            }
                    }

                    // The counterpart has the same kind T as the if variable, so both casts
                    // succeed for reference values. The flag is true when either path reassigned
                    // the variable.
                    if (orResultOfValues is ReferenceVirtualValue)
                        (orResultOfValues as ReferenceVirtualValue)!.ReAssigned =
                            (ifVar as ReferenceVariable)!.Value.ReAssigned | ((ReferenceVariable)correspondingVar).Value.ReAssigned;

                    newVariables.Add(getNewVariable(ifVar.GetNode(), ifVar.GetOwner(), orResultOfValues));
                }

            foreach (var newVar in newVariables)
            {
                var parent = VirtualValuesUtils.FindVirtualVariable(Model, parentVariables, newVar);
                if (parent != null)
                {
                    // The parent's last access and null-check nodes are read before CopyFrom
                    // overwrites them, so they can be combined with the merged value's afterwards.
                    var lastAccessNode = (parent as ReferenceVariable)?.Value.LastAccessNode;
                    var lastNullCheck = (parent as ReferenceVariable)?.Value.LastNullCheck;
                    List<VariableAnnotation<UtilizationEventType>>? ifComparedToZero = null;
                    foreach (var annotation in parent.GetValue().Annotations)
                    {
                        // ComparedToZero annotations whose site lies in this if's condition are
                        // saved and re-appended after the copy, so comparisons made by the
                        // condition outlive the branch merge.
                        if (annotation is VariableAnnotation<UtilizationEventType>
                            {
                                Type: UtilizationEventType.ComparedToZero
                            } comparedToZero &&
                            ifStatement.Condition.Contains(comparedToZero.Site))
                        {
                            ifComparedToZero ??= [];
                            ifComparedToZero.Add(comparedToZero);
                        }
                    }

                    parent.GetValue().CopyFrom(newVar.GetValue());

                    if (ifComparedToZero != null)
                        foreach (var comparedToZero in ifComparedToZero)
                            parent.GetValue().AppendUtilizationEvent(comparedToZero);

                    // For references, the parent ends up with the later of its own nodes and the
                    // merged value's nodes.
                    if (newVar is ReferenceVariable newReferenceVariable)
                        VirtualValuesUtils.SetLastOfNodes((parent as ReferenceVariable)!,
                            VirtualValuesUtils.GetLastOfNodes(lastAccessNode,
                                newReferenceVariable.Value.LastAccessNode),
                            VirtualValuesUtils.GetLastOfNodes(lastNullCheck, newReferenceVariable.Value.LastNullCheck),
                            newReferenceVariable.Value.ReAssigned, true);
                }
            }

            // The loop covers both branches whether or not they take place. A variable assigned in
            // a branch that jumps away is therefore still marked assigned and, for references,
            // reassigned in the parent.
            foreach (var ifVar in ifVariables.Concat(elseVariables))
            {
                var correspondingElseVar = VirtualValuesUtils.FindVirtualVariable(Model, parentVariables, ifVar);
                if (correspondingElseVar == null)
                    continue;

                correspondingElseVar.GetValue().Assigned |= ifVar.GetValue().Assigned;
                if (correspondingElseVar is ReferenceVariable)
                    (correspondingElseVar as ReferenceVariable)!.Value.ReAssigned |=
                        (ifVar as ReferenceVariable)!.Value.ReAssigned;
            }
        }

        /// <summary>
        /// Only branch variables with a counterpart in the parent contribute, and that counterpart
        /// merges in the branch's utilization annotations.
        /// </summary>
        private void MergeAnnotationsWithParent(VirtualValuesContainer branchContainer,
            VirtualValuesContainer parentContainer)
        {
            foreach (var branchVariable in branchContainer)
            {
                var correspondingParentVar =
                    VirtualValuesUtils.FindVirtualVariable(Model, parentContainer, branchVariable);
                correspondingParentVar?.GetValue().MergeUtilizationAnnotations(branchVariable.GetValue());
            }
        }

        /// <summary>
        /// For each reference variable of branch1 that was not reassigned there, its last access
        /// and null-check nodes are combined with the other branch's. Both are cleared if the other
        /// branch reassigned the variable; otherwise the later node of each pair is kept, and the
        /// result then joins the parent's nodes.
        /// </summary>
        private void MergeLastAccessNodeAndLastNullCheckWithParentVariable(VirtualValuesContainer branch1Container,
            VirtualValuesContainer branch2Container, VirtualValuesContainer parentContainer, bool joinBranch1)
        {
            void MergeWithParent(ReferenceVariable referenceVariable, SyntaxNode? lastAccessNode,
                SyntaxNode? lastNullCheck)
            {
                var parent = VirtualValuesUtils.FindVirtualVariable(Model, parentContainer.ReferenceVariables,
                    referenceVariable);
                if (parent != null)
                    VirtualValuesUtils.SetLastOfNodes(parent,
                        VirtualValuesUtils.GetLastOfNodes(parent.Value.LastAccessNode, lastAccessNode),
                        VirtualValuesUtils.GetLastOfNodes(parent.Value.LastNullCheck, lastNullCheck), false, true);
            }

            foreach (var variable in branch1Container.ReferenceVariables)
            {
                var lastAccessNode = variable.Value.LastAccessNode;
                var lastNullCheck = variable.Value.LastNullCheck;
                if (!variable.Value.ReAssigned)
                {
                    var otherVar =
                        VirtualValuesUtils.FindVirtualVariable(Model, branch2Container.ReferenceVariables, variable);
                    if (otherVar != null)
                    {
                        if (otherVar.Value.ReAssigned)
                        {
                            lastAccessNode = null;
                            lastNullCheck = null;
                        }
                        else
                        {
                            lastAccessNode =
                                VirtualValuesUtils.GetLastOfNodes(lastAccessNode, otherVar.Value.LastAccessNode);
                            lastNullCheck =
                                VirtualValuesUtils.GetLastOfNodes(lastNullCheck, otherVar.Value.LastNullCheck);
                        }
                    }

                    MergeWithParent(variable, lastAccessNode, lastNullCheck);
                }

                // When branch1 does not reach the code after the if, both nodes are cleared unless
                // the access node equals the variable's own node, and the result is merged again.
                if (!joinBranch1)
                {
                    if (!VirtualValuesUtils.AreNodesEqual(Model, variable.Node, lastAccessNode))
                    {
                        lastAccessNode = null;
                        lastNullCheck = null;
                    }

                    MergeWithParent(variable, lastAccessNode, lastNullCheck);
                }
            }
        }

        /// <summary>
        /// The try container starts as a clone of the container for the try statement's parent.
        /// </summary>
        public void BeforeProcessTry(TryStatementSyntax tryStatement, out VirtualValuesContainer tryContainer)
        {
            var blockContainer = VirtualValuesFinder.GetVirtualValuesContainer(tryStatement.Parent);
            tryContainer = blockContainer.Clone(false);
        }

        /// <summary>
        /// Returns true as soon as any child of the try block is not a statement or might throw, so
        /// an empty block gives false. A statement counts as non-throwing only if it is a
        /// recognised assignment whose right side is built from integer locals, parameters or
        /// literals.
        /// </summary>
        private bool PossibleException(SemanticModelAdapter model, BlockSyntax tryBlock)
        {
            bool PossibleExceptionStatment(SemanticModelAdapter model, StatementSyntax statement)
            {
                SyntaxNode? expression;
                SyntaxNode? identifier;

                // The statement must match the first assignment form, or the second form with a
                // local or parameter as its target. Any other statement is treated as able to
                // throw.
                if (
                    !GetVariableAssignmentExpressionFromIfHasExpression(statement, out expression) &&
                    !(GetVariableAssignmentExpressionFromIfVarExpression(statement, out identifier, out expression) &&
                      model.GetSymbol(identifier) is ILocalSymbol or IParameterSymbol))
                    return true;

                expression = expression.SkipParenthesize();

                if (expression is PrefixUnaryExpressionSyntax or IdentifierNameSyntax or LiteralExpressionSyntax &&
                    IsSafeIdentifier(model, expression))
                    return false;

                if (expression is BinaryExpressionSyntax binary)
                    return !IsSafeBinary(model, binary);

                return true;
            }

            bool IsSafeBinary(SemanticModelAdapter model, BinaryExpressionSyntax binary)
            {
                // Division and modulo are always treated as able to throw, whatever their
                // operands.
                if (binary.Kind() is SyntaxKind.DivideExpression or SyntaxKind.ModuloExpression)
                    return false;

                var left = binary.Left.SkipParenthesize();
                var right = binary.Right.SkipParenthesize();

                // Each operand must be a simple operand or a nested binary expression, and nested
                // binaries are checked recursively. For example, with int locals a and b, a + (b -
                // 1) is safe, while a + f() and a / 2 are not.
                var isIdLeft = left is PrefixUnaryExpressionSyntax or IdentifierNameSyntax
                    or LiteralExpressionSyntax;
                var isIdRight = right is PrefixUnaryExpressionSyntax or IdentifierNameSyntax
                    or LiteralExpressionSyntax;

                if (isIdLeft && isIdRight)
                    return IsSafeIdentifier(model, left) && IsSafeIdentifier(model, right);

                var binLeft = left as BinaryExpressionSyntax;
                var binRight = right as BinaryExpressionSyntax;

                if (binLeft != null && binRight != null)
                    return IsSafeBinary(model, binLeft) && IsSafeBinary(model, binRight);

                if (binLeft != null && isIdRight)
                    return IsSafeBinary(model, binLeft) && IsSafeIdentifier(model, right);

                if (isIdLeft && binRight != null)
                    return IsSafeIdentifier(model, left) && IsSafeBinary(model, binRight);

                return false;
            }

            bool IsSafeIdentifier(SemanticModelAdapter model, SyntaxNode identifier)
            {
                // Only unary minus is unwrapped to its operand; any other prefix operator is
                // checked as it stands.
                if (identifier is PrefixUnaryExpressionSyntax &&
                    identifier.IsKind(SyntaxKind.UnaryMinusExpression))
                    identifier = ((PrefixUnaryExpressionSyntax)identifier).Operand;

                // The operand must have an integer type. After that, a local or parameter passes,
                // and any other operand passes only if it is a literal, so an int field fails.
                if (!TypeUtils.IsIntegerType(model.GetTypeSymbol(identifier)?.SpecialType))
                    return false;

                if (model.GetSymbol(identifier) is ILocalSymbol or IParameterSymbol)
                    return true;

                return identifier.IsLiteral();
            }

            foreach (var statement in tryBlock.ChildNodes())
            {
                if (statement is not StatementSyntax st)
                    return true;

                if (PossibleExceptionStatment(model, st))
                    return true;
            }

            return false;
        }
    }
}
