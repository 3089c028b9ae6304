/*
 * Keeps the analyzer's virtual values current. It copies origin and taint annotations from one
 * value to another, finds the annotated values behind a call argument, records reference
 * dependencies, finds the body and parameters of an invoked member, and resets stored values when
 * code may change them. GetAnnotatedValuesFromArgument first asks the model's cache, keyed by full
 * expression and container, and runs a new evaluator only on a miss, storing the result
 * afterwards. The reset methods all go through ProcessVirtualVariableAndDependentVariables, which
 * runs an action on a variable when the given expression matches its node, an index expression
 * inside it, or one of its owners. ResetChangedVariables resets assignment targets first, then
 * call-affected variables, then recurses into object creations.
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

namespace BelraVex.ObmeRix.Core.VirtualValues;

public static partial class VirtualValuesUtils
{
    /// <summary>
    /// True only when the value exists, is not known to be Null, and has a Parameter origin whose
    /// site shares a parent with curExpression.
    /// </summary>
    public static bool NeedToPreventDereferenceAddition(ReferenceVirtualValue? referenceVal, ExpressionSyntax curExpression)
    {
        if (referenceVal is null)
            return false;

        // A value already known to be Null returns false before the more costly parameter-origin
        // search runs.
        if (referenceVal.ValueNullState == NullState.Null)
            return false;

        return IsCurMethodParamWithDefaultNullValue(referenceVal, curExpression);
    }

    public static bool IsCurMethodParamWithDefaultNullValue(ReferenceVirtualValue referenceVal, ExpressionSyntax curExpression)
    {
        if (referenceVal is null)
            return false;

        // Any Parameter-origin annotation whose site has a common parent with curExpression makes
        // this true; a value with no Parameter origins gives false.
        return referenceVal.FindAnnotations<OriginType>(OriginType.Parameter).Any(annotation => HasCommonParent(annotation.Site, curExpression));
    }

    /// <summary>
    /// Copies only the groups whose OriginType carries an attribute with
    /// TransmissionMode.ExtendedTransmission. Groups with another mode, or with no attribute at
    /// all, are skipped.
    /// </summary>
    public static void TransferAnnotationsBetweenValues(ReferenceVirtualValue from, ReferenceVirtualValue to)
    {
        foreach (var annotationsGroup in GetAnnotationsGroupsFromValue(from))
        {
            if (AnnotationUtils.TryGetAnnotationAttribute<OriginType>(
                annotationsGroup.AnnotationsType,
                out var attr) &&
                attr.TransmissionMode is TransmissionMode.ExtendedTransmission)
            {
                AppendAnnotationsGroupToVirtualValue(annotationsGroup, to);
            }
        }
    }

    /// <summary>
    /// Only VariableAnnotation&lt;OriginType&gt; entries are taken, one group per distinct Type.
    /// For example, annotations Parameter, Parameter, TaintedObject give two groups, of sizes 2 and
    /// 1. The query is lazy and is evaluated each time it is enumerated.
    /// </summary>
    public static IEnumerable<AnnotationsGroup> GetAnnotationsGroupsFromValue(IVirtualValue virtualValue) =>
        virtualValue.Annotations
            .OfType<VariableAnnotation<OriginType>>()
            .GroupBy(ann => ann.Type)
            .Select(group => new AnnotationsGroup(group.Key, group.ToList()))
            ;

    /// <summary>
    /// A TaintedObject group goes through the taint-specific append; every other origin type is
    /// appended as plain origins.
    /// </summary>
    public static void AppendAnnotationsGroupToVirtualValue(
        AnnotationsGroup annotationsGroup,
        ReferenceVirtualValue toVirtualValue)
    {
        if (annotationsGroup.AnnotationsType == OriginType.TaintedObject)
        {
            // Entries in a TaintedObject group that are not TaintAnnotation instances are dropped
            // here by OfType.
            var taintAnnotations = annotationsGroup.Annotations.OfType<TaintAnnotation>();
            toVirtualValue.AppendTaintAnnotations(taintAnnotations);
        }
        else
        {
            toVirtualValue.AppendOrigins(annotationsGroup.Annotations);
        }
    }

    /// <summary>
    /// Same split as the reference overload, except that non-taint annotations are rebuilt as new
    /// VariableAnnotation&lt;OriginType&gt; objects with the same type, originating node, site and
    /// value at site before they are appended.
    /// </summary>
    public static void AppendAnnotationsGroupToVirtualValue(
        AnnotationsGroup annotationsGroup,
        IntegerVirtualValue toVirtualValue)
    {
        if (annotationsGroup.AnnotationsType == OriginType.TaintedObject)
        {
            var taintAnnotations = annotationsGroup.Annotations.OfType<TaintAnnotation>();
            toVirtualValue.AppendTaintAnnotations(taintAnnotations);
        }
        else
        {
            toVirtualValue.AppendAnnotations(
                annotationsGroup.Annotations.Select(annotation =>
                    new VariableAnnotation<OriginType>(annotation.Type, annotation.OriginatingNode, annotation.Site, annotation.ValueAtSite)));
        }
    }

    /// <summary>
    /// The parent test comes first because it binds nextConditionalAccess, which the type query on
    /// WhenNotNull then uses. All three conditions must hold for the result to be true.
    /// </summary>
    public static bool CheckConditionalAccessMergeException(ReferenceVariable curReferenceVar, SemanticModelAdapter model)
    {
        // If current variable is the root of the conditional operator and
        // the next conditional expression is variable too, then skip this, because
        // it is incorrect to merge `a` and `a?.b` values in one value container.
        if
        (
            curReferenceVar.Node.ParentSkippingParenthesized() is ConditionalAccessExpressionSyntax nextConditionalAccess
            && curReferenceVar.Node.IsLeftPartOfConditionalAccess()
            && model.GetTypeSymbol(nextConditionalAccess.WhenNotNull).IsReferenceTypeOrNullable()
        )
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// if taint argument has parameter, which uses in function for arguments utilization,
    /// so we should collect all events from utilization function.
    /// We need to append all collected events to utilization variables in the function container.
    /// </summary>
    /// <param name="taintAnnotations"></param>
    /// <param name="model"></param>
    /// <param name="container"></param>
    /// <param name="createUtilizationEventFunc"></param>
    public static void AppendUtilizationForRelatedParameters(
        IEnumerable<TaintAnnotation> taintAnnotations, SemanticModelAdapter model,
        VirtualValuesContainer container, Func<VariableAnnotation<UtilizationEventType>> createUtilizationEventFunc)
    {
        // A set, so a parameter named by several taint annotations receives only one utilization
        // event.
        HashSet<ParameterSyntax> containerParameters = new HashSet<ParameterSyntax>();
        foreach (var taintAnn in taintAnnotations)
        {
            // Only annotations whose Site is a method parameter count; taint from any other site
            // is ignored.
            if (taintAnn.Site is ParameterSyntax methodParamNode)
            {
                containerParameters.Add(methodParamNode);
            }
        }

        foreach (var methodParameterNode in containerParameters)
        {
            // The factory is invoked once per parameter, so each parameter gets its own event
            // object. A parameter with no matching reference variable in the container is skipped
            // by the null-conditional.
            FindVirtualVariable<ReferenceVariable>(model, container.ReferenceVariables, methodParameterNode)
                ?.Value.AppendUtilizationEvent(createUtilizationEventFunc.Invoke());
        }
    }

    public static IEnumerable<IVirtualValue> GetAnnotatedValuesFromArgument(
        SemanticModelAdapter model,
        VirtualValuesContainer container,
        ExpressionSyntax invocationExpression,
        ExpressionSyntax argumentNode,
        CancellationToken token)
    {
        // Overload that uses the interprocedural caches, with ignoreInterprocCachesForTaintArgs
        // set to false.
        return GetAnnotatedValuesFromArgument(model, container, invocationExpression, argumentNode, token, ignoreInterprocCachesForTaintArgs: false);
    }

    /// <summary>
    /// Always evaluates the whole enclosing full expression with a new evaluator and no cache.
    /// Evaluate must run before FindEvents, which then picks the events for interprocNode alone.
    /// </summary>
    public static HashSet<IEvent> FindInterproceduralEvents(ExpressionSyntax interprocNode, SemanticModelAdapter model, VirtualValuesContainer container, CancellationToken token)
    {
        // We are processing only the taint argument and no other ones.
        var fullExpression = SyntaxNodeUtils.GetFullExpression(interprocNode);
        var evaluator = new VirtualValuesEvaluator(model, fullExpression, container, token);
        evaluator.Evaluate();
        return evaluator.FindEvents(interprocNode);
    }

    /// <summary>
    /// if it is first access - get annotated variables from the evaluator and
    ///  cache them in the model
    /// else
    ///  get them from the model (was cached during first function invocation)
    /// </summary>
    /// <param name="ignoreInterprocCachesForTaintArgs">
    /// If true -- ignore the contents of the interprocedural caches.
    /// It is used here and only here to find the argument with the tainted data.
    /// In other places these caches are the source of truth.
    /// </param>
    public static IEnumerable<IVirtualValue> GetAnnotatedValuesFromArgument(
        SemanticModelAdapter model,
        VirtualValuesContainer container,
        ExpressionSyntax invocationExpression,
        ExpressionSyntax argumentNode,
        CancellationToken token,
        bool ignoreInterprocCachesForTaintArgs)
    {
        // The cache is keyed by the full expression and the container. All invocations inside one
        // full expression therefore share one evaluation, and each invocation's variable list is
        // then looked up by invocationExpression.
        ExpressionSyntax curFullExpression = SyntaxNodeUtils.GetFullExpression(invocationExpression);
        List<IVirtualVariable> variablesWithAnnotations;
        if (!ignoreInterprocCachesForTaintArgs && model.GetArgumentAnnotationsFromCache(curFullExpression, container, out var annotationsCache))
        {
            // An invocation missing from a cached evaluation gets an empty list, so the method
            // returns no values for it.
            variablesWithAnnotations = annotationsCache.ContainsKey(invocationExpression) ? annotationsCache[invocationExpression] : [];
            // On a cache hit the evaluator does not run, so contracts from the cached variables
            // are applied to the container here.
            VirtualValuesEvaluator.SetContractsFromVariables(variablesWithAnnotations, container, model);
        }
        else
        {
            // The ignore flag is also passed to the evaluator, so the fresh evaluation does not
            // read the caches either.
            var analyzer = new VirtualValuesEvaluator(model, curFullExpression, container, ignoreInterprocCachesForTaintArgs, token);
            variablesWithAnnotations = analyzer.GetAnnotatedVariables(invocationExpression);

            // Results computed while ignoring the caches are not stored, so the cache keeps only
            // results from normal mode.
            if (!ignoreInterprocCachesForTaintArgs)
            {
                // Stores the annotations of the whole full expression, not just this invocation's
                // list, so later invocations in it hit the cache.
                model.AddArgumenAnnotataionsToCache(curFullExpression, container, analyzer.Annotations);
            }
        }

        // Allocated only on the first match; with no match the method returns Enumerable.Empty
        // instead.
        List<IVirtualValue>? values = null;
        // Parentheses, casts and `as` are stripped from both sides, so an argument `((Foo)x)`
        // matches a variable whose node is `x`.
        ExpressionSyntax argument = argumentNode.SkipParenthesizeCastAndAs<ExpressionSyntax>();
        foreach (var val in variablesWithAnnotations)
        {
            // Only values that carry a UtilizationEventType annotation are returned, even if their
            // node matches the argument.
            if (val.GetValue().Annotations.Any(annotation => annotation is VariableAnnotation<UtilizationEventType>) &&
                val
                    .GetNode()
                    .SkipParenthesizeCastAndAs<SyntaxNode>() ==
                argument)
            {
                values ??= [];
                values.Add(val.GetValue());
            }
        }

        return values ?? Enumerable.Empty<IVirtualValue>();
    }

    /// <summary>
    /// UpdateRefToRefAnnotation -- handle `A` == `B` when we have `x == a || x == b` boolean expression
    /// </summary>
    /// <param name="firstRelatedVarValue"></param>
    /// <param name="secondRelatedVarValue"></param>
    /// <param name="relationSite"></param>
    /// <param name="dependentVar"></param>
    /// <param name="isDependentVariableNull"></param>
    /// <param name="varForRelation"></param>
    /// <param name="isVarForRelationNull"></param>
    public static void UpdateRefToRefAnnotation(
        ReferenceVirtualValue firstRelatedVarValue,
        ReferenceVirtualValue secondRelatedVarValue,
        SyntaxNode relationSite,
        ReferenceVariable dependentVar,
        bool isDependentVariableNull,
        ReferenceVariable varForRelation,
        bool isVarForRelationNull)
    {
        // The relation is built on copies reset to default values. Each copy then gets only the
        // null fact that its flag implies.
        var dependentVarCopy = dependentVar.CloneWithDefaultValue();
        var varForRelationCopy = varForRelation.CloneWithDefaultValue();
        if (isDependentVariableNull)
        {
            // A null side is recorded with SetConstant(false); a non-null side has that constant
            // excluded instead.
            dependentVarCopy.Value.SetConstant(false);
        }
        else
        {
            // It is worth to note, that NotNullContract here is Explicit
            // because it is inferred from the dependent variable as well.
            // Therefore, it is even "more" explicit, then other interprocedural
            // contracts.
            dependentVarCopy.Value.ExcludeConstant(contractType: ContractType.Explicit);
        }

        if (isVarForRelationNull)
        {
            varForRelationCopy.Value.SetConstant(false);
        }
        else
        {
            varForRelationCopy.Value.ExcludeConstant(contractType: ContractType.Explicit);
        }

        // Note that we MUST NOT try to UpdateReferenceDependencyAnnotation here, because
        // 1. It can be super expensive since two "Merge" methods will have to be performed
        //      on two big VirtualValues.
        // 2. We can't use them anyway due to the case
        //     a = b || c; condA = a, condC = c;
        //      we have `a` == `b` * `c` and `a` == `condA` + `condC`.
        //      Now we need to relate `b` and `condA` to each other. However
        //      they are in unrelated ReferenceVirtualValues, since condA has not
        //      been updated with this information yet.
        firstRelatedVarValue.AppendReferenceDependency(varForRelationCopy, dependentVarCopy, relationSite);
        // The same pair of copies is attached to both related values, so the relation can be found
        // from either side.
        secondRelatedVarValue.AppendReferenceDependency(varForRelationCopy, dependentVarCopy, relationSite);
    }

    /// <summary>
    /// Resolves the symbol and uses only its first declaring syntax reference. Symbols from
    /// metadata have none, which gives null. Which out parameters are filled depends on the kind of
    /// declaration found.
    /// </summary>
    public static SyntaxNode? GetBodyForExpression(
        SemanticModelAdapter model,
        SyntaxNode expression,
        bool isPropertySetter,
        out List<SyntaxNode>? parameters,
        out SyntaxTokenList declarationModifiers,
        out ConstructorInitializerSyntax? constructorInitializer)
    {
        var symbol = model.GetSymbol(expression);
        // The outs are set before any early return, so a failed lookup still yields null
        // parameters, empty modifiers and a null initializer.
        parameters = null;
        constructorInitializer = null;
        declarationModifiers = new SyntaxTokenList();
        if (symbol == null)
        {
            return null;
        }

        var declarationNode = symbol.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax();
        if (declarationNode == null)
        {
            return null;
        }

        if (declarationNode is MethodDeclarationSyntax method)
        {
            declarationModifiers = method.Modifiers;
            parameters = new List<SyntaxNode>(
                method.ParameterList.Parameters
            );
            // A block body is preferred over an arrow body; a method with neither, such as an
            // abstract one, gives null.
            return method.Body ?? (SyntaxNode?)method.ExpressionBody;
        }

        if (declarationNode is LocalFunctionStatementSyntax localMethod)
        {
            declarationModifiers = localMethod.Modifiers;
            parameters = new List<SyntaxNode>(
                localMethod.ParameterList.Parameters
            );
            return localMethod.Body ?? (SyntaxNode?)localMethod.ExpressionBody;
        }

        if (declarationNode is ConstructorDeclarationSyntax ctor)
        {
            declarationModifiers = ctor.Modifiers;
            parameters = new List<SyntaxNode>(
                ctor.ParameterList.Parameters
            );
            constructorInitializer = ctor.Initializer;
            // For constructors only the block body is returned, while the initializer is passed
            // out separately.
            return ctor.Body;
        }

        // Properties report an empty parameter list rather than null, and their modifiers stay
        // empty.
        if (declarationNode is PropertyDeclarationSyntax prop)
        {
            parameters = [];
            if (prop.AccessorList != null)
            {
                var accessor =
                    (isPropertySetter)
                        ? prop.AccessorList.Accessors.FirstOrDefault(
                            acc => acc.Kind() == SyntaxKind.SetAccessorDeclaration
                        )
                        : prop.AccessorList.Accessors.FirstOrDefault(
                            acc => acc.Kind() == SyntaxKind.GetAccessorDeclaration
                        );
                var body = accessor?.Body ?? (SyntaxNode?)accessor?.ExpressionBody;
                // A setter's implicit `value` parameter has no declaring syntax. The first
                // identifier in the body that binds to an implicitly declared symbol named value
                // is used as its parameter node. A getter normally has none, so its list stays
                // empty.
                var valueParam = body?.DescendantNodes().OfType<IdentifierNameSyntax>()
                    .FirstOrDefault(desc =>
                    {
                        var bodySymbol = model.GetSymbol(desc);
                        return bodySymbol is {IsImplicitlyDeclared: true, Name: "value"};
                    });
                if (valueParam != null) parameters.Add(valueParam);
                // With an accessor list present, the accessor body is returned even when it is
                // null, as for auto-properties, and the property arrow body is not checked.
                return body;
            }

            // A property such as `int P => x;` has no accessor list, so its arrow clause is
            // returned for both getter and setter requests.
            if (prop.ExpressionBody != null)
            {
                return prop.ExpressionBody;
            }
        }

        // Any other declaration kind, such as a field or an operator, gives null.
        return null;
    }

    private static bool IsFieldOrProperty(ISymbol? symbol) =>
        symbol is not null
        && (symbol.Kind == SymbolKind.Field
            || symbol.Kind == SymbolKind.Property);

    /// <summary>
    /// The action can run more than once for one variable when several places match, for example
    /// both an index argument and an owner. Callers' actions are resets, so repeated calls only
    /// repeat the reset.
    /// </summary>
    private static void ProcessVirtualVariableAndDependentVariables(
        SemanticModelAdapter model,
        IVirtualVariable virtualVariable,
        ExpressionSyntax expression,
        Action<IVirtualVariable> action,
        bool processOnlyDependentVariables
    )
    {
        // When processOnlyDependentVariables is true, a variable whose own node equals the
        // expression is left alone; only variables that depend on it are affected.
        if (!processOnlyDependentVariables && AreNodesEqual(model, virtualVariable.GetNode(), expression))
        {
            action(virtualVariable);
        }

        if (virtualVariable.GetNode().IsKind(SyntaxKind.ElementAccessExpression)
                && virtualVariable.GetNode() is ElementAccessExpressionSyntax { ArgumentList: not null } elementAccessNode)
        {
            foreach (ArgumentSyntax? arg in elementAccessNode.ArgumentList.Arguments)
            {
                // DescendantNodesAndSelf means that for `arr[i + 1]` both `i + 1` and `i` match,
                // so a change to `i` reaches the element variable.
                foreach (var expr in arg.Expression.DescendantNodesAndSelf().OfType<ExpressionSyntax>())
                {
                    if (AreNodesEqual(model, expr, expression))
                    {
                        action(virtualVariable);
                    }
                }
            }
        }

        if (virtualVariable.GetNode().IsKind(SyntaxKind.ElementBindingExpression)
            && virtualVariable.GetNode() is ElementBindingExpressionSyntax { ArgumentList: not null } elementBindingAccessNode)
        {
            foreach (ArgumentSyntax? arg in elementBindingAccessNode.ArgumentList.Arguments)
            {
                foreach (var expr in arg.Expression.DescendantNodesAndSelf().OfType<ExpressionSyntax>())
                {
                    if (AreNodesEqual(model, expr, expression))
                    {
                        action(virtualVariable);
                    }
                }
            }
        }

        // Walks the owner chain to the top, so changing `a` reaches a variable such as `a.b.c`
        // through each owner that compares equal.
        for (var owner = virtualVariable.GetOwner(); owner != null; owner = GetOwner(owner))
        {
            if (AreNodesEqual(model, owner, expression))
            {
                action(virtualVariable);
            }
        }
    }

    public static void ResetDependentProperties(SemanticModelAdapter model, ExpressionSyntax expression, VirtualValuesContainer container)
    {
        // 1. Сбрасываем ранее полученные значения переменных, если поменялся внешний объект
        foreach (var variable in container)
        {
            // Dependent-only: the variable for the expression keeps its value, while variables
            // indexed or owned by it are reset.
            ProcessVirtualVariableAndDependentVariables(model, variable, expression, v =>
            {
                v.GetValue().ResetToDefault();
            }, true);
        }

        // 2. Сбрасываем ранее полученные значения полей/свойств, если поменялось поле/свойство в классе

        var accessedProperty = model.GetSymbol(expression);
        // When the expression is neither a field nor a property, only the first step applies.
        if (!IsFieldOrProperty(accessedProperty))
        {
            return;
        }

        var accessedIsField = accessedProperty!.Kind == SymbolKind.Field;
        var accessedIsProperty = accessedProperty.Kind == SymbolKind.Property;

        foreach (var variable in container)
        {
            var varProp = model.GetSymbol(variable.GetNode());
            if (!IsFieldOrProperty(varProp))
            {
                continue;
            }

            var varIsField = varProp!.Kind == SymbolKind.Field;
            var varIsProperty = varProp.Kind == SymbolKind.Property;

            bool datasourceCheck = accessedProperty.Name.ToLower() == "datasource";
            // Same-kind pairs are skipped, so writing a field resets properties and writing a
            // property resets fields. A member named datasource, in any letter case, also resets
            // members of its own kind.
            if ((accessedIsField && varIsField || accessedIsProperty && varIsProperty) && !datasourceCheck)
            {
                continue;
            }

            // Static and instance members never reset each other.
            if (accessedProperty.IsStatic != varProp.IsStatic)
            {
                continue;
            }

            // only the one owner
            var expressionOwner = GetOwner(expression);
            var varPropOwner = variable.GetOwner();
            // Here && binds tighter than ||: the reset happens when both members have no owner, or
            // when their owners compare equal.
            if (expressionOwner == null && varPropOwner == null || AreNodesEqual(model, expressionOwner, varPropOwner))
            {
                variable.GetValue().ResetToDefault();
                // Also resets the member values stored inside the owner's container values, looked
                // up by this variable's node.
                foreach (var containerVar in FindVirtualVariables(model, container.AllVariables, expressionOwner))
                {
                    // Owner values that are not MemberContainingValue contribute no member values.
                    var memberContainingValue = containerVar.GetValue() as MemberContainingValue;
                    foreach (IVirtualValue memberVal in
                        memberContainingValue?.GetMemberValue(variable.GetNode(), model) ?? Enumerable.Empty<IVirtualValue>())
                    {
                        memberVal.ResetToDefault();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clears only the last-access and last-null-check nodes of matching reference variables; their
    /// values are kept.
    /// </summary>
    public static void ResetLastAccessAndLastNullCheckNode(SemanticModelAdapter model, ExpressionSyntax expression, VirtualValuesContainer container)
    {
        void ResetLastVirtualNodes(IVirtualVariable variable)
        {
            if (variable is ReferenceVariable refVariable)
            {
                refVariable.Value.LastAccessNode = null;
                refVariable.Value.LastNullCheck = null;
            }
        }

        foreach (var variable in container.ReferenceVariables)
        {
            // Passing false includes the variable whose node is the expression itself, as well as
            // its dependents.
            ProcessVirtualVariableAndDependentVariables(model, variable, expression, ResetLastVirtualNodes, false);
        }
    }

    public static void ResetByRefOutArguments(SemanticModelAdapter model, ExpressionSyntax fullExpression,
        ExpressionSyntax targetExpression, IVirtualVariable variable)
    {
        SyntaxNode? varNode = variable.GetNode();
        if (varNode is null)
        {
            return;
        }

        IEnumerable<ArgumentSyntax>? passedArguments = null;

        // The collected ref and out arguments are cached per pair of full expression and target.
        // The collector runs only when the model has nothing stored for that pair.
        passedArguments = model.GetCachedCollectedRefArguments(fullExpression, targetExpression);
        if (passedArguments is null)
        {
            RefParametersCollector collector = new RefParametersCollector(fullExpression, targetExpression);
            passedArguments = collector.Collect();
            model.SetCachedCollectedRefArguments(fullExpression, targetExpression, passedArguments);
        }

        foreach (var arg in passedArguments)
        {
            // An argument resets the variable when it denotes the same variable as the variable's
            // node.
            if (arg.Expression != null &&
                SyntaxNodeUtils.AreNodesTheSameVariable(
                    model,
                    arg.Expression,
                    varNode))
            {
                variable.GetValue().ResetToDefault();
            }
        }
    }

    public static void ResetChangedVariables(SemanticModelAdapter model, SyntaxNode? expression,
        VirtualValuesContainer container, bool resetFlowSensitiveVars = true, bool resetAssignments = true)
    {
        // A null expression or an empty container gives nothing to reset.
        if (expression is null)
        {
            return;
        }

        if (!container.AllVariables.Any())
        {
            return;
        }

        // Besides resetting the value, clears the reference-specific last-access and null-check
        // nodes, so old checks no longer apply.
        void ResetVariableValue(IVirtualVariable variable)
        {
            variable.GetValue().ResetToDefault();
            if (variable is ReferenceVariable refVariable)
            {
                refVariable.Value.LastAccessNode = null;
                refVariable.Value.LastNullCheck = null;
            }
        }

        // A call does not reset the object it is called on here (its counts, origins and marks
        // stay); what it may change in that object and outside is reset with the flow-sensitive
        // variables below.
        var changedVariablesNodes = ChangedVariablesCollector.Collect(model, expression, false, resetAssignments);
        foreach (var changedVarNode in changedVariablesNodes)
        {
            foreach (var variable in container)
            {
                // Passing false resets each changed variable itself as well as everything indexed
                // by it or owned by it.
                ProcessVirtualVariableAndDependentVariables(model, variable, changedVarNode, ResetVariableValue, false);
            }
        }

        // Reset variables with flow-sensitive attributes when call function
        if (resetFlowSensitiveVars)
        {
            // Covers every invocation in the expression, including nested ones, one at a time.
            foreach (var node in expression.DescendantNodesAndSelf().OfType<InvocationExpressionSyntax>())
            {
                ResetOuterScopeVariables(model, node, container);

                // The members read through the called object (reader.IsEmptyElement after
                // reader.Read()) may change with the call.
                if (node.GetCaller() is { } caller)
                {
                    foreach (var variable in container)
                    {
                        ProcessVirtualVariableAndDependentVariables(model, variable, caller, ResetVariableValue, true);

                        // Either branch of a conditional object ((c ? p : q).Add(i)) may be the
                        // one called, so both become unknown.
                        if (caller is ConditionalExpressionSyntax conditional)
                        {
                            // The branches are passed with false, so unlike the caller the branch
                            // variables themselves are reset.
                            ProcessVirtualVariableAndDependentVariables(model, variable, conditional.WhenTrue.SkipParenthesize(), ResetVariableValue, false);
                            ProcessVirtualVariableAndDependentVariables(model, variable, conditional.WhenFalse.SkipParenthesize(), ResetVariableValue, false);
                        }
                    }
                }
            }
        }

        // Reset variables in container when call initialization
        foreach (var initNode in expression.DescendantNodesAndSelf().OfType<BaseObjectCreationExpressionSyntax>())
        {
            // Object creations are processed again with both reset flags on, whatever flags this
            // call received; the expression itself only when it was not processed so already.
            if (initNode == expression && resetFlowSensitiveVars && resetAssignments)
                continue;
            // In the recursive call initNode is the expression and both flags are on, so it skips
            // itself. For example, `f(new A())` with resetFlowSensitiveVars false recurses on `new
            // A()`; `new A(new B())` with default flags skips the outer creation and recurses on
            // `new B()`.
            ResetChangedVariables(model, initNode, container);
        }
    }
}
