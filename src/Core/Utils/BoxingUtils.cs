using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;

namespace BelraVex.ObmeRix.Core.Utils;

/// <summary>
/// Finds the places where a value of a value type is boxed although the code could avoid it:
/// a value passed to a parameter of a reference type (object, an interface, System.ValueType or
/// System.Enum) and a value assigned to such a target or added to a string.
/// </summary>
public static class BoxingUtils
{
    /// <summary>
    /// The arguments of the call or object creation whose value is boxed when it is passed, with
    /// the type of the value.
    /// </summary>
    public static IEnumerable<(ExpressionSyntax argExpr, ITypeSymbol argType)> EnumerateArgumentsWhereOptimizableBoxingIsPerformed(
        ExpressionSyntax call, IMethodSymbol? method, SemanticModelAdapter model)
    {
        var arguments = call switch
        {
            InvocationExpressionSyntax invocation => invocation.ArgumentList.Arguments,
            BaseObjectCreationExpressionSyntax creation when creation.ArgumentList != null => creation.ArgumentList.Arguments,
            _ => default
        };

        if (method is null || arguments.Count == 0)
            yield break;

        for (int i = 0; i < arguments.Count; i++)
        {
            var argument = arguments[i];
            // ref and out arguments are passed by reference and never boxed.
            if (!argument.RefKindKeyword.IsKind(SyntaxKind.None))
                continue;

            var parameterType = GetParameterType(method, argument, i);
            var argumentType = model.GetTypeSymbol(argument.Expression);

            if (IsBoxingConversion(argumentType, parameterType))
                yield return (argument.Expression, argumentType!);
        }
    }

    /// <summary>
    /// True when the assignment boxes its right side: a value-type value assigned to a target of
    /// a boxing reference type, or added to a string with "+=".
    /// </summary>
    public static bool IsOptimizableBoxingPerformedOnAssignment(AssignmentExpressionSyntax assignment, ITypeSymbol? leftType, ITypeSymbol? rightType, SemanticModelAdapter model)
    {
        if (assignment.IsKind(SyntaxKind.AddAssignmentExpression))
        {
            return leftType?.SpecialType == SpecialType.System_String
                && rightType is { IsValueType: true }
                && !IsNullable(rightType);
        }

        return assignment.IsKind(SyntaxKind.SimpleAssignmentExpression) && IsBoxingConversion(rightType, leftType);
    }

    private static ITypeSymbol? GetParameterType(IMethodSymbol method, ArgumentSyntax argument, int index)
    {
        IParameterSymbol? parameter = null;
        if (argument.NameColon != null)
        {
            foreach (var p in method.Parameters)
            {
                if (p.Name == argument.NameColon.Name.Identifier.ValueText)
                    parameter = p;
            }
        }
        else if (index < method.Parameters.Length)
        {
            parameter = method.Parameters[index];
        }
        else if (method.Parameters.Length > 0 && method.Parameters[^1].IsParams)
        {
            parameter = method.Parameters[^1];
        }

        if (parameter is null)
            return null;

        // A value given in the expanded form of a params array goes to the element type.
        if (parameter.IsParams && parameter.Type is IArrayTypeSymbol array)
            return array.ElementType;

        return parameter.Type;
    }

    private static bool IsBoxingConversion(ITypeSymbol? from, ITypeSymbol? to)
    {
        if (from is null || to is null || !from.IsValueType || from.TypeKind == TypeKind.TypeParameter || IsNullable(from))
            return false;

        return to.SpecialType is SpecialType.System_Object or SpecialType.System_ValueType or SpecialType.System_Enum
            || to.TypeKind == TypeKind.Interface;
    }

    private static bool IsNullable(ITypeSymbol type) => type.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T;
}
