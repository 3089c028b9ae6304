/*
 * Tracks what each method call produces while the value evaluator walks the syntax tree, attaching
 * virtual variables and annotations to the call's node. After the callee and arguments are
 * visited, a call that is well known or annotated gets its result variables, a taint-source
 * annotation and annotation transfers from arguments and caller, then returns. Any other call goes
 * through interprocedural handling and throw-variable propagation, and then gets library
 * annotations, XML reader state, a lazy LINQ result, the same transfers and nullability-attribute
 * handling. On both paths, result values may be refreshed from the shared Container when its
 * variables are judged still current. Results, keyed by syntax node, is the state shared by every
 * step.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.Utils;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Diagnostics.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
    {
        #region CSharpSyntaxWalker

        /// <summary>
        /// There are two paths. A recognised call returns early from inside the if. Any other call
        /// runs the else branch and then falls through the local function declarations to the
        /// statements that follow them, so attribute processing and XML reader handling happen only
        /// for calls that are not recognised.
        /// </summary>
        public override void VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            // Prevents unnecessary idle work up the tree.
            if (GetConstant(node))
            {
                // A folded constant needs no walk of its children and no annotations.
                return;
            }

            // Children are visited first so the callee and argument nodes already have entries in
            // Results before the checks below read them.
            base.VisitInvocationExpression(node);

            // The second check only runs when the first fails; either one can fill
            // annotationsResult.
            if (
                CheckForWellKnownInvocations(node, out List<IVirtualVariable> annotationsResult)
                || CheckAnnotaionVisitInvocationExpression(node, out annotationsResult)
            )
            {
                // An empty list is not stored, so later code that uses Results.ContainsKey(node)
                // treats the call as having no result variables.
                if (annotationsResult.Any())
                {
                    Results.Add(node, annotationsResult);
                }
                SetLibAnnotationsToVirtual(node);

                // The variables just stored are passed on, so the lazy LINQ annotation is added to
                // them.
                if (SyntaxNodeUtils.IsLazyLinqCall(Model, node))
                {
                    AppendVirtualVariableForLazyLinqCallResult(node, annotationsResult);
                }

                // Add annotation for new taint source method.
                AppendTaintAnnotation(node);

                // This runs after the result variables are stored, because the transfers append to
                // Results[node].
                TransferAnnotationsInsideInvocation(node);

                CopyValuesFromContainerIfNecessary();

                return;
            }
            else
            {
                // Only calls that are not recognised get this reset, before interprocedural
                // analysis of the callee body.
                ResetControlFlowSensitiveChangedVariables(node);

                ProcessInterproceduralNode(node, node.Expression, node.ArgumentList);

                TransferAnnotationFromParameterToRefOrOut(node);

                CopyValuesFromContainerIfNecessary();

                // Throw variables recorded for the callee expression are carried up to the
                // invocation node. If the node already has an entry, the callee's list is appended
                // to it.
                if (ThrowVariables.ContainsKey(node.Expression))
                {
                    ThrowVariables.AddOrUpdate(
                        node,
                        ThrowVariables[node.Expression],
                        (oldVal, newVal) =>
                        {
                            oldVal.AddRange(newVal);
                        }
                    );
                }
            }

            // This method creates new taint annotation for TaintSourceMethod annotation.
            void AppendTaintAnnotation(InvocationExpressionSyntax invocation)
            {
                // Only a return value annotated as a tainted data source starts a new taint
                // annotation. A missing method annotation or return-value annotation counts as
                // false.
                if (
                    Model.GetMethodAnnotation(invocation)?.ReturnValue?.TaintedDataSource
                    == true
                )
                {
                    // The invocation is the taint origin and starts out unsanitized.
                    var taintAnnotation = new TaintAnnotation(
                        invocation,
                        SanitizationType.None
                    );
                    AppendInitialAnnotationToResults(
                        taintAnnotation,
                        invocation,
                        TransmissionMode.ExtendedTransmission,
                        null
                    );
                }
            }

            // Decides whether the Container's variables for this call still hold the call's value,
            // so they can be copied into the result. It returns false if no such variable has a
            // contract expression, if any of them is reported changed, if the method symbol cannot
            // be resolved, if it is a metadata method that returns a new value, or if it is an
            // abstract, virtual or interface method from source. It also walks every recorded
            // change of each dependency of the invocation and returns false when a change
            // invalidates a variable's contract.
            bool InvocationVariablesFromContainerIsActual(InvocationExpressionSyntax invocation)
            {
                // Only variables that carry a contract expression take part in the checks below.
                var variables = VirtualValuesUtils
                    .FindVirtualVariables(
                        Model,
                        Container.AllVariables,
                        invocation
                    )
                    .Where(v => v.GetValue().ContractExpression != null);

                var _ = invocation.IsInsideSpecificBlock(
                    out BlockOriginType specificBlock
                );

                // This holds the change positions of every dependency within the declaration that
                // contains the invocation.
                var containingDecInfo =
                    DeclarationInfoUtils.GetInfoOfContainingDeclaration(
                        invocation,
                        Model
                    );

                if (variables.Any(IsVariableChanged))
                {
                    return false;
                }

                if (!variables.Any())
                {
                    return false;
                }

                if (!Model.TryGetSymbol(invocation, out IMethodSymbol methodSymbol))
                {
                    return false;
                }

                // Roslyn gives symbols from source a metadata token of zero, so a nonzero token
                // marks a method from a referenced assembly, whose behaviour comes from its
                // annotation.
                if (methodSymbol.MetadataToken != default)
                {
                    var methodAnnotation = Model.GetMethodAnnotation(invocation)!;
                    if (methodAnnotation is { IsReturnsNewValue: true })
                    {
                        return false;
                    }
                }

                // A method from source that is abstract, virtual or an interface member has no
                // single known body, so its earlier value cannot be assumed current.
                if (methodSymbol.MetadataToken == default &&
                      (methodSymbol.IsAbstract ||
                      methodSymbol.IsVirtual ||
                      methodSymbol.ContainingType?.TypeKind == TypeKind.Interface))
                {
                    return false;
                }

                var dependenciesWithRoots =
                        DeclarationInfoUtils.GetAllExpressionDependenciesInfo(
                            invocation,
                            Model
                        );

                // Keyed by change node. isAssignedAtParentLevel marks a node found as the target
                // of an enclosing invocation or assignment. isCheckedForSpecificCheck marks a node
                // seen with a potential-change flag. When one node gets both marks, the specific
                // change test applies to it.
                var additionalInfo = new Dictionary<
                    SyntaxNode,
                    (bool isAssignedAtParentLevel, bool isCheckedForSpecificCheck)
                >();

                // Dependencies with no recorded change positions in the containing declaration
                // cannot invalidate anything and are skipped.
                foreach (var dependency in dependenciesWithRoots.Keys)
                {
                    if (!containingDecInfo.ChangePositionsOfDependencies.ContainsKey(dependency))
                    {
                        continue;
                    }

                    var changesOfDependency =
                        containingDecInfo.ChangePositionsOfDependencies[dependency];

                    foreach (var variable in variables)
                    {
                        var value = variable.GetValue();

                        foreach (
                            var (
                                syntaxReference,
                                accesses,
                                changeFlags
                            ) in changesOfDependency
                        )
                        {
                            const ValueChangeFlags obviousChangeFlags =
                                ValueChangeFlags.ObviousChange
                                | ValueChangeFlags.UsageAsPotentialChangeArgument
                                | ValueChangeFlags.ChangeCollectionItem
                                | ValueChangeFlags.NonImmutableDereferenced;

                            // The wider mask adds usage as an argument of an unknown invocation
                            // and unknown dereferences to the obvious flags. The obvious mask
                            // alone is later passed to IsVariableChanged.
                            const ValueChangeFlags potentialChangeFlags =
                                obviousChangeFlags
                                | ValueChangeFlags.UsageAsUnknownInvocArgument
                                | ValueChangeFlags.UnknownDereferenced;

                            var changeValueNode = syntaxReference.GetSyntax();

                            // Despite its name, this is true for any flag in the wider
                            // potential-change mask, not only the obvious flags.
                            bool isObviousChange =
                                (changeFlags & potentialChangeFlags) != 0;

                            var isSpecificCheck = false;

                            if (isObviousChange)
                            {
                                if (additionalInfo.ContainsKey(changeValueNode))
                                {
                                    // Only the second flag is set; the parent-level mark recorded
                                    // earlier is kept.
                                    additionalInfo[changeValueNode] = (
                                        additionalInfo[changeValueNode]
                                            .isAssignedAtParentLevel,
                                        true
                                    );
                                }
                                else
                                {
                                    additionalInfo.Add(changeValueNode, (false, true));
                                }

                                // If an ancestor walk for an earlier change already marked this
                                // node as an assignment target, the specific check applies now.
                                if (additionalInfo[changeValueNode].isAssignedAtParentLevel)
                                {
                                    isSpecificCheck = true;
                                }
                            }

                            // A change is only examined further if the specific check already
                            // applies or if the dependency's accesses include variables among the
                            // invocation's dependencies.
                            if (
                                isSpecificCheck
                                || DeclarationInfoUtils.HasVarsInDependencies(
                                    dependency,
                                    accesses,
                                    dependenciesWithRoots
                                )
                            )
                            {
                                if (isObviousChange)
                                {
                                    isSpecificCheck = true;
                                }

                                // When a dependency was only passed as an argument, the walk goes
                                // up to the nearest invocation or assignment around the change.
                                // That node, or the assignment's left side, is what may have
                                // changed.
                                if (
                                    !isSpecificCheck
                                    && (changeFlags & ValueChangeFlags.UsageAsArgument)
                                        != default
                                )
                                {
                                    foreach (var ancestorOrSelf in
                                        changeValueNode.AncestorsAndSelf())
                                    {
                                        var isInvocationOrAssignment =
                                            ancestorOrSelf
                                            is InvocationExpressionSyntax
                                            or AssignmentExpressionSyntax
                                            ;

                                        if (isInvocationOrAssignment)
                                        {
                                            // For an assignment, the assigned target is recorded
                                            // instead of the whole expression.
                                            var propablyChangedExpressionNode =
                                                ancestorOrSelf
                                                is AssignmentExpressionSyntax ancestorAssignment
                                                    ? ancestorAssignment.Left
                                                    : ancestorOrSelf;

                                            if (additionalInfo
                                                .ContainsKey(propablyChangedExpressionNode)
                                            )
                                            {
                                                additionalInfo[propablyChangedExpressionNode] = (
                                                    true,
                                                    additionalInfo[propablyChangedExpressionNode]
                                                        .isCheckedForSpecificCheck
                                                );
                                            }
                                            else
                                            {
                                                additionalInfo.Add(
                                                    propablyChangedExpressionNode,
                                                    (true, false)
                                                );
                                            }

                                            // The walk stops at the first invocation or assignment
                                            // either way. The specific check applies only if a
                                            // potential-change flag had already marked that node.
                                            if (!additionalInfo[propablyChangedExpressionNode]
                                                    .isCheckedForSpecificCheck)
                                            {
                                                break;
                                            }
                                            else
                                            {
                                                isSpecificCheck = true;
                                                break;
                                            }
                                        }
                                    }
                                }

                                if (value.ContractExpression is not { } contract)
                                {
                                    return false;
                                }

                                // Reassigning the dependency from an expression that contains the
                                // contract expression itself makes the stored value stale.
                                if (
                                    changeValueNode
                                    is AssignmentExpressionSyntax assignment
                                    && SymbolEqualityComparer.Default.Equals(
                                        Model.GetSymbol(assignment.Left),
                                        dependency
                                    )
                                    && assignment.Right.Contains(contract)
                                )
                                {
                                    return false;
                                }

                                // Only the obvious subset of this change's flags is passed to
                                // IsVariableChanged. When the specific check applies and that call
                                // returns false, the container values are not used.
                                if (
                                    isSpecificCheck
                                    && !IsVariableChanged(
                                        value,
                                        syntaxReference,
                                        (changeFlags & obviousChangeFlags) != 0
                                    )
                                )
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }

                // No dependency change ruled out the container values.
                return true;
            }

            void CopyValuesFromContainerIfNecessary()
            {
                // If return variable already exist, do not clone to dismiss loss of heap allocated
                // objects that can be specified in its value.
                var isExternalMethod = SyntaxNodeUtils.IsExternalModificationMethod(Model, node);

                // All four conditions must hold. A null result from IsExternalModificationMethod
                // is treated like false, so only a definite true blocks the copy.
                if (
                    Results.ContainsKey(node)
                    && !SyntaxNodeUtils.HasRandomEffectOnReturnValue(Model, node)
                    && isExternalMethod != true
                    && InvocationVariablesFromContainerIsActual(node)
                )
                {
                    // If return variable exists in Container then realize clone in Result as we
                    // need it for searching diagnostic rules.
                    foreach (var resultVariable in Results[node])
                    {
                        // Try to find in all variables, because variable could has been removed out
                        // or of scope, for example, due to return.
                        var containerVariable = VirtualValuesUtils.FindVirtualVariable(
                            Model,
                            Container.AllVariables,
                            resultVariable
                        );

                        // A result variable with no match in the container keeps its own value.
                        if (containerVariable != null)
                        {
                            var containerValue = containerVariable.GetValue();
                            var resultValue = resultVariable.GetValue();
                            // A container value is copied only when it is Set, and not when its
                            // contract type is Invocation.
                            if (
                                containerValue.State == VirtualState.Set
                                && containerValue.ContractType != ContractType.Invocation
                            )
                            {
                                resultValue.CopyFrom(containerValue);
                            }
                        }
                    }
                }
            }

            SetLibAnnotationsToVirtual(node);

            // Lines up with the XML reader handling: settings found for this call are added as
            // reader-state annotations to its reference result. The helper is given
            // GetValueFromResults so it can look up values for other nodes.
            var referenceVariable = GetValueFromResults<ReferenceVirtualValue>(node);
            if (referenceVariable != null)
            {
                foreach (
                    var xmlReaderStateAnnotation in XmlParsersAnalysisUtils
                    .GetXmlReaderStateFromSettings(
                        Model,
                        node,
                        GetValueFromResults<ReferenceVirtualValue>
                    )
                )
                {
                    referenceVariable.AppendXmlReaderStateAnnotation(xmlReaderStateAnnotation);
                }
            }

            // A lazy LINQ call needs a result variable even when nothing else produced one.
            // Existing results get the lazy-call variable added; otherwise a new variable becomes
            // the only result.
            if (SyntaxNodeUtils.IsLazyLinqCall(Model, node))
            {
                var lazyLinqCallAnnotation = new VariableAnnotation<UtilizationEventType>(
                    UtilizationEventType.LazyLinqCallResult,
                    node,
                    node
                );

                if (Results.TryGetValue(node, out var resultVariables))
                {
                    AppendVirtualVariableForLazyLinqCallResult(node, resultVariables);
                }
                else
                {
                    var newVirtualVariable = CreateVirtualVariableForLazyLinqCall(node);
                    Results.Add(node, [newVirtualVariable]);
                }
            }

            AppendTaintAnnotation(node);

            TransferAnnotationsInsideInvocation(node);

            // Attributes are handled last so they see the result and argument variables set up
            // above.
            ProcessAttributes(node);
        }

        #endregion

        #region Private methods

        private void ProcessAttributes(InvocationExpressionSyntax node)
        {
            ProcessNotNullIfNotNullAttribute(node);
            ProcessNotNullWhenAttribute(node);
        }

        // Processing NotNullIfNotNull Attribute.
        private void ProcessNotNullIfNotNullAttribute(
            InvocationExpressionSyntax node
        )
        {
            if (Model.GetSymbol(node) is not IMethodSymbol methodSymbol)
            {
                return;
            }

            if (!SyntaxNodeUtils.TryGetArgumentParametersMapping(
                    Model,
                    node,
                    node.ArgumentList,
                    out var mappings,
                    out _
                )
            )
            {
                return;
            }

            // For an extension method called with instance syntax, the return attributes are read
            // from the unreduced definition. The call is skipped if that definition cannot be
            // obtained. The argument mappings were already computed from the call site.
            if (methodSymbol.MethodKind == MethodKind.ReducedExtension)
            {
                if (methodSymbol.ReducedFrom is not null)
                {
                    methodSymbol = methodSymbol.ReducedFrom;
                }
                else
                {
                    return;
                }
            }

            var attributes = methodSymbol.GetReturnTypeAttributes();

            // Processing stops at the first NotNullIfNotNull attribute whose handler reports a
            // break; the remaining attributes are not processed.
            foreach (var attribute in attributes)
            {
                if(SymbolNameCache.GetCachedSymbolString(attribute.AttributeClass)
                        == "System.Diagnostics.CodeAnalysis.NotNullIfNotNullAttribute")
                {
                    if (ProcessNotNullIfNotNull(mappings, attribute, node))
                    {
                        return;
                    }
                }
            }
        }

        private void ProcessNotNullWhenAttribute(
            InvocationExpressionSyntax node
        )
        {
            if (Model.GetSymbol(node) is not IMethodSymbol method)
            {
                return;
            }

            // NotNullWhen only matters for a method that returns bool.
            if (method.ReturnType.GetSpecialType() != SpecialType.System_Boolean)
            {
                return;
            }

            if (!SyntaxNodeUtils.TryGetArgumentParametersMapping(
                    Model,
                    node,
                    node.ArgumentList,
                    out var mappings,
                    out _
                )
            )
            {
                return;
            }

            // A call compared with == or != directly, ignoring parentheses around it, is not
            // processed here.
            if (node.SkipParenthesize().Parent is BinaryExpressionSyntax
                {
                    RawKind:
                        (int)SyntaxKind.EqualsExpression
                        or (int)SyntaxKind.NotEqualsExpression
                })
            {
                return;
            }

            foreach (var (parameterSymbol, expression) in mappings)
            {
                // A parameter with no argument expression at this call is skipped.
                if (expression is null)
                {
                    continue;
                }

                ProcessNotNullWhen(
                    expression,
                    parameterSymbol
                );
            }
        }

        // This method gets mapping of parameters for passed Invocation.
        // And transfers annotations between parameters and returnValue
        // according to NotNullIfNotNull attribute.
        private bool ProcessNotNullIfNotNull(
            (IParameterSymbol, ExpressionSyntax)[] mappings,
            AttributeData attribute,
            InvocationExpressionSyntax node
        )
        {
            foreach (var constructorArgument in attribute.ConstructorArguments.Take(1))
            {
                // The attribute's parameter name is read from its first argument. An argument
                // that is not a string constant is ignored.
                if (constructorArgument.Value is not string parameter)
                {
                    continue;
                }

                ProcessMappings(
                    parameter,
                    node,
                    Model,
                    out IParameterSymbol parameterSymbol,
                    out AnnotationsGroup? annotationsGroup,
                    out List<IVirtualValue>? virtualVariables
                );

                // The parameter named by the attribute must resolve. An empty value list skips the
                // argument, but a null list is passed on.
                if (parameterSymbol is null || virtualVariables?.Count == 0)
                {
                    continue;
                }

                foreach (var mapping in mappings)
                {
                    ProcessNotNullIfNotNullMapping(
                        mapping.Item1,
                        mapping.Item2,
                        annotationsGroup,
                        virtualVariables,
                        Model,
                        out var isBreak
                    );

                    // A break from any mapping ends all processing and tells the caller to stop
                    // looking at further attributes.
                    if (isBreak)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Moves annotations within one call according to its method annotation. Argument
        /// annotation groups may go to the call's result or to its caller. Caller groups may go to
        /// the result or to the arguments. A call without a method annotation transfers nothing.
        /// </summary>
        private void TransferAnnotationsInsideInvocation(InvocationExpressionSyntax invocation)
        {
            var argumentExpressions = SyntaxNodeUtils.GetArgumentExpressions(
                invocation,
                Model,
                false
            );

            var methodAnnotation = Model?.GetMethodAnnotation(invocation);
            var invocationCaller = SyntaxNodeUtils.GetCaller(invocation);

            if (methodAnnotation == null)
            {
                return;
            }

            // Transfer annotations from argument to result of this invocation.
            TransferAnnotationsFromArgumentsToResults(
                argumentExpressions,
                methodAnnotation.Arguments,
                (argumentAnnotation, annotationsGroup, attribute, onlyForThisType) =>
                {
                    // Multiple sourceArgument
                    if (
                        argumentAnnotation?.AnnotationsTransferToReturnValue == true
                        || methodAnnotation.ReturnValue?.AnnotationsTransferDependsOnAllArgs == true
                    )
                    {
                        // A file-path group from an argument is not copied to the result when the
                        // return value carries its own file-path annotation.
                        if (annotationsGroup.AnnotationsType == OriginType.FilePath)
                        {
                            if (methodAnnotation.ReturnValue?.FilePath == true)
                            {
                                return;
                            }
                        }

                        AppendAnnotationsGroupToResults(
                            annotationsGroup,
                            invocation,
                            attribute.TransmissionMode,
                            onlyForThisType: onlyForThisType
                        );
                    }

                    // Independent of the check above, so one group can go to both the result and
                    // the caller.
                    if (argumentAnnotation?.AnnotationsTransferToCaller == true)
                    {
                        AppendAnnotationsGroupToResults(
                            annotationsGroup,
                            invocationCaller,
                            attribute.TransmissionMode,
                            onlyForThisType: onlyForThisType
                        );
                    }
                }
            );

            // Transfer annotations from caller to result of this invocation.
            TransferAnnotationsToResults(
                invocationCaller,
                callerVariables =>
                {
                    // Sanitize taint variables for caller.
                    if (methodAnnotation.IsUnspecifiedValidation)
                    {
                        // Every reference variable of the caller is sanitized as Unspecified.
                        // Returning true then makes the transfer skip the caller's tainted groups,
                        // so sanitized taint does not reach the result.
                        foreach (var refVariable in Results[invocationCaller]
                            .OfType<ReferenceVariable>())
                        {
                            refVariable.Value.SanitizeTaintInfo(
                                SanitizationType.Unspecified
                            );
                        }

                        return true;
                    }

                    return false;
                },
                (annGroup, attribute) =>
                {
                    // Multiple caller
                    if (methodAnnotation.ReturnValue?.AnnotationsTransferFromCaller == true
                        || methodAnnotation.ReturnValue?.TaintAnnotationTransferDependsOnCaller == true
                        && annGroup.AnnotationsType == OriginType.TaintedObject)
                    {
                        AppendAnnotationsGroupToResults(
                            annGroup,
                            invocation,
                            attribute.TransmissionMode
                        );
                    }

                    // The argument index is mapped to its annotation by position. Only arguments
                    // marked with annotation presence from the caller receive the caller's group.
                    for (int i = 0; i < argumentExpressions.Count; i++)
                    {
                        var argExpr = argumentExpressions[i];
                        if (SemanticModelAdapter.GetArgumentAnnotation(
                                methodAnnotation.Arguments,
                                i
                            )?.AnnotationsPresenceFromCaller == true
                        )
                        {
                            AppendAnnotationsGroupToResults(
                                annGroup,
                                argExpr,
                                attribute.TransmissionMode
                            );
                        }
                    }
                }
            );
        }

        /// <summary>
        /// For each argument in order, its annotation is looked up by index and its result
        /// variables' groups are handed to the callback. The taint sanitizer may first remove the
        /// argument's taint.
        /// </summary>
        private void TransferAnnotationsFromArgumentsToResults(
            List<ExpressionSyntax> argumentExpressions,
            List<CSharpMethodArgumentAnnotation> argumentAnnotations,
            Action<CSharpMethodArgumentAnnotation, AnnotationsGroup, AdvancedAnnotationAttribute, Type> addAnnotationsIfNecessary
        )
        {
            for (int i = 0; i < argumentExpressions.Count; i++)
            {
                var argumentExpression = argumentExpressions[i];

                var argumentAnnotation = SemanticModelAdapter.GetArgumentAnnotation(
                    argumentAnnotations,
                    i
                );

                TransferAnnotationsToResults(
                    argumentExpression,
                    argRefVariables =>
                    {
                        // A true return from the sanitizer makes the transfer skip every
                        // tainted-object group of this argument.
                        return
                            TaintRoom.SanitizeArgumentIfNecessary(
                                argumentAnnotation,
                                argRefVariables
                            );
                    },
                    (annGroup, attribute, type) =>
                    {
                        addAnnotationsIfNecessary(
                            argumentAnnotation!,
                            annGroup,
                            attribute,
                            type
                        );
                    }
                );
            }
        }

        /// <summary>
        /// Passes no sanitizer, so tainted groups are never skipped. It forwards to the overload
        /// without a type argument.
        /// </summary>
        private void TransferAnnotationsToResults(
            SyntaxNode fromNode,
            Action<AnnotationsGroup, AdvancedAnnotationAttribute> addAnnToResultsIfNecessary
        )
        {
            TransferAnnotationsToResults(
                fromNode,
                null,
                addAnnToResultsIfNecessary
            );
        }

        // Transfer taint annotation for specified type only
        private void TransferAnnotationsToResults(
            SyntaxNode fromNode,
            Func<IEnumerable<ReferenceVariable>, bool>? taintSanitizeFunc,
            Action<AnnotationsGroup, AdvancedAnnotationAttribute, Type?> addAnnToResultsIfNecessary
        )
        {
            // A node without results contributes nothing; a null node is also accepted.
            if (fromNode == null || !Results.ContainsKey(fromNode))
            {
                return;
            }

            // Only reference and integer variables carry transferable groups. The filter is lazy,
            // so the sanitizer below sees the node's current reference variables each time it is
            // called.
            var fromVariables = Results[fromNode].Where(
                variable => variable is ReferenceVariable or IntegerVariable
            );

            foreach (var resultVariable in fromVariables)
            {
                foreach (var annotationsGroup in
                    VirtualValuesUtils.GetAnnotationsGroupsFromValue(resultVariable.GetValue()))
                {
                    // The sanitizer runs again for every tainted group of every variable, not once
                    // per node.
                    if (annotationsGroup.AnnotationsType == OriginType.TaintedObject
                        && taintSanitizeFunc != null
                        && taintSanitizeFunc.Invoke(fromVariables.OfType<ReferenceVariable>())
                    )
                    {
                        continue;
                    }

                    // Only groups whose annotation attribute uses extended transmission are
                    // transferred; all other groups stay on the source node.
                    if (AnnotationUtils.TryGetAnnotationAttribute(
                            annotationsGroup.AnnotationsType,
                            out var attribute
                        )
                        && attribute.TransmissionMode == TransmissionMode.ExtendedTransmission)
                    {
                        // The third callback argument is null for a reference variable and
                        // typeof(IntegerVariable) for an integer one, so the receiver can limit
                        // the transfer to that type.
                        if (resultVariable is ReferenceVariable)
                        {
                            addAnnToResultsIfNecessary(
                                annotationsGroup,
                                attribute,
                                null
                            );
                        }
                        else if (resultVariable is IntegerVariable)
                        {
                            addAnnToResultsIfNecessary(
                                annotationsGroup,
                                attribute,
                                typeof(IntegerVariable)
                            );
                        }
                    }
                }
            }
        }

        // Transfer taint annotation for all variables
        private void TransferAnnotationsToResults(
            SyntaxNode fromNode,
            Func<IEnumerable<ReferenceVariable>, bool>? taintSanitizeFunc,
            Action<AnnotationsGroup, AdvancedAnnotationAttribute> addAnnToResultsIfNecessary
        )
        {
            // Same filtering as the typed overload, but the callback gets no type, so the transfer
            // is not limited to integer targets.
            if (fromNode == null || !Results.ContainsKey(fromNode))
            {
                return;
            }

            var fromVariables = Results[fromNode].Where(
                variable => variable is ReferenceVariable or IntegerVariable
            );

            foreach (var resultVariable in fromVariables)
            {
                foreach (var annotationsGroup in
                    VirtualValuesUtils.GetAnnotationsGroupsFromValue(resultVariable.GetValue()))
                {
                    if (annotationsGroup.AnnotationsType == OriginType.TaintedObject
                        && taintSanitizeFunc != null
                        && taintSanitizeFunc.Invoke(fromVariables.OfType<ReferenceVariable>())
                    )
                    {
                        continue;
                    }

                    // Extended transmission is again the only mode passed on to the callback.
                    if (AnnotationUtils.TryGetAnnotationAttribute(
                        annotationsGroup.AnnotationsType,
                        out var attribute)
                        && attribute.TransmissionMode == TransmissionMode.ExtendedTransmission
                    )
                    {
                        addAnnToResultsIfNecessary(annotationsGroup, attribute);
                    }
                }
            }
        }

        #endregion
    }
}
