/*
 * Works out how the evaluator's variable state differs when the condition at Root is true and when
 * it is false, and merges an invocation's recorded side effects into a container. For each branch
 * it swaps a clone of the current container onto the top of the Containers stack, collects that
 * branch's condition variables, and optionally merges the indirect results of invocations inside
 * Root. It then puts the original container back and reconciles null checks, last-access nodes,
 * owners and condition variables on both clones. The Containers stack is shared state, and the
 * public helpers call Evaluate before reading the Annotations, Results and ThrowVariables
 * dictionaries.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
    {
        #region Public Methods

        /// <summary>
        /// Builds the two branch containers for the condition at Root. The flags choose which
        /// branches are computed, whether clones keep assignments, whether control-flow-sensitive
        /// variables are reset, and whether indirect results of invocations under Root are merged.
        /// A branch that is not computed still gets a clone pushed and popped, but it comes back as
        /// null in the tuple.
        /// </summary>
        Tuple<VirtualValuesContainer, VirtualValuesContainer> GetTrueAndFalseContainersInternal (bool setLastAccessNodeAndNullCheck, bool preserveAssignments = false,
                                                                           bool resetControlFlowSensitiveVariables = true, bool calculateTrueBranch = true,
                                                                           bool calculateFalseBranch = true, bool mergeInderectResults = false)
        {
            // Gathered once from Root, including Root itself, so both branches merge the indirect
            // results of the same invocations.
            List<InvocationExpressionSyntax> root_invocations = Root.DescendantNodesAndSelf().OfType<InvocationExpressionSyntax>().ToList();
            // Stay null when their branch is skipped, because GetConditionVariables is then never
            // called to fill the out argument.
            List<IVirtualVariable> trueConditionNullCheckVariables = null;
            List<IVirtualVariable> falseConditionNullCheckVariables = null;

            // The untouched container is held here so it can be restored after both branches; each
            // branch works on its own clone on top of the stack.
            var oldContainer = Container;
            Containers.Pop();
            Containers.Push(oldContainer.Clone(preserveAssignments));
            // A skipped branch gets an empty list, so the later merge steps still have a non-null
            // list to work with.
            List<IVirtualVariable> trueConditionVariables = calculateTrueBranch ? GetConditionVariables(true, out trueConditionNullCheckVariables) : new List<IVirtualVariable>();
            // Throw variables recorded for Root are added to both branches' condition variables,
            // so their values reach both branch containers.
            if (ThrowVariables.ContainsKey(Root))
            {
                trueConditionVariables.AddRange(ThrowVariables[Root]);
            }

            var whenTrueContainer = Container;
            // Merges into the true clone, with dereferenced variables reset, only when this branch
            // is computed and the caller asked for indirect results.
            if (calculateTrueBranch && mergeInderectResults)
            {
                root_invocations.ForEach(inv =>
                {
                    MergeInterproceduralIndirectResultsInternal(inv, true, whenTrueContainer, out _, null);
                });
            }

            // A fresh clone of the original container is pushed, so the false branch starts from
            // the same state and never sees what the true branch changed.
            Containers.Pop();
            Containers.Push(oldContainer.Clone(preserveAssignments));

            List<IVirtualVariable> falseConditionVariables = calculateFalseBranch ? GetConditionVariables(false, out falseConditionNullCheckVariables) : new List<IVirtualVariable>();
            if (ThrowVariables.ContainsKey(Root))
            {
                falseConditionVariables.AddRange(ThrowVariables[Root]);
            }

            var whenFalseContainer = Container;
            if (calculateFalseBranch && mergeInderectResults)
            {
                root_invocations.ForEach(inv =>
                {
                    MergeInterproceduralIndirectResultsInternal(inv, true, whenFalseContainer, out _, null);
                });
            }

            // Restoring the original here makes Container refer to it in the
            // EnsureVirtualVariables calls below, so null-check variables are ensured in the outer
            // state as well as in the branch clone.
            Containers.Pop();
            Containers.Push(oldContainer);

            if (calculateTrueBranch)
            {
                // Null-checked variables missing from the branch container are added first; then
                // changed variables are reset with both flags true, before the owner and condition
                // merges.
                VirtualValuesUtils.AddAbsentVariablesToContainer(Model, whenTrueContainer, trueConditionNullCheckVariables);
                VirtualValuesUtils.EnsureVirtualVariables(Model, Container, trueConditionNullCheckVariables, false);
                VirtualValuesUtils.ResetChangedVariables(Model, Root, whenTrueContainer, true, true);
            }

            if (calculateFalseBranch)
            {
                VirtualValuesUtils.AddAbsentVariablesToContainer(Model, whenFalseContainer, falseConditionNullCheckVariables);
                VirtualValuesUtils.EnsureVirtualVariables(Model, Container, falseConditionNullCheckVariables, false);
                VirtualValuesUtils.ResetChangedVariables(Model, Root, whenFalseContainer, true, true);
            }

            if (setLastAccessNodeAndNullCheck)
            {
                SetLastAccessNode(whenTrueContainer, whenFalseContainer, false);
                SetLastNullCheck(whenTrueContainer, whenFalseContainer);
            }
            // Runs even for a skipped branch, whose clone is still available here although it is
            // not returned.
            SetOwnersNotNull(whenTrueContainer.ReferenceVariables, whenFalseContainer.ReferenceVariables, preserveAssignments);

            if (calculateTrueBranch)
            {
                // Condition variables are merged only after owners are updated, and before the
                // second reset that uses the caller's resetControlFlowSensitiveVariables flag.
                MergeContainerWithConditionVariables(whenTrueContainer, trueConditionVariables);
            }

            if (calculateFalseBranch)
            {
                MergeContainerWithConditionVariables(whenFalseContainer, falseConditionVariables);
            }

            if (calculateTrueBranch)
            {
                VirtualValuesUtils.ResetChangedVariables(Model, Root, whenTrueContainer, resetControlFlowSensitiveVariables, false);
            }

            if (calculateFalseBranch)
            {
                VirtualValuesUtils.ResetChangedVariables(Model, Root, whenFalseContainer, resetControlFlowSensitiveVariables, false);
            }

            // An integer variable in either computed branch whose node matches some expression
            // inside Root by value has its ranges marked precise; for example a variable used in a
            // condition such as i < 10 would match the i in that expression.
            var varNodes = Root.DescendantNodesAndSelf().OfType<ExpressionSyntax>().ToList();
            var varList = new List<IntegerVariable>();
            if (calculateTrueBranch)
            {
                varList.AddRange(whenTrueContainer.IntegerVariables);
            }
            if (calculateFalseBranch)
            {
                varList.AddRange(whenFalseContainer.IntegerVariables);
            }

            foreach (var variable in varList)
            {
                if (varNodes.Any(expression => SyntaxNodeUtils.AreNodesTheSameVariable(Model, expression, variable.Node, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)))
                {
                    variable.Value.MarkRangesAsPrecise();
                }
            }

            // The caller gets null for any branch it did not ask for.
            return Tuple.Create(calculateTrueBranch ? whenTrueContainer : null, calculateFalseBranch ? whenFalseContainer : null);
        }

        /// <summary>
        /// Computes both branches, sets last-access and null-check data, keeps
        /// control-flow-sensitive variables, and merges the indirect results of invocations under
        /// Root.
        /// </summary>
        public Tuple<VirtualValuesContainer, VirtualValuesContainer> GetTrueAndFalseContainers(bool preserveAssignments = false)
        {
            return GetTrueAndFalseContainersInternal(true, preserveAssignments, false, calculateTrueBranch: true, calculateFalseBranch: true, mergeInderectResults: true);
        }

        /// <summary>
        /// Only the true branch is built, and indirect invocation results are not merged into it.
        /// </summary>
        public VirtualValuesContainer GetTrueContainer(bool preserveAssignments = false)
        {
            return GetTrueAndFalseContainersInternal(true, preserveAssignments, false, calculateTrueBranch: true, calculateFalseBranch: false).Item1;
        }

        /// <summary>
        /// Only the false branch is built, and indirect invocation results are not merged into it.
        /// </summary>
        public VirtualValuesContainer GetFalseContainer(bool preserveAssignments = false)
        {
            return GetTrueAndFalseContainersInternal(true, preserveAssignments, false, calculateTrueBranch: false, calculateFalseBranch: true).Item2;
        }

        /// <summary>
        /// Turns on reachability-based throw calculation and evaluates Root. It then returns the
        /// Results entries for Root whose value has a Throw contract, followed by the throw
        /// variables recorded for Root. The flag is not cleared here.
        /// </summary>
        public List<IVirtualVariable> GetReachableThrowVariables()
        {
            _calculateThrowBasedOnReachability = true;

            Evaluate(branch: true);

            var reachableThrows = new List<IVirtualVariable>();
            if (Results.ContainsKey(Root))
            {
                foreach (IVirtualVariable var in Results[Root])
                {
                    if (var.GetValue().ContractType == ContractType.Throw)
                    {
                        reachableThrows.Add(var);
                    }
                }
            }
            if (ThrowVariables.ContainsKey(Root))
            {
                reachableThrows.AddRange(ThrowVariables[Root]);
            }
            return reachableThrows;
        }

        /// <summary>
        /// Evaluates Root first, so Annotations and ThrowVariables are filled, and then merges the
        /// invocation's effects into the current top container.
        /// </summary>
        public void MergeInterproceduralIndirectResults(ExpressionSyntax invocation, bool resetDereferencedVars, out bool isHaltInvocation, Func<IVirtualVariable, bool>? mergeVariablePredicate = null)
        {
            Evaluate();
            MergeInterproceduralIndirectResultsInternal(invocation, resetDereferencedVars, Container, out isHaltInvocation, mergeVariablePredicate);
        }


        /// <summary>
        /// Applies what is recorded for one invocation to the given container. Annotated
        /// utilization events are copied first. If the call always executes, throw-path values, the
        /// halt flag, argument member values and instance member values follow. isHaltInvocation is
        /// false unless the invocation is in HaltInvocations.
        /// </summary>
        private void MergeInterproceduralIndirectResultsInternal(ExpressionSyntax invocation, bool resetDereferencedVars, VirtualValuesContainer container, out bool isHaltInvocation, Func<IVirtualVariable, bool>? mergeVariablePredicate = null)
        {
            isHaltInvocation = false;

            // With no annotations recorded for the invocation, the event merge is skipped, but the
            // throw and member handling below still run.
            var indirectVariables = Annotations.ContainsKey(invocation) ? Annotations[invocation] : null;
            if (indirectVariables != null)
            {
                foreach (var variable in indirectVariables)
                {
                    // A null predicate lets every variable through; only an explicit false skips a
                    // variable.
                    if (mergeVariablePredicate?.Invoke(variable) == false)
                        continue;
                    
                    var variableToChange = VirtualValuesUtils.FindVirtualVariable(Model, container, variable);
                    if (variableToChange == null)
                    {
                        // When the container has no variable for the annotated node, one is
                        // created for that node. The first candidate with the same runtime type as
                        // the annotated variable is kept and added to the container.
                        variableToChange = VirtualValuesUtils.CreateVariablesForNode(variable.GetNode(), Model).FirstOrDefault(x => variable.GetType() == x.GetType());
                        if(variableToChange != null)
                            container.Add(variableToChange);
                    }
                        
                    if (variableToChange != null)
                    {
                        var parentValue = variableToChange.GetValue();

                        // parentValue is passed as null when the variable is not a reference
                        // value.
                        var preventAddDereference = VirtualValuesUtils.NeedToPreventDereferenceAddition(parentValue as ReferenceVirtualValue, invocation);

                        // Each utilization event the callee recorded is replayed onto the caller's
                        // value, except dereference events when preventAddDereference is true.
                        variable.GetValue().Annotations.OfType<VariableAnnotation<UtilizationEventType>>().ToList().ForEach(annotation =>
                            {
                                if (preventAddDereference && annotation.Type == UtilizationEventType.Dereference)
                                    return;
                                
                                parentValue.AppendUtilizationEvent(annotation.OriginatingNode, annotation);
                            });

                        if (resetDereferencedVars && variableToChange is ReferenceVariable rVable)
                        {
                            // if parameter was used in callee.ctor return value is used implicitly
                            if (!variableToChange.GetNode().AncestorsAndSelf().OfType<ReturnStatementSyntax>().Any() && rVable.Value.IsNullOrPotentialNull)
                            {
                                // Only a callee dereference resets the value; other utilization
                                // events leave a null or potentially null reference as it is.
                                if (variable.GetValue().Annotations.Any(annotation => annotation is VariableAnnotation<UtilizationEventType> { Type: UtilizationEventType.Dereference }))
                                {
                                    rVable.Value.ResetToDefault(true, true, true, true);
                                }
                            }
                        }
                    }
                }
            }

            // Throw values, the halt flag and member values are merged only when
            // IsMethodAlwaysExecuted holds for the invocation.
            if (VirtualValuesUtils.IsMethodAlwaysExecuted(invocation))
            {
                var throws = ThrowVariables.ContainsKey(invocation) ? ThrowVariables[invocation] : null;
                if (throws != null)
                {
                    // Throw variables are ensured in the container first, so the lookup below can
                    // find them.
                    VirtualValuesUtils.EnsureVirtualVariables(Model, container, throws, false);
                    foreach (var throwVariable in throws)
                    {
                        var variable = VirtualValuesUtils.FindVirtualVariable(Model, container, throwVariable);
                        if (variable != null)
                        {
                            if (mergeVariablePredicate?.Invoke(variable) == false)
                            {
                                continue;
                            }
                            if (variable is ReferenceVariable { Value: { } refValue })
                            {
                                // A reference that already records a dereference of a null or
                                // potentially null value inside the method or property enclosing
                                // this invocation keeps its own value. Copying the throw-path
                                // value would overwrite that evidence.
                                if (refValue.Annotations.OfType<VariableAnnotation<UtilizationEventType>>().Any(annotation =>
                                {
                                    if (annotation.Type == UtilizationEventType.Dereference &&
                                        annotation.ValueAtSite is ReferenceVirtualValue { IsNullOrPotentialNull: true } &&
                                        invocation.FirstAncestorOrSelf<SyntaxNode>(anc => anc.IsKind(SyntaxKind.MethodDeclaration) || anc.IsKind(SyntaxKind.PropertyDeclaration))?.Contains(annotation.Site) == true)
                                    {
                                        return true;
                                    }

                                    return false;
                                }
                                )) continue;
                            }

                            // Otherwise the value from the callee's throw path replaces the
                            // container value.
                            variable.GetValue().CopyFrom(throwVariable.GetValue(), false, false);
                        }
                    }
                }

                if (HaltInvocations.Contains(invocation))
                {
                    isHaltInvocation = true;
                }

                // For each argument node with recorded member values, the first
                // MemberContainingValue among its variables is synced with those values. Arguments
                // that have no such value are skipped.
                var instanceValues = ArgumentMembers.ContainsKey(invocation) ? ArgumentMembers[invocation] : null;
                if (instanceValues != null)
                {
                    foreach (var item in instanceValues)
                    {
                        var member = VirtualValuesUtils.GetOrCreateVirtualVariables(Model, item.Key, container, _cancellationToken)
                                                     .Select(var => var.GetValue()).OfType<MemberContainingValue>().FirstOrDefault();
                        if (member != null)
                        {
                            member.SyncMemberValues(item.Value, Model);
                        }
                    }
                }

                // Member values recorded per symbol are applied either to an explicit owner of the
                // call or to the current instance's own variables.
                var instanceValuesByType = InstanceValues.ContainsKey(invocation) ? InstanceValues[invocation] : null;
                if (instanceValuesByType != null)
                {
                    // The owner is the receiver expression, so a.Run() gives a. For x = new T() it
                    // is x, and for var t = new T() it is the declarator, because the creation's
                    // parent, with parentheses skipped, is the initializer clause whose parent is
                    // the declarator. this and base receivers leave ownerNode null.
                    SyntaxNode ownerNode = null;
                    if (invocation is InvocationExpressionSyntax invNode)
                    {
                        if (invNode.Expression is MemberAccessExpressionSyntax member
                            && member.Expression is not ThisExpressionSyntax
                            && member.Expression is not BaseExpressionSyntax)
                        {
                            ownerNode = member.Expression;
                        }
                    }
                    else if (invocation is MemberAccessExpressionSyntax memberAccess)
                    {
                        ownerNode = memberAccess.Expression;
                    }
                    else if (invocation is BaseObjectCreationExpressionSyntax creation)
                    {
                        if (creation.Parent is AssignmentExpressionSyntax assignment)
                        {
                            ownerNode = assignment.Left;
                        }
                        else
                        {
                            if (creation.ParentSkippingParenthesized()?.Parent is
                                VariableDeclaratorSyntax variableDeclarator)
                            {
                                ownerNode = variableDeclarator;
                            }
                        }
                    }

                    if (ownerNode != null)
                    {
                        // Only the first MemberContainingValue among the owner's variables
                        // receives the member values; if none exists, nothing is updated.
                        if (VirtualValuesUtils.IsValidOwnerForMemberContainingValue(Model, ownerNode))
                        {
                            MemberContainingValue? owner = null;
                            foreach (var iv in VirtualValuesUtils.GetOrCreateVirtualVariables(Model, ownerNode, container, _cancellationToken))
                            {
                                if (iv.GetValue() is MemberContainingValue cb)
                                {
                                    owner = cb;
                                    break;
                                }
                            }

                            if (owner != null)
                            {
                                foreach (var instanceVal in instanceValuesByType)
                                {
                                    owner.AddOrUpdateMemberValues(instanceVal.Key, instanceVal.Value, true);
                                }
                            }
                        }
                    }
                    else
                    {
                        // With no owner, member values are applied only for calls on the current
                        // instance, such as Init(), this.Init() or base.Init().
                        if (invocation is InvocationExpressionSyntax invNode2 && (invNode2.Expression is IdentifierNameSyntax ||
                                invNode2.Expression is MemberAccessExpressionSyntax invMember2
                                && (invMember2.Expression is ThisExpressionSyntax || invMember2.Expression is BaseExpressionSyntax)))
                        {
                            var allVariables = container.AllVariables;
                            foreach (var instanceVal in instanceValuesByType)
                            {
                                // A field whose recorded value is not all default gets a variable
                                // created from its first declaring syntax reference when the
                                // container has none for it yet.
                                if (instanceVal.Key.Kind == SymbolKind.Field
                                    && instanceVal.Value.Any(val => !val.IsDefault)
                                    && instanceVal.Key.TryGetDeclaringSyntaxReferences(out var references).GetValueOrDefault())
                                {
                                    var field = references[0].GetSyntax();
                                    if (field != null && !allVariables.Any(var => SyntaxNodeUtils.AreNodesTheSameVariable(Model, var.GetNode(), field, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)))
                                    {
                                        VirtualValuesUtils.GetOrCreateVirtualVariables(Model, field, container, _cancellationToken);
                                    }
                                }

                                // The variables taken are those whose symbol equals the recorded
                                // symbol and that pass the predicate.
                                var vars = allVariables.Where(var => (mergeVariablePredicate?.Invoke(var) ?? true) && Model.GetSymbol(var.GetNode()).EqualsSymbol(instanceVal.Key, true, false, false)).Select(var => var.GetValue());
                                if (vars.Any())
                                {
                                    foreach (var val in instanceVal.Value)
                                    {
                                        // Each recorded value updates only the first matching
                                        // variable value of the same runtime type.
                                        IVirtualValue? instVal = vars.FirstOrDefault(v => v.GetType() == val.GetType());

                                        if (instVal != null)
                                        {
                                            // Assigned, ReAssigned and the last access and
                                            // null-check nodes are saved before CopyFrom because
                                            // the copy may overwrite them.
                                            var assigned = instVal.Assigned;

                                            var isReAssigned = false;
                                            SyntaxNode? instanceValLastAccessNode = null;
                                            SyntaxNode? instanceValLastNullCheck = null;
                                            if (instVal is ReferenceVirtualValue instRefValue)
                                            {
                                                isReAssigned = instRefValue.ReAssigned;
                                                instanceValLastAccessNode = instRefValue.LastAccessNode;
                                                instanceValLastNullCheck = instRefValue.LastNullCheck;
                                            }
                                            instVal.CopyFrom(val, true, false);

                                            // A true Assigned or ReAssigned flag is put back after
                                            // the copy; a false one takes whatever the copy
                                            // produced.
                                            if (assigned)
                                            {
                                                instVal.Assigned = assigned;
                                            }

                                            if (instVal is ReferenceVirtualValue refValue)
                                            {
                                                if (isReAssigned)
                                                {
                                                    refValue.ReAssigned = isReAssigned;
                                                }

                                                // The caller's last access and null-check nodes are
                                                // restored only when the callee's value was not
                                                // assigned.
                                                if (!val.Assigned)
                                                {
                                                    VirtualValuesUtils.SetLastOfNodes(refValue, instanceValLastAccessNode, instanceValLastNullCheck, false);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates Root by visiting it with the walker after PrepareEvaluator runs with the
        /// branch flag. It returns without visiting if cancellation was requested.
        /// </summary>
        public void Evaluate(bool branch = true)
        {
            if (_cancellationToken.IsCancellationRequested)
                return;

            PrepareEvaluator(branch);

            // Super arbitrary value but seems reasonable for the bad case for production code.
            if (Root.DescendantNodes(node => node is not AnonymousFunctionExpressionSyntax, descendIntoTrivia: false).CountOfTypeGreaterThan<BinaryExpressionSyntax>(1500))
                return;

            Visit(Root);
        }

        /// <summary>
        /// Evaluates Root and returns the variables annotated on the invocation, with contracts
        /// copied from the current container. It returns an empty list when none are recorded.
        /// </summary>
        public List<IVirtualVariable> GetAnnotatedVariables(ExpressionSyntax invocation)
        {
            Evaluate();
            var indirectVariables = Annotations.ContainsKey(invocation) ? Annotations[invocation] : new List<IVirtualVariable>();
            SetContractsFromVariables(indirectVariables, Container, Model);

            return indirectVariables;
        }

        /// <summary>
        /// Sets contracts from IVirtualVariable's IVirtualValue(from container) and IVirtualVariable's IVirtualValue(passed 'out').
        /// </summary>
        /// <param name="annotations">Variables whose contracts are set.</param>
        /// <param name="container">Container with current state.</param>
        /// <param name="model">Semantic model.</param>
        public static void SetContractsFromVariables(List<IVirtualVariable> annotations, VirtualValuesContainer container, SemanticModelAdapter model)
        {
            // Each variable is matched to a container variable by its node. Variables with no
            // match keep their contract, and the list entries are updated in place.
            if (annotations.Any())
            {
                var containerVars = container.AllVariables;

                foreach (var variable in annotations)
                {
                    var containerValue = VirtualValuesUtils.FindVirtualVariable(model, containerVars, variable.GetNode())?.GetValue();
                    if (containerValue != null)
                    {
                        variable.GetValue().SetContract(containerValue.ContractExpression, containerValue.ContractType);
                    }
                }
            }
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Records the result for a constant expression and returns true, or returns false and
        /// records nothing. A constant that yields no variables is stored as a single DummyVariable
        /// with a DummyVirtualValue, so Results still gets an entry for the expression.
        /// </summary>
        bool GetConstant(ExpressionSyntax expression)
        {
            List<IVirtualVariable> vars;
            bool result;
            vars = VirtualValuesUtils.GetVariablesFromConstantExpression(expression, Model, out result, GetContractExpression());
            if (result)
            {
                if (vars == null || vars.Count == 0)
                {
                    Results.Add(expression, new List<IVirtualVariable>() {
                        new DummyVariable(expression, null, new DummyVirtualValue(), true)
                    });
                }
                else
                {
                    Results.Add(expression, vars);
                }

                return true;
            }
            return false;
        }

        #endregion
    }
}
