/*
 * Evaluates a method call, constructor call or property access by analysing the target's body in a
 * nested evaluator and merging the outcome into the caller's state. ProcessInterproceduralNode
 * marks values unknown when the call sits in a lambda, has no usable body, has too many inner
 * invocations or calls the method now being evaluated. Otherwise it looks in a per-symbol cache
 * keyed by argument values. On a miss it pushes a stack item, runs
 * InvocationVirtualValuesEvaluator over the body, pops the item and stores the results. Either way
 * the returned container, parameter annotations, throw variables and member values are then
 * applied to the call site, and halting calls are recorded.
 */
using System.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;
using static VirtualValuesUtils;

public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
{
    /// <summary>
    /// Node is the call site and expression its callee expression; arguments may be null. Nothing
    /// is returned: results go into Results, _trackedEvents, HaltInvocations and the semantic
    /// model's cache.
    /// </summary>
    private void ProcessInterproceduralNode(SyntaxNode node, ExpressionSyntax expression, ArgumentListSyntax arguments)
    {
        var interprocNodeSymbol = Model.GetSymbol(node);
        // Calls lying in a lambda relative to Root are not analysed. When the node is the root
        // itself, null is passed in place of Root.
        if (node?.IsInLambda(Root == node ? null : Root) == true ||
            expression?.IsInLambda(Root == expression ? null : Root) == true) {
            SetAllCurrentValuesUnknown(node);
            return;
        }

        // Object creations without arguments leave the state untouched, unlike the other early
        // exits, which set values unknown.
        if (node is BaseObjectCreationExpressionSyntax && (arguments is null || !arguments.Arguments.Any()))
            return;

        if (!IsMethodValidForInterProceduralAnalysis(expression, interprocNodeSymbol))
        {
            SetAllCurrentValuesUnknown(node);
            return;
        }

        SemanticModelAdapter semanticModelAdapter = null;

        // True only for a property access contained in the left side of its parent assignment, so
        // the property is being written. The flag is passed to both the body lookup and the
        // argument lookup.
        var isNodeOnRightOfAssignment = interprocNodeSymbol?.Kind == SymbolKind.Property && node.ParentSkippingParenthesized() is AssignmentExpressionSyntax {Left: { } assignmentLeft} && assignmentLeft.Contains(node);

        // Besides the body, this yields the parameters, declaration modifiers and any constructor
        // initializer, all of which are used further down.
        var bodyNode = GetBodyForExpression(Model, node, isNodeOnRightOfAssignment, out var paramsForExpression, out var modifiers, out var constructorInitializer);
        if (bodyNode != null)
            semanticModelAdapter = Model.GetModelAdapter(bodyNode);

        if (semanticModelAdapter == null)
        {
            SetAllCurrentValuesUnknown(node);
            return;
        }

        // Bodies with more than MAX_INVOCATIONS_FOR_INTERPROCEDURAL invocations are not analysed,
        // which caps the cost of a single call.
        if (bodyNode.DescendantNodes().CountOfTypeGreaterThan<InvocationExpressionSyntax>(MAX_INVOCATIONS_FOR_INTERPROCEDURAL))
        {
            SetAllCurrentValuesUnknown(node);
            return;
        }

        var argsValsNodesAndExpressions = GetArgumentValuesForInvocation(node, arguments, interprocNodeSymbol, isNodeOnRightOfAssignment,
            out var memberContainingValue, out var formattableStringArgType);

        var currentInvocationStack = Model.GetInvocationEvaluationStackForCurrentThread();
        // The stack is per thread and enumerates from its top, so currentInvocation is the nearest
        // frame already evaluating the same symbol.
        var currentInvocationList = currentInvocationStack.Where(il => SymbolEqualityComparer.Default.Equals(il.InvokingMethod, interprocNodeSymbol));
        var currentInvocation = currentInvocationList.FirstOrDefault();
        // If that frame is the top one, the callee is the method now being evaluated, and the
        // call's values become unknown. Example: evaluating F, F calls F, the top is F, so the
        // values are unknown.
        if (currentInvocation != null && currentInvocation == currentInvocationStack.FirstOrDefault())
        {
            SetAllCurrentValuesUnknown(node);
            return;
        }

        var actualInterproceduralParentNode = GetActualInterproceduralParentNode(node, interprocNodeSymbol);

        ConcurrentBag<InvocationResults> existingResultsList = null;
        // The cache is skipped only when _ignoreInterprocCachesForTaintArgs is set and an argument
        // carries taint annotations. In that case results are neither read here nor stored further
        // down.
        var currentInvocationMightHaveExistingResult = !_ignoreInterprocCachesForTaintArgs || !DoesArgumentsContainTaintAnnotations(argsValsNodesAndExpressions);
        if (currentInvocationMightHaveExistingResult)
        {
            // A null argument list is replaced by an empty one. existingResultsList receives the
            // bag for this key so a fresh result can be appended to it later.
            var results =
                GetInterproceduralResultFromCache(interprocNodeSymbol, semanticModelAdapter, 
                    argsValsNodesAndExpressions
                        .SelectOrNull(argVals => (argVals.virtualValues, argVals.identifierNameSyntax)) 
                        ?? new List<(List<IVirtualValue> virtualValue, IdentifierNameSyntax identifierName)>(),
                    currentInvocationStack, currentInvocationList, currentInvocation, memberContainingValue,
                    out existingResultsList);

            if (results.Container != null)
            {
                // Events are stored once per call site, cloned so that their originating node
                // becomes this call.
                if (results.TrackedEvents != null && !_trackedEvents.ContainsKey(node))
                {
                    _trackedEvents.Add(node, CloneInterprocEventsAndUpdateOriginatingNode(results.TrackedEvents, node));
                }
                
                var cachedParameterVariables = CalculateParameterVariables(interprocNodeSymbol, paramsForExpression, argsValsNodesAndExpressions, out var outerVariableAnnotations);

                // The return container is applied only if the parent has no results yet. For
                // properties, NeedToAppendInterprocResultsForProperty must also agree.
                if (actualInterproceduralParentNode != null &&
                    !Results.ContainsKey(actualInterproceduralParentNode) &&
                    (interprocNodeSymbol?.Kind != SymbolKind.Property || NeedToAppendInterprocResultsForProperty(expression, results.Container)))
                {
                    if (results.Container.AllVariables.Count > 0)
                    {
                        // Origin annotations on the prepared variables are restored from the
                        // caller's argument annotations before the container is processed at the
                        // parent.
                        var unusedValues = PrepareInvocationContainer(actualInterproceduralParentNode, results.Container).AllVariables.ToList();
                        RestoreOriginAnnotationsForUtilizationAnnotations(unusedValues, outerVariableAnnotations);
                        RestoreOriginAnnotations(unusedValues, outerVariableAnnotations);
                        ProcessResultContainer(expression, interprocNodeSymbol, actualInterproceduralParentNode, unusedValues);
                    }
                    else
                        SetAllCurrentValuesUnknown(node);
                }

                // Indirect effects (parameter annotations, throws, parameter and instance member
                // values) are applied even when the return container was not.
                AppendInderectResults(node, results.ParameterAnnotations, results.ThrowVariables,  
                    cachedParameterVariables, argsValsNodesAndExpressions, results.ParameterMemberValues, 
                    results.InstanceMemberValues, 
                    outerVariableAnnotations);

                if (node is ExpressionSyntax expressionNode)
                    AddParamAndArgRelationIfNeccessary(expressionNode, cachedParameterVariables.Select(item => (item.ParamNode, item.ArgExpr)).ToList(), results.ContainersForUniqueReturnBoolValues);

                if (results.IsHaltMethod)
                    HaltInvocations.Add(node);
                return;
            }
        }

        VirtualValuesContainer invocationResults = null;

        // The callee is already on the stack, but below the top. This is deeper recursion, and the
        // body is not evaluated again.
        if (currentInvocationList.Any())
        {
            if (currentInvocation != null)
            {
                var stacksToCurrentInvocation = new List<Stack<ISymbol>>();
                var fullRecursionStack = new List<ISymbol>();
                // The loop walks from the top down to the earlier frame of the callee. Each frame
                // gets a new stack, each frame's symbol is pushed onto every stack made so far,
                // and all frames share one full list. Example with top-to-bottom frames C, B, A:
                // C's stack ends as A,B,C (top first), B's as A,B, A's as A, and the full list is
                // C,B,A.
                foreach (var stackItem in currentInvocationStack)
                {
                    var stackToCurrentInvocation = new Stack<ISymbol>();
                    stackItem.StackToCurrentInvocation = stackToCurrentInvocation;
                    stackItem.FullRecursionStack = fullRecursionStack;
                    stacksToCurrentInvocation.Add(stackToCurrentInvocation);
                    stacksToCurrentInvocation.ForEach(stack => stack.Push(stackItem.InvokingMethod));
                    fullRecursionStack.Add(stackItem.InvokingMethod);
                    if (ReferenceEquals(stackItem, currentInvocation))
                        return;
                }
            }
            // No values are set for a recursive call.
            return;
        }

        if (modifiers.Any(modifier => modifier.IsKind(SyntaxKind.UnsafeKeyword)))
        {
            // "unsafe" methods are assumed not to contain any virtual values
            semanticModelAdapter.AddVirtualValuesToCache(interprocNodeSymbol,
                argsValsNodesAndExpressions.SelectMany(argValues => argValues.virtualValues).ToList(),
                memberContainingValue, new ConcurrentBag<InvocationResults>());
            return;
        }
        
        // Only block bodies are checked for unsafe blocks. Nested lambdas and local functions are
        // not searched.
        if (bodyNode is BlockSyntax && bodyNode.DescendantNodes(desc => desc is not AnonymousFunctionExpressionSyntax && desc is not LocalFunctionStatementSyntax).OfType<UnsafeStatementSyntax>().Any())
        {
            SetAllCurrentValuesUnknown(node);
            return;
        }
        // The pushed item is visible to nested calls for recursion detection. It is popped in the
        // finally block, so the stack stays balanced if evaluation throws.
        currentInvocationStack.Push(new InvocationStackItem(interprocNodeSymbol, null, null));

        // variableAnnotations is kept so that origin annotations can be restored on the results
        // later.
        var parameterVariables = CalculateParameterVariables(interprocNodeSymbol, paramsForExpression, argsValsNodesAndExpressions, out var variableAnnotations);

        var argVariables = new VirtualValuesContainer(parameterVariables.Select(paramVariable => paramVariable.Item1));
        var parameterAnnotations = new HashSet<VariableAnnotation<UtilizationEventType>>();
        IList<(SyntaxNode, MemberContainingValue)> inouts = null;
        Dictionary<ISymbol, List<IVirtualValue>> instanceValues = null;
        var throwState = new List<IVirtualVariable>();
        var haltsAnalysis = false;

        // A base or this initializer is processed first, so its effects land in argVariables and
        // parameterAnnotations before the body runs.
        if (constructorInitializer != null)
            ProcessConstructorInitializer(constructorInitializer, argVariables, parameterAnnotations);

        var currentTrackedEvents = new HashSet<IEvent>();
        var terminalNodeStates = new List<(SyntaxNode, VirtualValuesContainer)>();
        Dictionary<bool, VirtualValuesContainer> containersForUniqueReturnBoolValues;
        InvocationStackItem poppedInvocationItem;

        using (var invocationVisitor = new InvocationVirtualValuesEvaluator(
                   semanticModelAdapter, bodyNode, argVariables, node, interprocNodeSymbol,
                   Model.GetTypeSymbol(node), interprocNodeSymbol is IMethodSymbol { MethodKind: MethodKind.LocalFunction }, memberContainingValue, _cancellationToken, _ignoreInterprocCachesForTaintArgs))
        {
            try
            {
                invocationResults = invocationVisitor.Evaluate(out haltsAnalysis);
                if (node.SyntaxTree.FilePath.EndsWith(".xaml.cs"))
                {
                    // invocations in .xaml.cs files are never considered halting
                    haltsAnalysis = false;
                }

                currentTrackedEvents = invocationVisitor.TrackedEvents;

                // Only the first evaluation of a call site records its events.
                if (!_trackedEvents.ContainsKey(node))
                {
                    _trackedEvents.Add(node, CloneInterprocEventsAndUpdateOriginatingNode(currentTrackedEvents, node));
                }
                
                parameterAnnotations.UnionWith(GetParameterAnnotations(paramsForExpression, invocationVisitor));
                ProcessInvocationTerminalContainers(paramsForExpression, invocationVisitor, constructorInitializer, formattableStringArgType, out inouts, out var termContainersThrowVars, out instanceValues);
                terminalNodeStates = invocationVisitor.VirtualValueTerminalNodeStates;

                throwState.AddRange(termContainersThrowVars);
            }
            finally
            {
                // This runs before the pop because it reads the stack while this call's item is
                // still on it.
                containersForUniqueReturnBoolValues = GetContainersForUniqueReturnBoolValues(node, terminalNodeStates,
                    currentInvocationStack); 
                poppedInvocationItem = currentInvocationStack.Pop();
            }
        }

        // Every returned value gets an invocation contract bound to this node and loses two origin
        // kinds. This happens before caching, so the cached container is stored in this form.
        foreach (var variable in invocationResults)
        {
            variable.GetValue().SetContract(node, ContractType.Invocation);
            variable.GetValue().RemoveAnnotations<OriginType>(OriginType.AssignedValToConditionRelation);
            variable.GetValue().RemoveAnnotations<OriginType>(OriginType.Value);
        }

        if (currentInvocationMightHaveExistingResult)
        {
            // The stack-to-head fields are set only if a deeper recursive call filled them on the
            // popped item. Building a Stack from the reversed enumeration keeps the original
            // top-to-bottom order.
            var results = new InvocationResults
            {
                Container = invocationResults,
                StackToRecursionHead = poppedInvocationItem.StackToCurrentInvocation == null
                    ? null
                    : new Stack<ISymbol>(poppedInvocationItem.StackToCurrentInvocation.Reverse()),
                FullRecursionStack = poppedInvocationItem.StackToCurrentInvocation == null
                    ? null
                    : new List<ISymbol>(poppedInvocationItem.FullRecursionStack),
                ParameterAnnotations = parameterAnnotations,
                ThrowVariables = throwState,
                IsHaltMethod = haltsAnalysis,
                ParameterMemberValues = inouts,
                InstanceMemberValues = instanceValues,
                TrackedEvents = currentTrackedEvents,
                ContainersForUniqueReturnBoolValues = containersForUniqueReturnBoolValues
            };

            // A result for a key already in the cache is added to that key's bag; otherwise a new
            // entry is created.
            if (existingResultsList != null)
                existingResultsList.Add(results);
            else
            {
                semanticModelAdapter.AddVirtualValuesToCache(interprocNodeSymbol,
                    argsValsNodesAndExpressions.SelectMany(argValues => argValues.virtualValues).ToList(),
                    memberContainingValue, new ConcurrentBag<InvocationResults>() { results });
            }
        }

        // Mirrors the cached path, with the freshly computed container and annotations.
        if (interprocNodeSymbol?.Kind != SymbolKind.Property || NeedToAppendInterprocResultsForProperty(expression, invocationResults))
        {
            if (invocationResults.AllVariables.Count > 0 && actualInterproceduralParentNode != null && !Results.ContainsKey(actualInterproceduralParentNode))
            {
                var unusedValues = PrepareInvocationContainer(actualInterproceduralParentNode, invocationResults).AllVariables.ToList();
                RestoreOriginAnnotationsForUtilizationAnnotations(unusedValues, variableAnnotations);
                RestoreOriginAnnotations(unusedValues, variableAnnotations);
                ProcessResultContainer(expression, interprocNodeSymbol, actualInterproceduralParentNode, unusedValues);
            }
        }
        
        AppendInderectResults(node, parameterAnnotations, throwState, parameterVariables, argsValsNodesAndExpressions, inouts, instanceValues, variableAnnotations);

        if (node is ExpressionSyntax expressionNode1)
            AddParamAndArgRelationIfNeccessary(expressionNode1, parameterVariables.Select(item => (item.ParamNode, item.ArgExpr)).ToList(), containersForUniqueReturnBoolValues);

        if (haltsAnalysis)
            HaltInvocations.Add(node);
    }

    /// <summary>
    /// Both a method returning bool and a property of type bool qualify, since &amp;&amp; binds
    /// tighter than ||. Terminal states are grouped by the returned bool and joined into one
    /// container per value. Null is returned when the target is not boolean or when every joined
    /// container is null or empty.
    /// </summary>
    private Dictionary<bool, VirtualValuesContainer> GetContainersForUniqueReturnBoolValues(SyntaxNode invocation, List<(SyntaxNode, VirtualValuesContainer)> virtualValueTerminalNodeStates, Stack<InvocationStackItem> evaluationsStackForThread)
    {
        if (Model.TryGetSymbol<IMethodSymbol>(invocation, out var symbol) &&
            symbol?.ReturnType?.SpecialType == SpecialType.System_Boolean ||
            Model.TryGetSymbol<IPropertySymbol>(invocation, out var propertySymbol) &&
            propertySymbol.Type.SpecialType == SpecialType.System_Boolean)
        {
            var boolToOuterChains = GetBoolToOuterChains();
            var resultContainers = new Dictionary<bool, VirtualValuesContainer>();
            foreach (var (boolValue, outerChains) in boolToOuterChains)
            {
                var container = MethodArgumentGuardState.JoinOuterChains(outerChains);
                if (container != null && container.AllVariables.Count > 0)
                {
                    resultContainers.Add(boolValue, container);
                }
            }
            return resultContainers.Count == 0 ? null : resultContainers;
        }

        return null;

        // returns {bool value to the states at virtual value terminal nodes} if given invocation is boolean
        Dictionary<bool, List<VirtualValuesContainer>> GetBoolToOuterChains()
        {
            var boolToOuterChains = new Dictionary<bool, List<VirtualValuesContainer>>();
            foreach (var (invocationNode, container) in virtualValueTerminalNodeStates)
            {
                // Only terminal states recorded for this exact call node, compared by reference,
                // are used.
                if (invocationNode != invocation)
                {
                    continue;
                }

                if (container.TryGetAsBoolVirtualValue(invocationNode, out var returnBoolValueContainer))
                {
                    // Only the start node of the current definition is used, as the point from
                    // which the outer chains are taken.
                    GetStackPostFixOfCurrnetDefinition(evaluationsStackForThread, out var currentDefinitionInsideStackFirstItem, out var currentDefinitionStartNode);
                    
                    var outerChains =
                        VirtualValuesUtils.GetOuterChainsFromContainerIfNotConflictWithCurrentOuterChain(container,
                            currentDefinitionStartNode, invocation);
                    
                    var boolValue = returnBoolValueContainer.Value;
                    // States whose outer chains conflict with the current chain come back as null
                    // and are skipped.
                    if (outerChains != null)
                    {
                        if (boolToOuterChains.TryGetValue(boolValue, out var outerChainsOfBoolValue))
                        {
                            outerChainsOfBoolValue.Add(outerChains);
                        }
                        else
                        {
                            boolToOuterChains.Add(boolValue, new List<VirtualValuesContainer>() { outerChains });
                        }
                    }
                }
            }
            return boolToOuterChains;
        }
    }

    /// <summary>
    /// Entries holding a virtual value are cloned, and origins are restored on the clone's
    /// annotations and on each member's values. Other entries are passed through unchanged. Node
    /// order is kept.
    /// </summary>
    private List<(SyntaxNode, MemberContainingValue)> GetRestoredParamMemberValues(IList<(SyntaxNode, MemberContainingValue)> paramMemberValues, Dictionary<SyntaxNode, List<IVirtualValue>> paramNodesToArgVals)
    {
        var restored = new List<(SyntaxNode, MemberContainingValue)>();
        foreach (var key in paramMemberValues)
        {
            var node = key.Item1;
            var value = key.Item2;
            if (value is IVirtualValue virtualValue)
            {
                var clone = virtualValue.Clone();
                RestoreOriginAnnotations(clone.Annotations, paramNodesToArgVals);
                var clonedValue = (MemberContainingValue)clone;
                foreach (var kk in clonedValue.MemberValues)
                {
                    RestoreOriginAnnotations(kk.Value, paramNodesToArgVals);
                }

                restored.Add((node, clonedValue));
                continue;
            }

            restored.Add((node, value));
        }

        return restored;
    }

    /// <summary>
    /// Each variable is cloned with Clone(true), and origins are restored on the cloned list rather
    /// than on the variables passed in.
    /// </summary>
    private List<IVirtualVariable> GetRestoredThrowVariables(List<IVirtualVariable> variables, Dictionary<SyntaxNode, List<IVirtualValue>> paramNodesToArgVals)
    {
        var restored = new List<IVirtualVariable>(variables.Count);
        foreach (var variable in variables)
        {
            restored.Add(variable.Clone(true));
        }
        RestoreOriginAnnotations(restored, paramNodesToArgVals);
        return restored;
    }
}
