/*
 * Helpers for interprocedural evaluation that carry a callee's analysis results back to the call
 * site. The RestoreOriginAnnotations overloads retarget origin annotations from callee parameter
 * nodes to the matching argument's origin site. ProcessInvocationTerminalContainers,
 * FindMemberValues and GetParameterAnnotations read an InvocationVirtualValuesEvaluator's terminal
 * states and keep only what is tied to the given parameters: throw-contract variables, cloned
 * member values and utilization annotations. ProcessConstructorInitializer pushes a parameter
 * container onto the shared Containers stack, evaluates the initializer, reads the Annotations and
 * ThrowVariables recorded for it, and pops the container again.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using Microsoft.CodeAnalysis.FlowAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
{
    /// <summary>
    /// Applies the annotation-level restore to the current value of each variable, so the
    /// annotations are changed in place on those values.
    /// </summary>
    private void RestoreOriginAnnotations(List<IVirtualVariable> variables, Dictionary<SyntaxNode, List<IVirtualValue>> paramNodesToArgVals) {
        foreach (var variable in variables) {
            RestoreOriginAnnotations(variable.GetValue().Annotations, paramNodesToArgVals);
        }
    }

    private void RestoreOriginAnnotations(List<IVirtualValue> values, Dictionary<SyntaxNode, List<IVirtualValue>> paramNodesToArgVals) {
        foreach (var value in values) {
            RestoreOriginAnnotations(value.Annotations, paramNodesToArgVals);
        }
    }

    /// <summary>
    /// Only origin annotations whose Site is a key in the map are touched. The site is replaced
    /// only when exactly one origin annotation of the same Type is found across all argument
    /// values. For example, if the argument values carry one Parameter origin at node A, Site
    /// becomes A. If they carry two Parameter origins, or none, the site is left unchanged because
    /// it would be ambiguous or unknown.
    /// </summary>
    private void RestoreOriginAnnotations(IReadOnlyCollection<IVariableAnnotation> annotationsToRestore, Dictionary<SyntaxNode, List<IVirtualValue>> paramNodesToArgVals) {
        foreach (var annotation in annotationsToRestore) {
            if (annotation is not VariableAnnotation<OriginType> originAnnotation ||
                !paramNodesToArgVals.TryGetValue(originAnnotation.Site, out var argVals))
                continue;

            // The candidate is the first matching annotation found, and shouldBreak records that a
            // second one was seen.
            VariableAnnotation<OriginType>? possibleBackupAnnotation = null;
            var shouldBreak = false;
            foreach (var argVal in argVals) {
                foreach (var newAnnotation in argVal.Annotations) {
                    if (newAnnotation is not VariableAnnotation<OriginType> originAnnnotation ||
                        originAnnnotation.Type != originAnnotation.Type)
                        continue;

                    // A second match of the same type means the origin is ambiguous, so both loops
                    // stop and the restore is abandoned for this annotation.
                    if (possibleBackupAnnotation != null) {
                        shouldBreak = true;
                        break;
                    }

                    possibleBackupAnnotation = originAnnnotation;
                }
                if (shouldBreak)
                    break;
            }

            // This is reached with a candidate and no break only when exactly one match existed.
            if (!shouldBreak && possibleBackupAnnotation != null)
                originAnnotation.Site = possibleBackupAnnotation.Site;
        }
    }

    private void RestoreOriginAnnotationsForUtilizationAnnotations(IEnumerable<IVirtualVariable> varsToRestore, Dictionary<SyntaxNode, List<IVirtualValue>> paramNodesToArgVals) {
        RestoreOriginAnnotationsForUtilizationAnnotations(varsToRestore.Select(var => var.GetValue()), paramNodesToArgVals);
    }

    private void RestoreOriginAnnotationsForUtilizationAnnotations(IEnumerable<IVirtualValue> valsToRestore, Dictionary<SyntaxNode, List<IVirtualValue>> paramNodesToArgVals) {
        foreach (var valToRestore in valsToRestore) {
            RestoreOriginAnnotationsForUtilizationAnnotations(valToRestore, paramNodesToArgVals);
        }
    }

    /// <summary>
    /// Origin annotations are taken from the values recorded at utilization sites, not from
    /// valToRestore itself. ToArray snapshots them before their sites are changed.
    /// </summary>
    private void RestoreOriginAnnotationsForUtilizationAnnotations(IVirtualValue valToRestore, Dictionary<SyntaxNode, List<IVirtualValue>> paramNodesToArgVals) {
        RestoreOriginAnnotations(
            valToRestore.Annotations.OfType<VariableAnnotation<UtilizationEventType>>()
                .Where(annotation => annotation.ValueAtSite != null)
                .Select(annotation => annotation.ValueAtSite!)
                .SelectMany(utilizationValue => utilizationValue.Annotations.OfType<VariableAnnotation<OriginType>>())
                .ToArray(),
            paramNodesToArgVals
        );
    }

    /// <summary>
    /// Returns true on the first reference value that carries a taint annotation. Non-reference
    /// values are ignored, and empty input gives false.
    /// </summary>
    private bool DoesArgumentsContainTaintAnnotations(List<(List<IVirtualValue> values, IdentifierNameSyntax argument, ExpressionSyntax referenceNode)> argumentsInfo) {
        foreach (var (argValues, _, _) in argumentsInfo) {
            foreach (var argVal in argValues) {
                if (argVal is ReferenceVirtualValue argRefVal && argRefVal.GetTaintAnnotation() != null)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// For an async callee, finds the node where the call's real result appears in the caller. That
    /// is a `.Result` access on a Task type, or an enclosing await; otherwise it is null. Non-async
    /// symbols return originalNode unchanged.
    /// </summary>
    private SyntaxNode? GetActualInterproceduralParentNode(SyntaxNode originalNode, ISymbol symbol) {
        if (symbol is IMethodSymbol symbolMethod && symbolMethod.IsAsync) {
            // Handles `call().Result` directly (parentheses are skipped), where the Task type's
            // full name must start with System.Threading.Tasks.Task.
            if (originalNode.ParentSkippingParenthesized() is MemberAccessExpressionSyntax
                    { } parentMemberAccess &&
                Model.GetSymbol(parentMemberAccess.Name) is { Name: "Result", ContainingType: { } resultOwnerType } &&
                resultOwnerType.FullName().StartsWith("System.Threading.Tasks.Task"))
            {
                return parentMemberAccess;
            }
            // Looks upward for an await. The second predicate stops the search at an argument
            // list, a conditional expression or another async invocation, so an await that belongs
            // to an outer call is not taken.
            if (originalNode.Parent.FirstAncestorOrSelf(
                    anc => anc is AwaitExpressionSyntax,
                    anc => anc is not (ArgumentListSyntax or ConditionalExpressionSyntax) &&
                        !(anc is InvocationExpressionSyntax invExpr &&
                        Model.GetSymbol(invExpr) is IMethodSymbol anotherMethodSymbol && anotherMethodSymbol.IsAsync)
            ) is AwaitExpressionSyntax { } validAwaitExpr) {
                return validAwaitExpr;
            }

            // A call in the WhenTrue or WhenFalse branch of a conditional that is itself under an
            // await counts as its own node. A call in the condition does not match here and falls
            // through to null.
            if (originalNode.Parent.FirstAncestorOrSelf(
                    anc => anc is ConditionalExpressionSyntax,
                    anc => anc is not ArgumentListSyntax
            ) is ConditionalExpressionSyntax { } invalidConditionalExpr &&
                invalidConditionalExpr.FirstAncestorOrSelf(
                    anc => anc is AwaitExpressionSyntax,
                    anc => anc is not ArgumentListSyntax
                ) is AwaitExpressionSyntax &&
                (invalidConditionalExpr.WhenTrue.Contains(originalNode) ||
                invalidConditionalExpr.WhenFalse.Contains(originalNode))) {
                return originalNode;
            }

            // An async call that is neither awaited nor accessed through `.Result` has no
            // interprocedural parent node.
            return null;
        }
        return originalNode;

    }

    /// <summary>
    /// The parameter container must be on top of Containers while the initializer runs. The Pop at
    /// the end restores the stack, so the push and pop must stay paired.
    /// </summary>
    private void ProcessConstructorInitializer(ConstructorInitializerSyntax constructorInitializer, VirtualValuesContainer parameterValuesContainer, HashSet<VariableAnnotation<UtilizationEventType>> parameterAnnotations) {
        Containers.Push(parameterValuesContainer);

        // We don't care about return value here, so pass null into "variableToAssign" argument
        ProcessInterproceduralNode(constructorInitializer, expression: null, constructorInitializer.ArgumentList);

        // Utilization annotations recorded for the initializer call are added to the caller's
        // parameter annotation set.
        if (Annotations.ContainsKey(constructorInitializer)) {
            parameterAnnotations.UnionWith(Annotations[constructorInitializer].SelectMany(@var => @var.GetValue().Annotations.OfType<VariableAnnotation<UtilizationEventType>>()));
        }

        // Throw-contract variables from the initializer are copied back onto the matching
        // variables in the parameter container, found through Model. Variables without a match are
        // skipped.
        if (ThrowVariables.ContainsKey(constructorInitializer)) {
            foreach (var throwVar in ThrowVariables[constructorInitializer]) {
                var origVar = VirtualValuesUtils.FindVirtualVariable(Model, parameterValuesContainer, throwVar);
                origVar?.GetValue().CopyFrom(throwVar.GetValue(), false, false);
            }
        }

        Containers.Pop();
    }

    /// <summary>
    /// Gathers the callee effects that matter to the caller. These are throw-contract variables
    /// tied to the given parameters, clones of member-containing values that originate from a
    /// parameter, and member values for the `this` type. The terminal states are merged once and
    /// reused for all three.
    /// </summary>
    private void ProcessInvocationTerminalContainers(IEnumerable<SyntaxNode> parameters, InvocationVirtualValuesEvaluator invocationEvaluator, ConstructorInitializerSyntax? constructorInitializer, ITypeSymbol? thisTypeSymbol, out IList<(SyntaxNode paramNode, MemberContainingValue memberContainingParamVal)> paramMemberValues, out List<IVirtualVariable> throwVariables, out Dictionary<ISymbol, List<IVirtualValue>> memberValues) {
        throwVariables = new List<IVirtualVariable>();

        // Throw-negated variables qualify only when they have a Throw contract, their contract
        // expression lies in the callee body, and they carry a Parameter origin pointing at one of
        // the given parameters.
        foreach (var originalContainer in invocationEvaluator.ThrowNegatedVariables) {
            foreach (var throwVariable in originalContainer) {
                if (throwVariable.GetValue().ContractType != ContractType.Throw || !invocationEvaluator.MethodBody.Contains(throwVariable.GetValue().ContractExpression) || !throwVariable.GetValue().Annotations.Any(annotation => annotation is VariableAnnotation<OriginType> { Type: OriginType.Parameter } origin && parameters.Contains(origin.OriginatingNode)))
                    continue;
                throwVariables.Add(throwVariable);
            }
        }

        var mergedContainer = VirtualValuesUtils.MergeMultipleContainers(
            invocationEvaluator.VirtualValueTerminalNodeStates.Select(pair => pair.virtualValues),
            Model,
            true
        );

        // Terminal variables accept an origin annotation of any type here. Their contract
        // expression may also lie in the constructor initializer, not just the method body.
        foreach (var terminalVar in mergedContainer) {
            var terminalVal = terminalVar.GetValue();
            if (!terminalVal.Annotations.OfType<VariableAnnotation<OriginType>>().Any(annotation => parameters.Contains(annotation.OriginatingNode)) ||
                terminalVal.ContractType != ContractType.Throw ||
                (!invocationEvaluator.MethodBody.Contains(terminalVal.ContractExpression) &&
                constructorInitializer?.Contains(terminalVal.ContractExpression) != true))
                continue;
            throwVariables.Add(terminalVar);
        }

        // Only values with members and with a Parameter origin that resolves to one of the
        // parameters are kept. Each is cloned so that later changes in the caller do not alter the
        // callee's merged state.
        paramMemberValues = [];
        foreach (var restoreVar in mergedContainer) {
            if (!restoreVar.GetValue().Annotations.Any(annotation => annotation is VariableAnnotation<OriginType> { Type: OriginType.Parameter } origin && parameters.Contains(origin.OriginatingNode)))
                continue;
            var possiblyMemberVal = restoreVar.GetValue();
            if (possiblyMemberVal is MemberContainingValue memberContainingVal &&
                possiblyMemberVal.Annotations.OfType<VariableAnnotation<OriginType>>() is var originAnnotations &&
                originAnnotations.Any()) {
                // Parameters are matched by variable identity through the semantic model, not by
                // reference equality of nodes.
                var equivalentParameter = parameters.FirstOrDefault(param => originAnnotations.Any(originAnnotation => originAnnotation.Type == OriginType.Parameter && SyntaxNodeUtils.AreNodesTheSameVariable(Model, originAnnotation.OriginatingNode, param, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)));
                if (equivalentParameter != null && memberContainingVal.MembersCount > 0) {
                    paramMemberValues.Add((equivalentParameter, (MemberContainingValue)possiblyMemberVal.Clone()));
                }
            }
        }

        memberValues = FindMemberValues(thisTypeSymbol, mergedContainer);
    }

    /// <summary>
    /// Returns an empty dictionary when thisTypeSymbol is null. Keys use the symbol comparer, and
    /// the first variable seen for a symbol fixes its entry.
    /// </summary>
    private Dictionary<ISymbol, List<IVirtualValue>> FindMemberValues(ITypeSymbol? thisTypeSymbol, VirtualValuesContainer container) {
        var ret = new Dictionary<ISymbol, List<IVirtualValue>>(SymbolExtensions.SymbolComparer);
        // Accepts plain or `this.` member references whose containing type is a base of, or equal
        // to, the `this` type. Access through another object or through `?.` is excluded.
        if (thisTypeSymbol != null) {
            var containerVars = container.AllVariables;
            foreach (var mergedVariable in containerVars) {
                var containerNode = mergedVariable.GetNode();
                // we do not merge static fields from constructor
                if (containerNode is not MemberAccessExpressionSyntax { Expression: not ThisExpressionSyntax } &&
                    containerNode is not MemberBindingExpressionSyntax &&
                    VirtualValuesUtils.IsValidMemberForMemberContainingValue(Model, containerNode, out var symbol) &&
                    !ret.ContainsKey(symbol) &&
                    thisTypeSymbol.IsSubclassOf(Model, symbol.ContainingType)) {
                    // Every variable whose node is equal to this member's node is collected, and
                    // each value is cloned.
                    ret.Add(symbol, containerVars
                        .Where(@var => VirtualValuesUtils.AreNodesEqual(Model, @var.GetNode(), mergedVariable.GetNode()))
                        .Select(@var => @var.GetValue().Clone())
                        .ToList());
                }
            }
        }
        return ret;
    }

    /// <summary>
    /// Collects the callee's utilization annotations that can be traced to a parameter, rewritten
    /// through AnnotationUtils.UpdateUtilizationEvent against the matching parameter. Each terminal
    /// state is scanned separately rather than merged.
    /// </summary>
    private HashSet<VariableAnnotation<UtilizationEventType>> GetParameterAnnotations(IEnumerable<SyntaxNode> parameters, InvocationVirtualValuesEvaluator invocationEvaluator) {
        HashSet<VariableAnnotation<UtilizationEventType>> parameterAnnotations = [];

        foreach (var container in invocationEvaluator.VirtualValueTerminalNodeStates.Select(pair => pair.virtualValues)) {
            foreach (var restoreVar in container) {
                // Check before the nested foreach cycle (and not in the if below) as a performance gain
                if (!restoreVar.GetValue().Annotations.Any(annotation => annotation is VariableAnnotation<OriginType> { Type: OriginType.Parameter } origin && parameters.Contains(origin.OriginatingNode)))
                    continue;

                var restoreVal = restoreVar.GetValue();

                // We find the arguments as assigned to the parameter, so there should be a OriginType.Parameter OriginAnnotation with the parameter
                if (restoreVal.Annotations.Any(annotation => annotation is VariableAnnotation<OriginType> { Type: OriginType.Parameter } origin && parameters.Contains(origin.OriginatingNode)) &&
                    restoreVal.Annotations.First(annotation => annotation is VariableAnnotation<OriginType> { Type: OriginType.Parameter } origin && parameters.Contains(origin.OriginatingNode)) is var valParamAnnotation &&
                    restoreVal.Annotations.OfType<VariableAnnotation<OriginType>>() is var originAnnotations &&
                    originAnnotations.Any()) {
                    var equivalentParameter = parameters.FirstOrDefault(param => originAnnotations.Any(originAnnotation => originAnnotation.Type == OriginType.Parameter && SyntaxNodeUtils.AreNodesTheSameVariable(Model, originAnnotation.OriginatingNode, param, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)));

                    if (equivalentParameter != null) {
                        foreach (var annotation in restoreVal.Annotations) {
                            if (annotation is VariableAnnotation<UtilizationEventType> utilizationAnnotation) {
                                bool areAnnotationsOrigin;
                                // annotation.OriginatingNode means the variable from which we get the value that is further used in the annotation
                                // utilizationAnnotation.Site means the variable the annotation will be assigned to, i.e. where this annotation's
                                //     expression will occur in the program's text (e.g. a memsafe annotation at let's say `ptr[0]`)
                                // We check for .ValueAtSite being connected to the parameter
                                if (invocationEvaluator.MethodBody.Contains(annotation.OriginatingNode)) {
                                    // If the site is inside the callee, the value at the site must
                                    // be connected to the parameter. If the site is outside, the
                                    // annotation's originating node must be the same variable as
                                    // this terminal variable, compared by value and ignoring
                                    // casts.
                                    if (invocationEvaluator.MethodBody.Contains(utilizationAnnotation.Site))
                                        areAnnotationsOrigin = VirtualValueExtensions.IsConnectedWithParameter(utilizationAnnotation.ValueAtSite, valParamAnnotation.OriginatingNode);
                                    else
                                        areAnnotationsOrigin = SyntaxNodeUtils.AreNodesTheSameVariable(Model, annotation.OriginatingNode, restoreVar.GetNode(), SyntaxNodeUtils.NodesComparrisonOptions.CompareByExpressionValue | SyntaxNodeUtils.NodesComparrisonOptions.CompareEnumsByValue | SyntaxNodeUtils.NodesComparrisonOptions.CompareConstByValue | SyntaxNodeUtils.NodesComparrisonOptions.CompareLiteralByValue | SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueRest | SyntaxNodeUtils.NodesComparrisonOptions.IgnoreCast);
                                    // After a match, `continue` skips the annotated-argument check
                                    // so the same annotation is not added twice.
                                    if (areAnnotationsOrigin) {
                                        parameterAnnotations.Add(AnnotationUtils.UpdateUtilizationEvent(equivalentParameter, utilizationAnnotation));
                                        continue;
                                    }
                                }
                            }
                            // An annotated argument counts only when its type is a security
                            // utilization type, it originates in the callee body, and its value at
                            // the site is connected to the parameter.
                            AnnotatedArgumentAnnotation? accessType = annotation as AnnotatedArgumentAnnotation;
                            if (accessType != null && AnnotationUtils.SecurityUtilizationAnnotations.Contains(accessType.Type) && invocationEvaluator.MethodBody.Contains(accessType.OriginatingNode) &&
                                VirtualValueExtensions.IsConnectedWithParameter(accessType.ValueAtSite, valParamAnnotation.OriginatingNode)) {
                                parameterAnnotations.Add(AnnotationUtils.UpdateUtilizationEvent(equivalentParameter, accessType));
                            }
                        }
                    }
                }
            }
        }
        // The HashSet also receives the results from ProcessConstructorInitializer through
        // UnionWith, so it is the combined annotation set for the parameters.
        return parameterAnnotations;
    }
}
