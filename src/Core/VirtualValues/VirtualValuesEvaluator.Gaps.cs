using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public partial class VirtualValuesEvaluator
{
    /// <summary>
    /// A call that cannot be followed may change what it can reach (the object it is called on,
    /// its ref and out arguments): the values of those variables become unknown.
    /// </summary>
    private void SetAllCurrentValuesUnknown(SyntaxNode node)
    {
        VirtualValuesUtils.ResetChangedVariables(Model, node, Container);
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
            else if (rightVariable != null)
            {
                result.Add(VirtualValuesUtils.GetVariableForValue(leftVariable.GetValue().OrOperator(rightVariable.GetValue()), node));
            }
        }

        return result;
    }

    /// <summary>
    /// The value one side of an equality has where the equality holds: null when the other side
    /// is null, not null when the other side is not null, else its value as it is.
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
}
