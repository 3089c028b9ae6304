/*
 * Updates the virtual-value state of the enclosing container after the walker has visited a call
 * or an object creation, and records performance, threading and Unity events for it.
 * AfterProcessInvocation resets the values that the call may change and rewrites the origins of
 * ref and out arguments. It then resolves a method annotation, either directly or through the
 * methods stored in an invoked delegate, and applies that annotation's asserts, halt behaviour and
 * not-null argument contracts before merging indirect results. The delegate helpers find the
 * lambda, local function or method body behind a delegate and reset the variables that body
 * changes. BeforeProcessObjectCreation marks exception constructions as rarely executed and strips
 * lazy-LINQ annotations from arguments; AfterProcessObjectCreation mirrors the invocation handling
 * and finally drops the node's contexts.
 */
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Core.Utils;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis.CSharp;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public partial class VirtualValuesProcessor
    {
        /// <summary>
        /// Runs a fixed sequence against a single container: annotations first, then variable
        /// resets, ref/out origins, delegate handling, events, annotation contracts and the merge.
        /// calculateReachability is only passed on to MergeInvocationIndirectResults.
        /// </summary>
        public void AfterProcessInvocation(InvocationExpressionSyntax invocation, bool calculateReachability)
        {
            // Holds the variables visible at the call; every later step reads and writes this same
            // container.
            var parentContainer = VirtualValuesFinder.GetVirtualValuesContainer(invocation);

            AppendModifyingCollectionDuringIterationAnnotation(invocation, parentContainer);

            SetInterproceduralCountSpecificAnnotations(invocation, invocation.ArgumentList, parentContainer);

            // The receiver expression of the call; AppendLazyLinqExecutedAnnotation does nothing
            // when it is null.
            var caller = SyntaxNodeUtils.GetCaller(invocation);

            AppendLazyLinqExecutedAnnotation(invocation, caller, parentContainer);

            VirtualValuesCountHelper.ProcessCountCase(Model, invocation, parentContainer);

            // Clears knowledge of values the call may change, before the null-check bookkeeping
            // and the ref/out handling below run on the same container.
            VirtualValuesUtils.ResetChangedVariables(Model, invocation, parentContainer);

            VirtualValuesUtils.SetLastNullCheck(Model, invocation, parentContainer, Walker.TimeoutAndGlobalCancellationToken);

            if (invocation.ArgumentList != null)
            {
                foreach (var argument in invocation.ArgumentList.Arguments)
                {
                    // Only ref and out arguments can be written by the callee, so by-value
                    // arguments keep their state.
                    if (!argument.RefOrOutKeyword.IsKindEqual(SyntaxKind.RefKeyword, SyntaxKind.OutKeyword)) continue;

                    // An out argument is always assigned by the callee, so its old Value origins
                    // are dropped; a ref argument keeps them and gains one more.
                    var isOutputArgument = argument.RefOrOutKeyword.IsKindEqual(SyntaxKind.OutKeyword);

                    VirtualValuesUtils.ResetDependentProperties(Model, argument.Expression, parentContainer);

                    VirtualValuesUtils.ResetLastAccessAndLastNullCheckNode(Model, argument.Expression, parentContainer);

                    foreach (var argVirtVar in VirtualValuesUtils.FindVirtualVariables(Model, parentContainer.AllVariables, argument.Expression))
                    {
                        var argVirtVal = argVirtVar.GetValue();
                        if (isOutputArgument)
                        {
                            // Only when a condition-relation frame is active is the out variable
                            // recorded as reassigned, and only on the innermost frame returned by
                            // Peek; with an empty stack nothing is recorded.
                            if (AssignedValToConditionRelationInfo.Any())
                                AssignedValToConditionRelationInfo.Peek().ReassignedVariables.Add(argVirtVar);

                            argVirtVal.RemoveAnnotations(OriginType.Value);
                        }

                        // For out arguments this becomes the only Value origin; for ref arguments
                        // it is added next to the earlier ones.
                        argVirtVal.AppendOrigin(argument.Expression, OriginType.Value);
                    }
                }
            }

            // May be null when the symbol is not a method; the pattern checks and
            // AppendIfNecessary calls below all receive this possibly-null value.
            var calledMethodSymbol = Model.GetSymbol(invocation) as IMethodSymbol;

            // The callback runs only when AppendIfNecessary supplies a message, and the event
            // carries the call's frequency from the innermost calculator on the stack.
            AllocCastEvent.AppendIfNecessary(calledMethodSymbol, message => AppendEvent(new AllocCastEvent(invocation, EventFrequencyCalculators.Peek().CalculateFrequency(invocation), message)));

            // A local function can write captured locals of the caller, so the variables its body
            // changes are reset in the caller's container.
            if (calledMethodSymbol is { MethodKind: MethodKind.LocalFunction })
            {
                var body = VirtualValuesUtils.GetBodyForExpression(Model, invocation, false, out _, out _, out _);
                VirtualValuesUtils.ResetChangedVariables(Model, body, parentContainer);
            }
            // Stays null unless the call invokes a delegate; it later serves as the fallback when
            // the invocation itself has no annotation.
            List<CSharpMethodAnnotation> delegateInvocationAnnotations = null;
            // Example: for `Func<bool> f = Check; f();` the delegate value has a Value origin on
            // `Check`, which resolves to a method symbol, so Check's annotation is collected;
            // origins that are lambdas give no annotation.
            if (calledMethodSymbol is { MethodKind: MethodKind.DelegateInvoke })
            {
                var delegateVirtualVal = VirtualValuesUtils.GetReferenceVirtualValue(Model, parentContainer, invocation.Expression, true, Walker.TimeoutAndGlobalCancellationToken);

                // The annotations of the methods whose groups were assigned to the delegate.
                delegateInvocationAnnotations = delegateVirtualVal.FindAnnotations(OriginType.Value)
                                                                  .Where(origin => Model.GetSymbol(origin.OriginatingNode) is IMethodSymbol)
                                                                  .Select(origin => Model.GetMethodAnnotation(origin.OriginatingNode))
                                                                  .Where(annotation => annotation != null)
                                                                  .ToList();
                // Also resets the variables changed by the lambda or method body behind the
                // delegate.
                UpdateVirtualValuesByDelegateBody(delegateVirtualVal, parentContainer, invocation);
            }

            SwitchingThreadInAsyncUnityCodeEvent.AppendIfNecessary(calledMethodSymbol, switchingTargetKind => AppendEvent(new SwitchingThreadInAsyncUnityCodeEvent(invocation, switchingTargetKind)));

            // Once a definite UsingUnityThreadUnsafeAPIEvent has been tracked, the weaker
            // "potential" event is no longer added.
            if (!TrackedEvents.Any(ev => ev is UsingUnityThreadUnsafeAPIEvent))
            {
                UsingPotentialThreadUnsafeUnityAPIEvent.AppendIfNecessary(invocation,
                                                                          Model,
                                                                          action: () => AppendEvent(new UsingPotentialThreadUnsafeUnityAPIEvent(invocation)));
            }

            // Boxing, array-creation and heavy-member events are skipped for code marked as rarely
            // executed.
            if (!IsRarelyExecutedCode(invocation))
            {
                // Each yielded pair is an argument expression that is boxed at this call together
                // with its type; each one gets its own event with that argument's frequency.
                foreach (var (argExpr, argType) in BoxingUtils.EnumerateArgumentsWhereOptimizableBoxingIsPerformed(invocation, calledMethodSymbol, Model))
                {
                    AppendEvent(new BoxingEvent(argExpr, EventFrequencyCalculators.Peek().CalculateFrequency(argExpr), argType));
                }

                // Calls that sit inside a foreach expression raise neither array-creation nor
                // heavy-member events.
                if (!invocation.IsInsideForEachExpression())
                {
                    if (PerformanceDecreasingAccessUtils.IsMethodThatCreatesNewArray(calledMethodSymbol))
                    {
                        AppendEvent(new ArrayCreationAtAccessEvent(invocation, EventFrequencyCalculators.Peek().CalculateFrequency(invocation), calledMethodSymbol));
                    }

                    if (PerformanceDecreasingAccessUtils.IsHeavyMethod(calledMethodSymbol))
                    {
                        AppendEvent(new AccessAtHeavyMemberEvent(invocation, EventFrequencyCalculators.Peek().CalculateFrequency(invocation), calledMethodSymbol));
                    }
                }
            }

            // The callback receives whether the call creates or destroys a Unity object.
            CreationOrDestructionUnityObjectEvent.AppendIfNecessary(invocation,
                                                                    Model,
                                                                    action: (isCreation) => AppendEvent(new CreationOrDestructionUnityObjectEvent(invocation, isCreation, EventFrequencyCalculators.Peek().CalculateFrequency(invocation))));

            // The invocation's own annotation wins.
            var calledMethodAnnotation = Model.GetMethodAnnotation(invocation);
            // With several delegate targets, only the first collected annotation is used.
            calledMethodAnnotation ??= delegateInvocationAnnotations?.FirstOrDefault();

            if (calledMethodAnnotation != null)
            {
                // Every assert kind reads only the first argument, so calls without arguments skip
                // them.
                if (invocation.ArgumentList.Arguments.Count > 0)
                {
                    if (calledMethodAnnotation.IsAssertTrue)
                    {
                        // Evaluates the first argument as a condition; GetTrueContainer holds the
                        // state in which it is true.
                        var evaluator = new VirtualValuesEvaluator(
                            Model,
                            invocation.ArgumentList.Arguments.First().Expression,
                            parentContainer,
                            Walker.TimeoutAndGlobalCancellationToken);

                        var container = evaluator.GetTrueContainer(true);
                        // Variables touched by the assert call are marked assigned before the
                        // true-state container is copied back, so the code after `Assert(x !=
                        // null)` continues with x known non-null.
                        SetVariableAssignment(container, invocation);

                        // Append container to the original container.
                        VirtualValuesUtils.CopyVirtualValuesContainers(Model, container, parentContainer, true, false);
                    }
                    else if (calledMethodAnnotation.IsAssertFalse)
                    {
                        // Mirrors the assert-true case, but continues with the state in which the
                        // first argument is false.
                        var evaluator = new VirtualValuesEvaluator(
                            Model,
                            invocation.ArgumentList.Arguments.First().Expression,
                            parentContainer,
                            Walker.TimeoutAndGlobalCancellationToken);

                        var container = evaluator.GetFalseContainer(true);
                        SetVariableAssignment(container, invocation);

                        // Append container to the original container.
                        VirtualValuesUtils.CopyVirtualValuesContainers(Model, container, parentContainer, true, false);
                    }
                    else if (calledMethodAnnotation.IsAssertNull)
                    {
                        var expression = invocation.ArgumentList.Arguments.First().Expression;

                        // Creates the reference value when the container has none yet, so the
                        // assertion always leaves a constraint.
                        var virtualValue = VirtualValuesUtils.GetOrCreateReferenceVirtualValue(Model, parentContainer, expression, Walker.TimeoutAndGlobalCancellationToken);

                        virtualValue.SetConstant(false);
                    }
                    else if (calledMethodAnnotation.IsAssertNotNull)
                    {
                        var expression = invocation.ArgumentList.Arguments.First().Expression;

                        var virtualValue = VirtualValuesUtils.GetOrCreateReferenceVirtualValue(Model, parentContainer, expression, Walker.TimeoutAndGlobalCancellationToken);

                        // Removes null from the possible constants with an explicit contract, so
                        // later dereferences of the argument are treated as non-null.
                        virtualValue.ExcludeConstant(null, ContractType.Explicit);
                    }
                }

                // Halt methods skip the interprocedural annotations, the merge and the invocation
                // event; reachability is recomputed only when the call is always executed.
                if (calledMethodAnnotation.IsHaltMethod)
                {
                    if (VirtualValuesUtils.IsMethodAlwaysExecuted(invocation))
                    {
                        Walker.CalculateReachability(invocation, out _, out _, isHaltMethod: true);
                    }
                }
                else
                {
                    // Applies argument annotations, merges the callee's indirect effects into the
                    // container, then records the invocation event, in that order.
                    SetInterproceduralAnnotations(invocation, invocation.ArgumentList, parentContainer, calledMethodAnnotation.Arguments, calledMethodAnnotation);

                    MergeInvocationIndirectResults(invocation, parentContainer, false, calledMethodAnnotation, calculateReachability);

                    AppendInvocationEvent(invocation, calledMethodAnnotation);
                }

                // Append "not null" constraints to the arguments as requested in the method annotation.
                var argumentExpressions = invocation.ArgumentList.Arguments.Select(item => item.Expression).ToList();
                // Returns positions into argumentExpressions whose matching annotation entry has
                // NotNullAfterMethodCall; this also runs for halt methods.
                foreach (var argumentIndex in SyntaxNodeUtils.GetAnnotatedArgsIndices(argumentExpressions,
                                                                                      calledMethodAnnotation.Arguments,
                                                                                      ann => ann.NotNullAfterMethodCall,
                                                                                      out _))
                {
                    var argumentValue = VirtualValuesUtils.GetOrCreateReferenceVirtualValue(Model, parentContainer, argumentExpressions[argumentIndex], Walker.TimeoutAndGlobalCancellationToken);

                    argumentValue.ExcludeConstant(null, ContractType.Explicit);
                }
            }
            else
            {
                // Without an annotation the indirect results are still merged, with a null
                // annotation, and the invocation event is recorded with null.
                MergeInvocationIndirectResults(invocation, parentContainer, false, null, calculateReachability);

                AppendInvocationEvent(invocation, calledMethodAnnotation);
            }

            // Drops the contexts registered for this invocation once all processing for it is
            // finished.
            _contextManager.RemoveNodeContexts(invocation);

            // Marks as assigned every variable whose node lies inside assigningNode, or whose
            // value has an Expression contract whose expression lies inside it; all other
            // variables are left unchanged.
            void SetVariableAssignment(VirtualValuesContainer containerToSet, SyntaxNode assigningNode)
            {
                foreach (var variable in containerToSet)
                {
                    if (assigningNode.Contains(variable.GetNode()) ||
                        variable.GetValue().ContractType == ContractType.Expression && assigningNode.Contains(variable.GetValue().ContractExpression))
                    {
                        variable.GetValue().Assigned = true;
                    }
                }
            }
        }

        /// <summary>
        /// If method invocation contains metadata links to delegate innards methods,
        /// we must update these method innards' inputs as specified in method invocation.
        /// </summary>
        /// <param name="invocationVirtualValue">Reference value of the method which contains links to delegates</param>
        /// <param name="parentContainer">Container with method invocation</param>
        /// <param name="invocation">Method invocation</param>
        private void UpdateVirtualValuesByDelegateBody(ReferenceVirtualValue invocationVirtualValue, VirtualValuesContainer parentContainer, InvocationExpressionSyntax invocation)
        {
            // The origins are fetched once and shared; the global-declaration path acts only when
            // this set is empty.
            var invocationValueAnnotations = invocationVirtualValue.FindAnnotations(OriginType.Value);
            UpdateVirtualValuesByGlobalDelegateDeсlaration(invocationValueAnnotations, parentContainer, invocation);
            UpdateVirtualValuesByLocalDelegateContext(invocationValueAnnotations, parentContainer);
        }

        // M(Func<bool> f) { ... f() ... }

        // Func<bool> called1 = () => true;
        // Func<bool> called2 = () => false;

        // M(new Func<bool>[] { called1, called2 }[0]);
        private void UpdateVirtualValuesByLocalDelegateContext(IEnumerable<VariableAnnotation<OriginType>> invocationValueAnnotations, VirtualValuesContainer parentContainer)
        {
            // ToArray takes a snapshot, so the loop does not enumerate the live sequence while
            // variables are reset.
            foreach (var annotation in invocationValueAnnotations.ToArray())
            {
                SyntaxNode delegateExpression = null;
                var unwrappedNode = annotation.OriginatingNode;
                // For a declarator origin such as `Func<bool> called1 = () => true;` the
                // initializer's lambda is used; other origins are used as they are.
                if (annotation.OriginatingNode is VariableDeclaratorSyntax variableDeclarator)
                {
                    unwrappedNode = variableDeclarator.Initializer?.Value;
                }

                // Null unless the node is a lambda or an identifier that resolves to a local
                // function or method.
                delegateExpression = GetDelegateBodyByAssign(unwrappedNode);

                if (delegateExpression != null)
                {
                    VirtualValuesUtils.ResetChangedVariables(Model, delegateExpression, parentContainer);
                }
            }
        }

        // static readonly Func<bool> defined = () => true;
        // M(defined);
        private void UpdateVirtualValuesByGlobalDelegateDeсlaration(IEnumerable<VariableAnnotation<OriginType>> invocationValueAnnotations, VirtualValuesContainer parentContainer, InvocationExpressionSyntax invocation)
        {
            // When origins exist, the delegate came from a tracked assignment that the
            // local-context path handles; only without any origin is the invoked symbol's
            // declaration inspected.
            var assignsValue = invocationValueAnnotations.Any();
            if (!assignsValue)
            {
                if (Model.GetSymbol(invocation.Expression) is { } invocationSymbol &&
                    invocationSymbol.TryGetDeclaringSyntaxReferences(out var references) == true)
                {
                    // Only the first declaring reference is examined.
                    var variableDeclaration = references.FirstOrDefault()?.GetSyntax();

                    SyntaxNode delegateExpression = null;
                    // Follows only a field declarator whose original definition is readonly;
                    // locals, properties and writable fields yield no body.
                    if (variableDeclaration is VariableDeclaratorSyntax { } variableDeclarator
                        && Model.TryGetSymbol<IFieldSymbol>(variableDeclaration, out var fieldSymbol)
                        && fieldSymbol.OriginalDefinition.IsReadOnly)
                    {
                        delegateExpression = GetDelegateBodyByAssign(variableDeclarator.Initializer?.Value);
                    }

                    if (delegateExpression != null)
                    {
                        VirtualValuesUtils.ResetChangedVariables(Model, delegateExpression, parentContainer);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the body of a parenthesized or simple lambda (a block or an expression), or the
        /// Body of a local function or method named by an identifier. For an expression-bodied
        /// method or local function, Body is null in Roslyn, so null is returned, as it is for a
        /// null input or any other node.
        /// </summary>
        private SyntaxNode GetDelegateBodyByAssign(SyntaxNode delegateExpression)
        {
            if (delegateExpression is ParenthesizedLambdaExpressionSyntax parenthesizedLambdaExpressionSyntax)
            {
                return parenthesizedLambdaExpressionSyntax.Body;
            }

            if (delegateExpression is SimpleLambdaExpressionSyntax simpleLambdaExpressionSyntax)
            {
                return simpleLambdaExpressionSyntax.Body;
            }

            if (delegateExpression is IdentifierNameSyntax identifierNameSyntax)
            {
                var sym = Model.GetSymbol(identifierNameSyntax);
                if (sym != null && sym.TryGetDeclaringSyntaxReferences(out var references) == true)
                {
                    var variableDeclaration = references.FirstOrDefault()?.GetSyntax();
                    if (variableDeclaration is LocalFunctionStatementSyntax localFunctionStatementSyntax)
                    {
                        return localFunctionStatementSyntax.Body;
                    }

                    if (variableDeclaration is MethodDeclarationSyntax methodDeclarationSyntax)
                    {
                        return methodDeclarationSyntax.Body;
                    }
                }
            }

            return null;
        }

        // Removes LazyLinq annotations from invocation arguments (lazy LINQ results as method arguments is a sign of laziness behaviour inside the method).
        private void RemoveLazyLinqAnnotationFromArguments(VirtualValuesContainer container, SeparatedSyntaxList<ArgumentSyntax> arguments)
        {
            // For each identifier in each argument, the annotation is removed unless the
            // identifier is the receiver of its nearest enclosing invocation and that call neither
            // is lazy LINQ nor resets lazy status. For example, a bare `items` argument is
            // cleared, while the receiver in `items.Foo()` keeps its annotation when Foo is
            // neither kind of call.
            foreach (var argument in arguments)
            {
                foreach (var identifier in argument.DescendantNodes().OfType<IdentifierNameSyntax>())
                {
                    var invocation = identifier.UpTo<InvocationExpressionSyntax>();
                    if (invocation == null ||
                        SyntaxNodeUtils.GetCaller(invocation) != identifier ||
                        SyntaxNodeUtils.IsLazyLinqCall(Model, invocation) ||
                        SyntaxNodeUtils.IsMethodResetLazyLinqStatus(Model, invocation))
                    {
                        // Prefers the reference variable already in the container and falls back
                        // to GetReferenceVirtualValue.
                        var value = VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(Model, container.ReferenceVariables, identifier)?.Value
                                        ?? VirtualValuesUtils.GetReferenceVirtualValue(Model, container, identifier);

                        value.RemoveAnnotations(UtilizationEventType.LazyLinqCallResult);
                    }
                }
            }
        }

        private void AppendLazyLinqExecutedAnnotation(InvocationExpressionSyntax invocation,
                                                      ExpressionSyntax caller,
                                                      VirtualValuesContainer parentContainer)
        {
            // Without a receiver there is nothing to annotate.
            if (caller == null) return;

            var isLazyLinqExecuted = false;
            var node = invocation as SyntaxNode;
            // Climbs past the whole call chain to the first ancestor outside it. For example,
            // starting from the inner call in `q.Where(f).ToList()`, it reaches the node that
            // contains the full chain.
            while (node is InvocationExpressionSyntax or MemberAccessExpressionSyntax
                                                      or ConditionalAccessExpressionSyntax
                                                      or MemberBindingExpressionSyntax)
                node = node.Parent;

            // Scans every invocation under that ancestor, which also includes calls nested in
            // arguments, and stops at the first one that resets lazy-LINQ status.
            foreach (var invocationSyntax in node.DescendantNodes().OfType<InvocationExpressionSyntax>())
            {
                if (SyntaxNodeUtils.IsMethodResetLazyLinqStatus(Model, invocationSyntax))
                {
                    isLazyLinqExecuted = true;
                    break;
                }
            }

            if (!isLazyLinqExecuted)
            {
                return;
            }

            var callerVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(Model, parentContainer, caller, true, Walker.TimeoutAndGlobalCancellationToken);
            // Records the execution on the receiver together with a cloned snapshot of its current
            // value.
            callerVirtualValue.AppendUtilizationEvent(caller, UtilizationEventType.LazyLinqExecuted, caller, (IVirtualValue)callerVirtualValue.Clone());
        }

        internal Tuple<VirtualValuesContainer, List<VirtualValuesContainer>>
            BeforeProcessObjectCreation(BaseObjectCreationExpressionSyntax node)
        {
            // Constructing an Exception subclass tags the node as rarely executed; the tag stays
            // until AfterProcessObjectCreation removes the node's contexts.
            if (Model.GetSymbol(node)?.ContainingType?.IsSubclassOf(Model, typeof(Exception)) == true)
                _contextManager.AddNodeContext(node, StaticContext.RarelyExecutedCode);

            var parentContainer = VirtualValuesFinder.GetVirtualValuesContainer(node);

            // Creations without an argument list, such as `new T { }`, have no arguments to clean.
            if (node.ArgumentList is not null)
                RemoveLazyLinqAnnotationFromArguments(parentContainer, node.ArgumentList.Arguments);

            // Always returns a pair of nulls.
            return Tuple.Create(default(VirtualValuesContainer), default(List<VirtualValuesContainer>));
        }

        public void AfterProcessObjectCreation(BaseObjectCreationExpressionSyntax objectCreation)
        {
            var parentContainer = VirtualValuesFinder.GetVirtualValuesContainer(objectCreation);

            // Resets the values changed by the constructor before the ref/out arguments are
            // handled.
            VirtualValuesUtils.ResetChangedVariables(Model, objectCreation, parentContainer);

            if (objectCreation.ArgumentList != null)
            {
                foreach (var argument in objectCreation.ArgumentList.Arguments)
                {
                    // Unlike the invocation path, both ref and out arguments lose their old Value
                    // origins here.
                    if (argument.RefOrOutKeyword.IsKindEqual(SyntaxKind.RefKeyword, SyntaxKind.OutKeyword))
                    {
                        VirtualValuesUtils.ResetDependentProperties(Model, argument.Expression, parentContainer);

                        VirtualValuesUtils.ResetLastAccessAndLastNullCheckNode(Model, argument.Expression, parentContainer);

                        foreach (var argVirtVar in VirtualValuesUtils.FindVirtualVariables(Model, parentContainer.AllVariables, argument.Expression))
                        {
                            var argVirtVal = argVirtVar.GetValue();
                            // Impossible/incorrect to figure out the previous state of the argVal
                            argVirtVal.RemoveAnnotations(OriginType.Value);
                            argVirtVal.AppendOrigin(argument.Expression, OriginType.Value);
                        }
                    }
                }
            }

            // The creation annotation feeds only the argument annotations; the merge below always
            // runs with a null annotation and without reachability.
            var objectCreationAnnotation = Model.GetObjectCreationAnnotation(objectCreation);

            if (objectCreationAnnotation != null)
            {
                SetInterproceduralAnnotations(objectCreation, objectCreation.ArgumentList, parentContainer, objectCreationAnnotation.Arguments);
            }

            MergeInvocationIndirectResults(objectCreation, parentContainer, true, null, false);

            // Boxing events require a resolved constructor symbol and code that is not rarely
            // executed, so exception constructions tagged earlier produce none.
            if (Model.TryGetSymbol<IMethodSymbol>(objectCreation, out var calledMethodSymbol)
                && !IsRarelyExecutedCode(objectCreation))
            {
                foreach (var (argExpr, argType) in BoxingUtils.EnumerateArgumentsWhereOptimizableBoxingIsPerformed(objectCreation, calledMethodSymbol, Model))
                {
                    AppendEvent(new BoxingEvent(argExpr, EventFrequencyCalculators.Peek().CalculateFrequency(argExpr), argType));
                }
            }

            CreationOrDestructionUnityObjectEvent.AppendIfNecessary(objectCreation,
                                                                    Model,
                                                                    isCreation => AppendEvent(new CreationOrDestructionUnityObjectEvent(objectCreation, isCreation, EventFrequencyCalculators.Peek().CalculateFrequency(objectCreation))));

            // Removes the node's contexts, including the RarelyExecutedCode tag that
            // BeforeProcessObjectCreation added.
            _contextManager.RemoveNodeContexts(objectCreation);
        }
    }
}
