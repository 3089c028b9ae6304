using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public partial class VirtualValuesEvaluator
{
    /// <summary>
    /// A call that cannot be followed may change what it can reach (the object it is called on,
    /// its ref and out arguments): its result is an unknown value of its type, so an && or || it
    /// is an operand of still narrows by its other operand. The container is the live state
    /// of the code, which a rule's read of a value at the call must not change: the processor
    /// makes the values the call reaches unknown after it (AfterProcessInvocation), as the
    /// branch containers of a condition are after the condition.
    /// </summary>
    private void SetAllCurrentValuesUnknown(SyntaxNode node)
    {
        if (node is InvocationExpressionSyntax && !Results.ContainsKey(node) && node.CreateVariablesForNode(Model) is { Count: > 0 } unknown)
            Results.Add(node, unknown);
    }

    /// <summary>
    /// The values of a ?? b: the left value where it is not null, joined with the right value
    /// for the case that the left one is null. A left side known to be null gives the right
    /// value alone.
    /// </summary>
    private List<IVirtualVariable> GetCoalesceOperationVariables(ExpressionSyntax node, ExpressionSyntax left, List<IVirtualVariable> leftVariables,
        ExpressionSyntax right, List<IVirtualVariable> rightVariables)
    {
        var result = new List<IVirtualVariable>();
        foreach (var leftVariable in leftVariables ?? new List<IVirtualVariable>())
        {
            var rightVariable = rightVariables?.FirstOrDefault(r => r.GetType() == leftVariable.GetType());
            if (leftVariable is ReferenceVariable leftReference)
            {
                ReferenceVirtualValue value;
                if (leftReference.Value.IsNull == true)
                {
                    value = (rightVariable as ReferenceVariable)?.Value.Clone() ?? new ReferenceVirtualValue();
                }
                else
                {
                    var leftNotNull = leftReference.Value.Clone();
                    leftNotNull.ExcludeConstant(node, ContractType.Expression);
                    value = rightVariable is ReferenceVariable rightReference ? leftNotNull | rightReference.Value : leftNotNull;
                }

                result.Add(new ReferenceVariable(node, null, value));
            }
            // Placeholders of values the engine does not model cannot be OR-ed.
            else if (rightVariable != null && leftVariable is not DummyVariable)
            {
                result.Add(VirtualValuesUtils.GetVariableForValue(leftVariable.GetValue().OrOperator(rightVariable.GetValue()), node));
            }
        }

        return result;
    }

    /// <summary>
    /// The value one side of an equality has where the equality holds: null when the other side
    /// is null, not null when the other side is not null or of a non-nullable value type, else its
    /// value as it is.
    /// </summary>
    private void GetReferenceValueForEqualExpression(ReferenceVariable variable, bool isComplex, bool isOtherComplex,
        ExpressionSyntax node, ExpressionSyntax otherNode, IVirtualVariable otherVariable, out ReferenceVirtualValue value)
    {
        value = null;
        if (variable == null)
        {
            return;
        }

        value = variable.Value.Clone();
        if (otherVariable is not ReferenceVariable other)
        {
            // A value of a non-nullable value type (x?.B == true) is never null, so neither is this side.
            HandleBinaryOperatorWithNullableMemberAndAnotherOperand(variable, isComplex, isOtherComplex, node, otherNode,
                otherVariable, out var narrowed);
            value = narrowed ?? value;
            return;
        }

        if (other.Value.IsNull == true)
        {
            var nullValue = new ReferenceVirtualValue(true, GetContractExpression(null), ContractType.Expression, variable.Value.Annotations);
            nullValue.Count.CopyFrom(variable.Value.Count);
            value = nullValue;
        }
        else if (other.Value.IsNull == false)
        {
            value.ExcludeConstant(GetContractExpression(null), ContractType.Expression);
        }
    }

    /// <summary>
    /// The value of the first side after the comparison; isFirstNull tells that the comparison
    /// made it null (so it gets no not-null contract).
    /// </summary>
    private ReferenceVirtualValue GetValueVariable(ReferenceVariable first, ReferenceVariable second, ReferenceVirtualValue value,
        SyntaxKind kind, out bool isFirstNull)
    {
        isFirstNull = value?.IsNull == true;
        return value;
    }

    /// <summary>
    /// The taint of the first argument of the call (passed by value) whose value is tainted: a
    /// method annotated to move taint into its ref or out arguments moves this one.
    /// </summary>
    private bool TryGetTaintAnnotationFromParameter(InvocationExpressionSyntax node, Analyzer.Core.Annotations.CSharpMethodAnnotation methodAnnotation,
        out VariableAnnotation<OriginType> taintAnnotation)
    {
        foreach (var argument in node.ArgumentList.Arguments)
        {
            if (argument.RefKindKeyword.IsKindEqual(SyntaxKind.RefKeyword, SyntaxKind.OutKeyword)
                || !Results.TryGetValue(argument.Expression, out var variables))
            {
                continue;
            }

            foreach (var variable in variables)
            {
                if (variable.GetValue().Annotations.OfType<TaintAnnotation>().FirstOrDefault() is { } taint)
                {
                    taintAnnotation = taint;
                    return true;
                }
            }
        }

        taintAnnotation = null;
        return false;
    }

    /// <summary>
    /// A new variable for a ref or out argument that receives taint: a reference or an integer
    /// one, as the type of the argument asks, carrying a copy of the taint.
    /// </summary>
    private bool TryCreateRefOrOutVariable(ExpressionSyntax argument, ITypeSymbol type, VariableAnnotation<OriginType> taintAnnotation,
        out IVirtualVariable newVariable)
    {
        newVariable = null;
        if (type is null)
        {
            return false;
        }

        if (type.GetSpecialType().IsIntegerType())
        {
            var value = new IntegerVirtualValue(type.GetSpecialType());
            value.AppendAnnotations(new[] { taintAnnotation.Copy() });
            newVariable = new IntegerVariable(argument, VirtualValuesUtils.GetOwner(argument), value);
            return true;
        }

        if (type.IsReferenceTypeOrNullable())
        {
            var value = new ReferenceVirtualValue();
            value.AppendAnnotations(new[] { taintAnnotation.Copy() });
            newVariable = new ReferenceVariable(argument, VirtualValuesUtils.GetOwner(argument), value);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The outermost call around the awaited expression being evaluated (past parentheses and
    /// awaits), and the awaited expression itself.
    /// </summary>
    private SyntaxNode _rootCallExpression;

    private ExpressionSyntax _rootCallExpressionCaller;

    private void AddCallInfoForRootCallSyntax(SyntaxNode rootCall, ExpressionSyntax caller)
    {
        _rootCallExpression = rootCall;
        _rootCallExpressionCaller = caller;
    }

    /// <summary>
    /// The values of T of a ?? b, given the variables of both sides: each left one joined with
    /// the right one of the same kind.
    /// </summary>
    private IEnumerable<T> GetCoalesceOpResults<T>(List<IVirtualVariable> leftVariables, List<IVirtualVariable> rightVariables)
        where T : class, IVirtualVariable
    {
        foreach (var left in leftVariables.OfType<T>())
        {
            var right = rightVariables?.OfType<T>().FirstOrDefault();
            yield return right is null
                ? left
                : (T)VirtualValuesUtils.GetVariableForValue(left.GetValue().OrOperator(right.GetValue()), left.GetNode());
        }
    }

    /// <summary>
    /// The annotations of the values of an expression, as the walk has found them.
    /// </summary>
    private IEnumerable<IVariableAnnotation> GetObjectOrigins(ExpressionSyntax expression)
        => Results.TryGetValue(expression, out var variables)
            ? variables.SelectMany(variable => variable.GetValue().Annotations).ToList()
            : Enumerable.Empty<IVariableAnnotation>();

    /// <summary>
    /// The annotations of the object that a member binding (the .M of x?.M(argument)) is reached
    /// through; null when there is no binding or the object has no values yet.
    /// </summary>
    private IEnumerable<IVariableAnnotation> GetVirtualValuesFromMemberAccessExpression(MemberBindingExpressionSyntax binding, ExpressionSyntax argument)
    {
        var receiver = binding?.GetExpression();
        return receiver != null && Results.ContainsKey(receiver) ? GetObjectOrigins(receiver) : null;
    }

    /// <summary>
    /// The values that the call hands to the called method, one entry a parameter in order: the
    /// object of a reduced extension call first, the assigned value for a property that is
    /// written, then the arguments (with the name of a named argument). thisValue is the value of
    /// the object the call is made on, and thisType its type.
    /// </summary>
    private List<(List<IVirtualValue> virtualValues, IdentifierNameSyntax identifierNameSyntax, ExpressionSyntax referenceNode)> GetArgumentValuesForInvocation(
        SyntaxNode node, ArgumentListSyntax arguments, ISymbol symbol, bool isNodeOnRightOfAssignment,
        out MemberContainingValue thisValue, out ITypeSymbol thisType)
    {
        var result = new List<(List<IVirtualValue>, IdentifierNameSyntax, ExpressionSyntax)>();
        var caller = (node as ExpressionSyntax)?.GetCaller();
        thisValue = caller != null && Results.TryGetValue(caller, out var callerVariables)
            ? callerVariables.OfType<ReferenceVariable>().FirstOrDefault()?.Value
            : null;
        thisType = caller != null ? Model.GetTypeSymbol(caller) : null;

        if (symbol is IMethodSymbol { MethodKind: MethodKind.ReducedExtension } && caller != null)
        {
            result.Add((ValuesOf(caller), null, caller));
        }

        if (isNodeOnRightOfAssignment && node.ParentSkippingParenthesized() is AssignmentExpressionSyntax assignment)
        {
            result.Add((ValuesOf(assignment.Right), null, assignment.Right));
        }

        foreach (var argument in arguments?.Arguments ?? default)
        {
            result.Add((ValuesOf(argument.Expression), argument.NameColon?.Name, argument.Expression));
        }

        return result;

        List<IVirtualValue> ValuesOf(ExpressionSyntax expression)
            => Results.TryGetValue(expression, out var variables)
                ? variables.Select(variable => variable.GetValue()).ToList()
                : new List<IVirtualValue>();
    }

    /// <summary>
    /// The values the called method returns, as values of the node that receives them.
    /// </summary>
    private VirtualValuesContainer PrepareInvocationContainer(SyntaxNode parentNode, VirtualValuesContainer results)
        => new VirtualValuesContainer(results.Select(variable => VirtualValuesUtils.GetVariableForValue(variable.GetValue().Clone(), parentNode))
                                             .Where(variable => variable != null));

    /// <summary>
    /// The values the call returns become the results of the node that receives them.
    /// </summary>
    private void ProcessResultContainer(ExpressionSyntax expression, ISymbol symbol, SyntaxNode parentNode, List<IVirtualVariable> values)
    {
        if (values.Count > 0 && !Results.ContainsKey(parentNode))
        {
            Results.Add(parentNode, values);
        }
    }

    /// <summary>
    /// For a call that returns bool, relates its result to the variables passed to it: where the
    /// result is true (or false), each argument has the state its parameter had on the paths
    /// that return that value. The relation is kept on the call's bool value and on the
    /// argument's value.
    /// </summary>
    private void AddParamAndArgRelationIfNeccessary(ExpressionSyntax node, List<(SyntaxNode ParamNode, ExpressionSyntax ArgExpr)> parametersAndArguments,
        Dictionary<bool, VirtualValuesContainer> containersForUniqueReturnBoolValues)
    {
        if (containersForUniqueReturnBoolValues == null || !Results.TryGetValue(node, out var nodeVariables))
        {
            return;
        }

        var boolResult = nodeVariables.OfType<BooleanVariable>().FirstOrDefault();
        if (boolResult == null)
        {
            return;
        }

        foreach (var (returnValue, container) in containersForUniqueReturnBoolValues)
        {
            foreach (var (parameter, argument) in parametersAndArguments)
            {
                if (parameter == null || argument == null)
                {
                    continue;
                }

                var parameterVariable = container.FirstOrDefault(variable => variable.GetNode() == parameter && variable is ReferenceVariable);
                if (parameterVariable == null || !Results.TryGetValue(argument, out var argumentVariables)
                    || argumentVariables.OfType<ReferenceVariable>().FirstOrDefault() is not { } argumentVariable)
                {
                    continue;
                }

                var dependent = new ReferenceVariable(argumentVariable.Node, argumentVariable.Owner, ((ReferenceVariable)parameterVariable).Value.Clone());
                var relation = new BoolRelatedToVarAnnotation(returnValue, dependent, node);
                boolResult.Value.AppendAnnotations(new IVariableAnnotation[] { relation });
                argumentVariable.Value.AppendAnnotations(new IVariableAnnotation[] { relation });
            }
        }
    }

    /// <summary>
    /// The item of the invocation stack that stands for the method evaluated now (its top),
    /// and the declaration of that method.
    /// </summary>
    private void GetStackPostFixOfCurrnetDefinition(Stack<InvocationStackItem> stack, out InvocationStackItem currentDefinitionItem,
        out SyntaxNode currentDefinitionStartNode)
    {
        currentDefinitionItem = stack.FirstOrDefault();
        currentDefinitionStartNode = currentDefinitionItem?.InvokingMethod.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax();
    }

    /// <summary>
    /// A [NotNullWhen(value)] parameter: where the call returns value, its argument is not null.
    /// The relation is kept on the call's bool result.
    /// </summary>
    private void ProcessNotNullWhen(ExpressionSyntax argument, IParameterSymbol parameter)
    {
        var attribute = parameter?.GetAttributes().FirstOrDefault(a =>
            SymbolNameCache.GetCachedSymbolString(a.AttributeClass) == "System.Diagnostics.CodeAnalysis.NotNullWhenAttribute");
        if (attribute is null || attribute.ConstructorArguments.FirstOrDefault().Value is not bool returnValue)
        {
            return;
        }

        var invocation = argument.Ancestors().OfType<InvocationExpressionSyntax>().FirstOrDefault();
        if (invocation is null || !Results.TryGetValue(invocation, out var results)
            || results.OfType<BooleanVariable>().FirstOrDefault() is not { } boolResult)
        {
            return;
        }

        var notNull = new ReferenceVirtualValue(false, invocation, ContractType.Invocation);
        var dependent = new ReferenceVariable(argument, VirtualValuesUtils.GetOwner(argument), notNull);
        boolResult.Value.AppendAnnotations(new IVariableAnnotation[] { new BoolRelatedToVarAnnotation(returnValue, dependent, invocation) });
    }

    /// <summary>
    /// The parameter of the called method named parameterName and the values of the argument
    /// passed to it. No annotation group is made here.
    /// </summary>
    private void ProcessMappings(string parameterName, InvocationExpressionSyntax node, SemanticModelAdapter model,
        out IParameterSymbol parameterSymbol, out AnnotationsGroup annotationsGroup, out List<IVirtualValue> values)
    {
        parameterSymbol = null;
        annotationsGroup = null;
        values = null;
        if (!SyntaxNodeUtils.TryGetArgumentParametersMapping(model, node, node.ArgumentList, out var mappings, out _))
        {
            return;
        }

        foreach (var (parameter, argument) in mappings)
        {
            if (parameter?.Name != parameterName)
            {
                continue;
            }

            parameterSymbol = parameter;
            values = argument != null && Results.TryGetValue(argument, out var variables)
                ? variables.Select(variable => variable.GetValue()).ToList()
                : new List<IVirtualValue>();
            return;
        }
    }

    /// <summary>
    /// [return: NotNullIfNotNull(parameter)]: when the argument of that parameter is known not to
    /// be null, the call's result is not null either (isBreak tells that it was applied).
    /// </summary>
    private void ProcessNotNullIfNotNullMapping(IParameterSymbol parameter, ExpressionSyntax argument, AnnotationsGroup annotationsGroup,
        List<IVirtualValue> values, SemanticModelAdapter model, out bool isBreak)
    {
        isBreak = false;
        var references = values?.OfType<ReferenceVirtualValue>().ToList();
        if (references == null || references.Count == 0 || references.Any(value => value.IsNull != false))
        {
            return;
        }

        var invocation = argument?.Ancestors().OfType<InvocationExpressionSyntax>().FirstOrDefault();
        if (invocation == null || !Results.TryGetValue(invocation, out var results))
        {
            return;
        }

        foreach (var result in results.OfType<ReferenceVariable>())
        {
            result.Value.ExcludeConstant(invocation, ContractType.Invocation);
        }

        isBreak = true;
    }

    /// <summary>
    /// True when the variable was assigned again after the check that gave its value.
    /// </summary>
    private bool IsVariableChanged(IVirtualVariable variable)
        => variable.GetValue() is ReferenceVirtualValue reference ? reference.ReAssigned : variable.GetValue().Assigned;

    /// <summary>
    /// True when a change at changeSite undoes the value: an obvious change always does, any
    /// other one when it comes after the check that gave the value.
    /// </summary>
    private bool IsVariableChanged(IVirtualValue value, SyntaxReference changeSite, bool isObviousChange)
        => isObviousChange || value.ContractExpression != null && changeSite.Span.Start > value.ContractExpression.SpanStart;
}
