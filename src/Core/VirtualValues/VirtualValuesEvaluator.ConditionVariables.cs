/*
 * Evaluates the boolean condition held in Root for one branch and turns the outcome into virtual
 * variables that describe what must hold on that branch. PrepareEvaluator clears the shared state,
 * and MarkNegatedExpression records, node by node, whether each subexpression counts as negated.
 * GetConditionVariables evaluates and then post-processes the Results entry for Root through
 * count, disposal and relation steps. GetStopNodeVariable instead picks the variable for StopNode
 * out of StopNodeVariables and Results. The remaining methods push facts from the condition into
 * the whenTrue and whenFalse containers: last access and null-check nodes, owners known not null,
 * and a merge that ANDs condition values into container values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Data;
using System.Linq.Expressions;
using System.Numerics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;
/// <summary>
/// Walker that evaluates possible <see cref="IVirtualValue"/> of <see cref="IVirtualVariable"/>.
/// </summary>
public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
{
    /// <summary>
    /// Walks an expression top-down and records, for its operands, whether they count as negated.
    /// Most operand kinds inherit the node's own IsNegated flag, and a logical not flips it.
    /// Example: on the true branch, Root !(a &amp;&amp; b) is not negated, so the parenthesized
    /// operand is recorded as negated, then a &amp;&amp; b, then a and b. Only the listed kinds
    /// record anything; other nodes are still descended through, but set no flags themselves.
    /// </summary>
    private void MarkNegatedExpression(ExpressionSyntax expression)
    {
        var negated = IsNegated(expression);
        switch (expression.Kind())
        {
            case SyntaxKind.SimpleAssignmentExpression:
                if (expression is AssignmentExpressionSyntax assignment)
                {
                    NegatedExpressions.Add(assignment.Left, negated);
                    NegatedExpressions.Add(assignment.Right, negated);
                }
                break;
            case SyntaxKind.ParenthesizedExpression:
                if (expression is ParenthesizedExpressionSyntax parenthesized)
                {
                    NegatedExpressions.Add(parenthesized.Expression, negated);
                }
                break;
            case SyntaxKind.LogicalNotExpression:
                if (expression is PrefixUnaryExpressionSyntax logicalNot)
                {
                    NegatedExpressions.Add(logicalNot.Operand, !negated);
                }
                break;
            case SyntaxKind.LogicalAndExpression:
            case SyntaxKind.LogicalOrExpression:
            case SyntaxKind.BitwiseOrExpression:
            case SyntaxKind.BitwiseAndExpression:
            case SyntaxKind.EqualsExpression:
            case SyntaxKind.NotEqualsExpression:
            case SyntaxKind.GreaterThanOrEqualExpression:
            case SyntaxKind.LessThanOrEqualExpression:
            case SyntaxKind.GreaterThanExpression:
            case SyntaxKind.LessThanExpression:
                if (expression is BinaryExpressionSyntax binary)
                {
                    NegatedExpressions.Add(binary.Left, negated);
                    NegatedExpressions.Add(binary.Right, negated);
                }
                break;
            // For a?.b only the part evaluated when the target is not null takes the flag; the
            // target expression gets no flag here.
            case SyntaxKind.ConditionalAccessExpression:
                if (expression is ConditionalAccessExpressionSyntax conditionalAccess)
                {
                    NegatedExpressions.Add(conditionalAccess.WhenNotNull, negated);
                }
                break;
        }

        // Recursively process child nodes
        foreach (var child in expression.ChildNodes())
        {
            // Recursion runs after the operands are recorded, so each child's entry is already in
            // place before that child is visited.
            if (child is ExpressionSyntax exp)
            {
                MarkNegatedExpression(exp);
            }
        }

        // Handle invocation and object creation expressions
        ArgumentListSyntax? argumentList = null;
        // Arguments sit inside an ArgumentListSyntax, which is not an ExpressionSyntax, so the
        // loop above never reaches them; they are walked separately here, for calls and object
        // creations alike.
        if (expression is InvocationExpressionSyntax invocation)
        {
            argumentList = invocation.ArgumentList;
        }
        else if (expression is BaseObjectCreationExpressionSyntax objectCreation)
        {
            argumentList = objectCreation.ArgumentList;
        }

        if (argumentList is not null)
        {
            argumentList.Arguments.ToList().ForEach(arg => MarkNegatedExpression(arg.Expression));
        }
    }
    /// <summary>
    /// Prepares <see cref="VirtualValuesEvaluator"/> for future evaluation.
    /// </summary>
    private void PrepareEvaluator(bool trueBranch)
    {
        StopNodeVariables.Clear();
        NegatedExpressions.Clear();
        Results.Clear();
        // Root is entered after the Clear and before the walk. When trueBranch is false, the whole
        // condition is marked as negated, so x > 0 is handled as !(x > 0) would be.
        NegatedExpressions.Add(Root, !trueBranch);
        MarkNegatedExpression(Root);
        IntermediateValues.Clear();
        _trackedEvents.Clear();
        Annotations.Clear();
        ThrowVariables.Clear();
        InstanceValues.Clear();
    }

    /// <summary>
    /// Evaluates <see cref="Root"/> node. 
    /// </summary>
    /// <param name="trueBranch">
    /// Branch to evaluate. If the value is <see langword="true"/> then whenTrue branch is evaluated, whenFalse otherwise.
    /// </param>
    /// <returns>
    /// List of <see cref="IVirtualVariable"/>s.
    /// </returns>
    private List<IVirtualVariable> GetConditionVariables(bool trueBranch, out List<IVirtualVariable> allVars)
    {

        // Evaluate fills Results, which is keyed by syntax node.
        Evaluate(trueBranch);

        // Get all results
        var results = Results.ContainsKey(Root) ? Results[Root] : [];

        // When Root has an entry, results is that same list object, so variables the count steps
        // add or remove also show in Results and thus in allVars below. When Root has no entry,
        // results is a fresh empty list that the steps may still fill.
        ProcessBooleanMethodsIndicatingCount(Root, results);

        // Runs after the Any/Contains step, so a reference variable that step appended can be
        // found here and given the count.
        SubstituteCountVariables(Model, results);

        //Handling global disposable vars
        UpdateDisposedState(results);

        //processing relations between variables
        allVars = [];
        // allVars takes non-constant variables from every node's results, not only Root's, so
        // relation handling can find dependent variables that the root list lacks.
        foreach (var r in Results.Values)
        {
            foreach (var v in r)
            {
                // Skip constants.
                if (!v.GetIsConstant())
                {
                    allVars.Add(v);
                }
            }
        }

        var vars = new List<IVirtualVariable>();
        foreach (var variable in results)
        {
            // Skip constants.
            if (!variable.GetIsConstant())
            {
                vars.Add(variable);
            }
        }

        var processedVars = ProcessSpecialBooleanCase(Root, vars, true);

        var appliedRelations = new List<IVirtualVariable>();

        // Relation results are gathered in a separate list and appended after the loop, because
        // adding to processedVars while enumerating it would make the foreach throw.
        foreach (var variable in processedVars)
        {
            appliedRelations.AddRange(ApplyVariableRelations(variable, allVars, processedVars));
        }

        processedVars.AddRange(appliedRelations);

        // Runs last so that variables added by relations also take part in the common-target
        // grouping.
        ApplyRelationOfRefs(processedVars);
        return processedVars;
    }


    /// <summary>
    /// Groups variables whose value carries a RelationOfRefsAnnotation by that annotation's target
    /// node. It then gives each group's annotation the AND of all the group's values and lets the
    /// annotation update dependent variables in results.
    /// </summary>
    private void ApplyRelationOfRefs(List<IVirtualVariable> results)
    {
        var targetVariables = new Dictionary<SyntaxNode, List<IVirtualVariable>>();

        foreach (var variable in results)
        {
            // Values without the annotation give a null target node through the null-conditional
            // chain, and those variables are left out of every group.
            var originAnnotation = variable.GetValue().FindAnnotation(OriginType.RelationOfRefsAnnotation) as RelationOfRefsAnnotation;
            var targetNode = originAnnotation?.TargetVariable.GetNode();
            if (targetNode is not null)
            {
                // Keys are matched with AreNodesEqual rather than dictionary equality, since
                // separate syntax nodes can refer to the same target; the first node seen becomes
                // the key.
                var existingNode = targetVariables.Keys.FirstOrDefault(n => VirtualValuesUtils.AreNodesEqual(Model, n, targetNode));
                if (existingNode is null)
                {
                    targetVariables.Add(targetNode, []);
                    existingNode = targetNode;
                }
                targetVariables[existingNode].Add(variable);
            }
        }

        //relation between variables with the same target variable, set common state
        foreach (var variables in targetVariables.Values)
        {
            // Each group has at least one member and every member carries the annotation, so First
            // and the null-forgiving access below hold. Only the first member's annotation
            // receives the common value.
            var commonRelationAnnotation = variables.First().GetValue().FindAnnotation(OriginType.RelationOfRefsAnnotation) as RelationOfRefsAnnotation;
            IVirtualValue? commonValue = null;

            foreach (var variable in variables)
            {
                // For members with values v1, v2 and v3, the common value is v1 AND v2 AND v3,
                // folded left to right.
                commonValue = commonValue is null ? variable.GetValue() : commonValue.AndOperator(variable.GetValue());
            }

            commonRelationAnnotation!.SetCommonValue(commonValue!);

            commonRelationAnnotation.UpdateDependentVariablesIn(results, Model, Root);
        }
    }

    /// <summary>
    /// A condition that asserts a property which is true only while its owner is not disposed
    /// (MemoryStream.CanRead ...) tells that the owner is not disposed on this branch: its value
    /// is marked NotDisposed. Works on a snapshot array because the marking changes the state.
    /// </summary>
    private void UpdateDisposedState(List<IVirtualVariable> variables)
    {
        //Handling global disposable vars
        foreach (var variable in variables.OfType<BooleanVariable>().ToArray())
        {
            // Only non-negated property accesses are handled, such as x.CanRead on the branch
            // where it is asserted.
            if (variable.Node is MemberAccessExpressionSyntax isDisposedNode &&
                !IsNegated(isDisposedNode) &&
                Model.TryGetSymbol(isDisposedNode, out IPropertySymbol? propSymbol))
            {
                var ownerAnnotation = Model.GetPropertyAnnotation(propSymbol);
                HandleMemberAccessExpressionCallerPossiblyNotDisposed(isDisposedNode, ownerAnnotation);
            }
        }
    }

    /// <summary>
    /// Processes methods that indicate a count, such as Any and Contains.
    /// Adds variables for meaningful <see cref="VirtualCount"/> checks, e.g. <c>Count != 0</c>, which would otherwise be ommited.
    /// </summary>
    /// <param name="expression"></param>
    /// <param name="variables"></param>
    private void ProcessBooleanMethodsIndicatingCount(ExpressionSyntax expression, List<IVirtualVariable> variables)
    {
        // A bare call keeps its node; otherwise parentheses and prefix unary operators are
        // stripped, so !(list.Any()) reaches list.Any(), and the negation is read back through
        // IsNegated on the call.
        if (expression is not InvocationExpressionSyntax)
        {
            expression = expression.SkipParenthesizeAndPrefixUnary();
        }

        if (expression is InvocationExpressionSyntax invocation)
        {
            ProcessBooleanMethodsIndicatingCount(invocation, variables, IsNegated(invocation));
        }
    }

    /// <summary>
    /// Adds count facts implied by Any or Contains on a list, string or enumerable receiver. A
    /// matched or fresh ReferenceVariable for the receiver gets its Count fixed to 0 or with 0
    /// excluded. It is appended to variables only when no existing one was matched.
    /// </summary>
    private void ProcessBooleanMethodsIndicatingCount(InvocationExpressionSyntax invocation, List<IVirtualVariable> variables, bool isNegated)
    {
        var caller = invocation.GetCaller();

        if (caller is null)
        {
            return;
        }

        // helper to get or create count variable
        ReferenceVariable GetOrCreateCountVariable(out bool found)
        {
            ReferenceVariable? callerVar = null;

            // found is true only when the receiver can carry a value and a matching
            // ReferenceVariable exists, first among the current variables, then in Container. The
            // assignments inside the pattern keep the match in callerVar. A match from Container
            // is returned itself and, being found, is not appended.
            found = VirtualValuesUtils.ExpressionCanBeValuable(caller) && (
                (VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(Model, variables.OfType<ReferenceVariable>(), caller) is { } variable && (callerVar = variable) is not null) ||
                Container.ReferenceVariables.FirstOrDefault(rv => VirtualValuesUtils.AreNodesEqual(Model, rv.GetNode(), caller)) is { } reference && (callerVar = reference) is not null
            );

            if (callerVar is null)
            {
                // A fresh variable starts as Set, so its count can be constrained.
                callerVar = new ReferenceVariable(caller, caller.GetOwner(Model), new ReferenceVirtualValue(VirtualState.Set, NullState.Unknown));
            }

            return callerVar;
        };
        var typeSymbol = Model.GetTypeSymbol(caller);

        // Receivers of any other type get no count facts.
        if (
            !VirtualValuesCountHelper.IsIList(Model, typeSymbol) &&
            !VirtualValuesCountHelper.IsString(typeSymbol) &&
            !VirtualValuesCountHelper.IsIEnumerable(Model, typeSymbol)
        )
        {
            return;
        }

        var symbol = Model.GetSymbol(invocation);

        if (symbol is null)
        {
            return;
        }

        if (symbol.Name == "Any")
        {
            var callerVar = GetOrCreateCountVariable(out var found);
            // no params
            var isParameterless = invocation.ArgumentList.Arguments.Count == 0;

            // Without arguments, Any answers exactly whether the sequence is empty: !list.Any() on
            // its branch fixes Count to 0, and list.Any() excludes 0.
            if (isParameterless)
            {
                if (isNegated)
                {
                    callerVar.Value.Count.SetConstant(0, GetContractExpression());
                }
                else
                {
                    callerVar.Value.Count.ExcludeConstant(0, GetContractExpression());
                }

                if (!found)
                {
                    variables.Add(callerVar);
                }
            }
            else
            {
                // With a predicate, only a true result says something: some element matched, so
                // Count is not 0. A false result allows both an empty and a non-empty sequence, so
                // nothing is recorded or added.
                if (!isNegated)
                {
                    callerVar.Value.Count.ExcludeConstant(0, GetContractExpression());
                    if (!found)
                    {
                        variables.Add(callerVar);
                    }
                }
            }

            return;
        }

        if (symbol.Name == "Contains")
        {
            var callerVar = GetOrCreateCountVariable(out var found);
            {
                // A true Contains is taken as proof of a non-empty receiver, so 0 is excluded; a
                // false one says nothing about the count.
                if (!isNegated)
                {
                    callerVar.Value.Count.ExcludeConstant(0, GetContractExpression());
                    if (!found)
                    {
                        variables.Add(callerVar);
                    }
                }
            }
            return;
        }
    }

    /// <summary>
    /// Substitutes expression variables that correspond to a special count case with count variables, e.g. Count != 0 -> Count variable where count can be 0 or not 0
    /// </summary>
    private void SubstituteCountVariables(SemanticModelAdapter model, List<IVirtualVariable> variables)
    {
        // Each IntegerVariable that the helper matches as a count check on a reference-typed or
        // nullable owner is replaced by the owner's ReferenceVariable, which carries the integer
        // value as its Count. For example, in a condition on list.Count, the constraint held for
        // the count moves onto list's variable.
        for (var i = 0; i < variables.Count; i++)
        {
            //replace integer variables that correspond to count with reference variable
            if (variables[i] is IntegerVariable { Node: var integerVariableNode, Value: var integerVariableValue } &&
                VirtualValuesCountHelper.IsSpecialCountCase(model, integerVariableNode, out var reference) &&
                model.GetTypeSymbol(reference).IsReferenceTypeOrNullable()
            )
            {
                // Lookup order is this same list, then the first ReferenceVariable in Results for
                // the owner node, then Container, and finally a new variable. Ones taken from
                // Results or Container are cloned before being added here. If Results has the
                // owner key but no ReferenceVariable under it, Container is not consulted and a
                // new variable is made.
                var referenceVariable = VirtualValuesUtils.FindVirtualVariable(model, variables, reference) as ReferenceVariable;

                if (referenceVariable is null)
                {
                    // try find existing reference variable in other result containers
                    referenceVariable = Results.ContainsKey(reference) ?
                        Results[reference].OfType<ReferenceVariable>().FirstOrDefault()?.Clone() :
                        VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(model, Container.ReferenceVariables, reference)?.Clone();

                    // else create a new variable
                    referenceVariable ??= new ReferenceVariable(reference, VirtualValuesUtils.GetOwner(reference), new ReferenceVirtualValue());
                    // The appended variable is a ReferenceVariable, so later iterations of this
                    // loop never match it as a count.
                    variables.Add(referenceVariable);
                }
                    
                referenceVariable.Value.Count.CopyFrom(integerVariableValue);

                // i is stepped back after RemoveAt so that the element sliding into slot i is not
                // skipped.
                variables.RemoveAt(i--);
            }
        }
    }
    /// <summary>
    /// Applies relation between conditional expressions if its necessary.
    /// </summary>
    private IEnumerable<IVirtualVariable> ApplyVariableRelations(IVirtualVariable variable, List<IVirtualVariable> allVars, List<IVirtualVariable> results)
    {
        // Only Set values drive relations. Relation annotations come from the value itself, or
        // from its Parent when the value has none. Each relevant annotation names a dependent
        // variable whose annotated value is ANDed into that variable's current value.
        var result = new List<IVirtualVariable>();

        if (variable.GetValue().State != VirtualState.Set)
        {
            return result;
        }

        IEnumerable<IRelationAnnotation> annotations = variable.GetValue().Annotations.OfType<IRelationAnnotation>();

        if (!annotations.Any() && variable.GetValue().Parent is not null)
        {
            annotations = variable.GetValue().Parent!.Annotations.OfType<IRelationAnnotation>();
        }

        foreach (var annotation in annotations)
        {
            // Get relation annotation, if its relevant to a changed variable and updates it
            if (annotation.IsRelevantVariableForRelation(Model, variable))
            {
                var dependentVariable = annotation.DependentVariable;

                var existingDependent = VirtualValuesUtils.FindVirtualVariable(Model, results, dependentVariable);

                // A dependent missing from results is looked up in allVars, then in Container, and
                // only a match carrying this same annotation is used. That match is cloned with a
                // default value and given the AND, and the clone is returned for the caller to
                // append.
                if (existingDependent is null)
                {
                    var correspondingVar = VirtualValuesUtils.FindVirtualVariable(Model, allVars, dependentVariable) ??
                        VirtualValuesUtils.FindVirtualVariable<IVirtualVariable>(Model, Container.ReferenceVariables, dependentVariable);

                    if (correspondingVar is not null && correspondingVar.GetValue().Annotations.OfType<IRelationAnnotation>().Contains(annotation))
                    {
                        var clone = correspondingVar.CloneWithDefaultValue();
                        clone.ReplaceValue(correspondingVar.GetValue().AndOperator(dependentVariable.GetValue()));
                        result.Add(clone);
                    }
                }
                else if (existingDependent.GetValue().Annotations.OfType<IRelationAnnotation>().Contains(annotation))
                {
                    // A dependent already in results is narrowed directly instead, again only when
                    // it carries this annotation.
                    existingDependent.ReplaceValue(existingDependent.GetValue().AndOperator(dependentVariable.GetValue()));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Finds the variable of type T for StopNode after evaluating the true branch, or returns null.
    /// Conditions with more than 1000 expression nodes, Root included, are not evaluated at all.
    /// StopNode is used with the null-forgiving operator, so it must be set before this call.
    /// </summary>
    public T? GetStopNodeVariable<T>(Action<T, T> andMerger, Action<T, T> orMerger)
        where T : class, IVirtualVariable
    {
        T? stopNodeVariable = null;
        if(Root.DescendantNodesAndSelf().
            CountOfTypeGreaterThan<ExpressionSyntax>(1000))
        {
            return stopNodeVariable;
        }
        Evaluate(true);
        
        // Duplicates i.e. both are equal
        List<T> uniqueVariables = new (StopNodeVariables.Count);
        // Entries in StopNodeVariables that match one already kept are folded into it with
        // andMerger, called as (duplicate, kept). Only the kept object can be returned, so for the
        // merge to show in the result the merger must update its second argument.
        foreach (var vars in StopNodeVariables.Values)
            foreach (var valuable in vars)
            {
                T? variable = valuable as T;
                if(variable is not null)
                {
                    var existingVar = VirtualValuesUtils.FindVirtualVariable(Model, uniqueVariables, variable);
                    if(existingVar is not null)
                    {
                        // different only by value
                        andMerger(variable, existingVar);
                        continue;
                    }

                    uniqueVariables.Add(variable);

                }
            }
        // find our specific variable
        foreach (var uniqueVariable in uniqueVariables)
        {
            if (VirtualValuesUtils.AreNodesEqual(Model, uniqueVariable.GetNode(), StopNode!))
            {
                stopNodeVariable = uniqueVariable;
                break;
            }
        }
        // We still didnt find our variable => it may be single one
        if (stopNodeVariable is null && Results.TryGetValue(StopNode!, out var resultList))
        {
            // This is the fallback when no deduplicated variable sits on StopNode. The first T in
            // StopNode's own results is chosen, and each further one is passed to orMerger as
            // (other, chosen), so here too the chosen one must receive the merge. With no results
            // for StopNode, null is returned.
            var localResults = resultList
                .OfType<T>()
                .ToList();
            if (localResults.Any())
            {
                // Set first found if other conditions failed, needed for cases when we have "return condition;"
                stopNodeVariable = localResults.First();

            }
            // sync values for multiple variables
            for (int i = 1; i < localResults.Count; ++i)
            {
                orMerger(localResults[i], stopNodeVariable!);
            }
        }

        return stopNodeVariable;
    }

    /// <summary>
    /// Set for each class-related expression last access node in whenTrue and whenFalse virtual values containers.
    /// </summary>
    /// <param name="whenTrueContainer"></param> container with whenTrue virtual values.
    /// <param name="whenFalseContainer"></param> container with whenFalse virtual values.
    private void SetLastAccessNode(VirtualValuesContainer whenTrueContainer, VirtualValuesContainer whenFalseContainer, bool analyzeFullExpression)
    {
        // Member[.Member]
        foreach (var node in Root.DescendantNodesAndSelf().OfType<MemberAccessExpressionSyntax>())
        {
            // Every member access and element access in Root, Root included, goes to the helper
            // for both containers with the same analyzeFullExpression flag and cancellation token.
            // All member accesses are handled before any element access.
            VirtualValuesUtils.SetLastAccessNode(Model, node, whenTrueContainer, analyzeFullExpression, _cancellationToken);
            VirtualValuesUtils.SetLastAccessNode(Model, node, whenFalseContainer, analyzeFullExpression, _cancellationToken);
        }
        // Member[Element]
        foreach (var node in Root.DescendantNodesAndSelf().OfType<ElementAccessExpressionSyntax>())
        {
            VirtualValuesUtils.SetLastAccessNode(Model, node, whenTrueContainer, analyzeFullExpression, _cancellationToken);
            VirtualValuesUtils.SetLastAccessNode(Model, node, whenFalseContainer, analyzeFullExpression, _cancellationToken);
        }
    }
    /// <summary>
    /// Set for each binary expression last null check node in whenTrue and whenFalse virtual values containers.
    /// </summary>
    /// <param name="whenTrueContainer"></param> container with whenTrue virtual values.
    /// <param name="whenFalseContainer"></param> container with whenFalse virtual values.
    private void SetLastNullCheck(VirtualValuesContainer whenTrueContainer, VirtualValuesContainer whenFalseContainer)
    {
        foreach (var node in Root.DescendantNodesAndSelf().OfType<BinaryExpressionSyntax>())
        {
            // Binary expressions go through the overload taking a bool, passed as false, while
            // invocations and member accesses use the one taking the cancellation token. Each kind
            // is applied to both containers in the same way.
            VirtualValuesUtils.SetLastNullCheck(Model, node, whenTrueContainer, false);
            VirtualValuesUtils.SetLastNullCheck(Model, node, whenFalseContainer, false);
        }
        // Member(Arguments)
        foreach (var node in Root.DescendantNodesAndSelf().OfType<InvocationExpressionSyntax>())
        {
            VirtualValuesUtils.SetLastNullCheck(Model, node, whenTrueContainer, _cancellationToken);
            VirtualValuesUtils.SetLastNullCheck(Model, node, whenFalseContainer, _cancellationToken);
        }
        // Member[.Member]
        foreach (var node in Root.DescendantNodesAndSelf().OfType<MemberAccessExpressionSyntax>())
        {
            VirtualValuesUtils.SetLastNullCheck(Model, node, whenTrueContainer, _cancellationToken);
            VirtualValuesUtils.SetLastNullCheck(Model, node, whenFalseContainer, _cancellationToken);
        }

    }
    /// <summary>
    /// Set variables where we cannot reach its owner since expression is False/True case as not null.
    /// </summary>
    private void SetOwnersNotNull(ListEnumerable<ReferenceVariable> whenTrueVars, ListEnumerable<ReferenceVariable> whenFalseVars, bool considerAsAssignments = false)
    {
        // OwnersNotNullCollector selects nodes under Root; only the member and element accesses
        // among them are used below.
        var collector = new OwnersNotNullCollector(Model, Root);
        var OwnersNotNull = collector.Collect();
        var memberAccessNodes = OwnersNotNull.OfType<MemberAccessExpressionSyntax>().ToList();
        var elementAccessNodes = OwnersNotNull.OfType<ElementAccessExpressionSyntax>().ToList();

        var containsOrExpression = Root.DescendantNodesAndSelf().Where(item => item.IsKind(SyntaxKind.LogicalOrExpression)).Any();
        var containsAndExpression = Root.DescendantNodesAndSelf().Where(item => item.IsKind(SyntaxKind.LogicalAndExpression)).Any();

        var containsNegation = Root.DescendantNodesAndSelf().Where(item => item.IsKind(SyntaxKind.LogicalNotExpression)).Any();


        // Without any || or ! in Root, the condition can only be true after each operand ran, as
        // in a.X > 0 && b.Y > 0. So the collected accesses get the pass with true for the true
        // branch; a single || or ! anywhere skips this.
        if (!containsOrExpression && !containsNegation)
        {
            foreach (var memberAccess in memberAccessNodes)
            {
                VirtualValuesUtils.SetOwnersNotNull(Model, whenTrueVars, memberAccess, true, considerAsAssignments);
            }
            foreach (var memberAccess in elementAccessNodes)
            {
                VirtualValuesUtils.SetOwnersNotNull(Model, whenTrueVars, memberAccess, true, considerAsAssignments);
            }
        }
        // In the same way, without any && or !, the condition can only be false after each operand
        // ran, as when a.X > 0 || b.Y > 0 is false. So the false branch gets the pass with true.
        if (!containsAndExpression && !containsNegation)
        {
            foreach (var memberAccess in memberAccessNodes)
            {
                VirtualValuesUtils.SetOwnersNotNull(Model, whenFalseVars, memberAccess, true, considerAsAssignments);
            }
            foreach (var memberAccess in elementAccessNodes)
            {
                VirtualValuesUtils.SetOwnersNotNull(Model, whenFalseVars, memberAccess, true, considerAsAssignments);
            }
        }

        // The pass with false runs for every collected access on both branches, whatever operators
        // the condition holds.
        foreach (var memberAccess in memberAccessNodes)
        {
            VirtualValuesUtils.SetOwnersNotNull(Model, whenTrueVars, memberAccess, false, considerAsAssignments);
            VirtualValuesUtils.SetOwnersNotNull(Model, whenFalseVars, memberAccess, false, considerAsAssignments);
        }
        foreach (var memberAccess in elementAccessNodes)
        {
            VirtualValuesUtils.SetOwnersNotNull(Model, whenTrueVars, memberAccess, false, considerAsAssignments);
            VirtualValuesUtils.SetOwnersNotNull(Model, whenFalseVars, memberAccess, false, considerAsAssignments);
        }
    }

    /// <summary>
    /// Merges virtual values <see cref="VirtualValuesContainer"/> with condition variables.
    /// </summary>
    private void MergeContainerWithConditionVariables(VirtualValuesContainer to, List<IVirtualVariable> from)
    {
        // Filter results, e.g. there could be situations when condition creates variables that normally don't exist in certain language construction.
        foreach (var variable in from)
        {
            // A dummy variable (a call's result and the like) holds no value to merge or keep.
            if (variable is DummyVariable)
                continue;

            // An existing container variable is narrowed: its value becomes the condition value
            // ANDed with its own, and Assigned is taken from the condition variable.
            var containerVariable = VirtualValuesUtils.FindVirtualVariable(Model, to, variable);
            if (containerVariable is not null)
            {
                var refVariable = containerVariable as ReferenceVariable;
                // The last access and null-check nodes are read before CopyFrom and written back
                // after it, so the copy does not decide them. When the condition assigned the
                // variable, both are reset to null.
                var lastAccessNode = refVariable?.Value.LastAccessNode;
                var lastNullCheck = refVariable?.Value.LastNullCheck;

                containerVariable.GetValue().CopyFrom(variable.GetValue().AndOperator(containerVariable.GetValue()));
                containerVariable.GetValue().Assigned = variable.GetValue().Assigned;

                if (refVariable is not null)
                {
                    refVariable.Value.LastAccessNode = variable.GetValue().Assigned ? null : lastAccessNode;
                    refVariable.Value.LastNullCheck = variable.GetValue().Assigned ? null : lastNullCheck;
                }
            }
            else
            {
                // A variable unknown to the container is added as a clone, not as the condition's
                // own object.
                containerVariable = variable.Clone();
                to.Add(containerVariable);
            }
        }

        // SyncMemberValues runs once, after all variables are merged, not once per variable.
        to.SyncMemberValues(Model);
    }
}
