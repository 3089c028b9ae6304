/*
 * Reports calls to Enum.HasFlag whose single argument resolves to a different enum type than the
 * value the method is called on. Both sides are resolved by one helper. The helper removes
 * parentheses and casts or `as` conversions to System.Enum. For a class or struct, it uses the
 * enum type returned by an implicit conversion operator. If either side is still System.Enum,
 * object or a type parameter, no report is made, because the concrete enum cannot be compared. The
 * verbose message names both types by the last two segments of their full names.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Core.VirtualValues;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules;

/// <summary>
/// The class containing the implementation of the language_C# V3160 rule, level_High diagnostic rule.
/// </summary>
public class V3160CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule
{
    public string ErrorCode => "V3160";

    public uint Level => 1;

    public uint CWEId => 686;

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
    {
        if (node.Expression is not MemberAccessExpressionSyntax memberAccessExpression)
        {
            return;
        }

        if (node.ArgumentList.Arguments.Count != 1)
        {
            return;
        }

        var methodSymbol = model.GetSymbol(memberAccessExpression);

        // HasFlag is declared on System.Enum, so any call like `color.HasFlag(x)` on any enum
        // passes this check, while a user method named HasFlag on another type does not.
        if (methodSymbol?.ContainingType?.SpecialType != SpecialType.System_Enum ||
            !string.Equals(methodSymbol.Name, "HasFlag"))
        {
            return;
        }

        var argument = node.ArgumentList.Arguments[0];
        if (argument == null)
        {
            return;
        }

        var parameterExpression = argument.Expression;

        // For example, in `((Enum)color).HasFlag(Style.Bold)` the receiver resolves to the type of
        // `color`, not System.Enum, so the two concrete enums can be compared.
        var methodTypeSymbol = GetTypeSkippingParenthesizeAndBaseEnumCasts(model, memberAccessExpression.Expression);
        var parameterTypeSymbol = GetTypeSkippingParenthesizeAndBaseEnumCasts(model, parameterExpression);

        if (methodTypeSymbol == null ||
            parameterTypeSymbol == null)
        {
            return;
        }

        // These types carry no specific enum, so comparing them would flag calls that may be valid
        // at run time.
        if (methodTypeSymbol.SpecialType == SpecialType.System_Enum ||
            methodTypeSymbol.SpecialType == SpecialType.System_Object ||
            methodTypeSymbol.TypeKind == TypeKind.TypeParameter ||
            parameterTypeSymbol.SpecialType == SpecialType.System_Enum ||
            parameterTypeSymbol.SpecialType == SpecialType.System_Object ||
            parameterTypeSymbol.TypeKind == TypeKind.TypeParameter)
        {
            return;
        }

        // For example, `Color.Red.HasFlag(Style.Bold)` gives two different symbols and is
        // reported, while `Color.Red.HasFlag(Color.Blue)` is not.
        if (!methodTypeSymbol.EqualsSymbol(parameterTypeSymbol))
        {
            var message = AnalyzerResources.V3160Message;
            var messageVerbose = string.Format(
                AnalyzerResources.V3160MessageVerbose,
                GetTypeNameWithContainingNamespace(parameterTypeSymbol),
                GetTypeNameWithContainingNamespace(methodTypeSymbol));

            results.AppendError(this, node, message, messageVerbose, verbMsgFormatString: AnalyzerResources.V3160MessageVerbose);
        }
    }

    private ITypeSymbol? GetTypeSkippingParenthesizeAndBaseEnumCasts(SemanticModelAdapter model, ExpressionSyntax expression)
    {
        expression = expression.SkipParenthesize();

        var type = model.GetTypeSymbol(expression);
        if (type == null)
        {
            return null;
        }

        // A System.Enum type usually comes from a cast such as `(Enum)x` or `x as Enum`, so the
        // helper recurses into the operand. Any other expression of that type is returned as
        // System.Enum, and the caller then skips it.
        if (type.SpecialType == SpecialType.System_Enum)
        {
            if (expression is CastExpressionSyntax castExpression)
            {
                return GetTypeSkippingParenthesizeAndBaseEnumCasts(model, castExpression.Expression);
            }
            else if (expression.Kind() == SyntaxKind.AsExpression)
            {
                if (expression is BinaryExpressionSyntax binaryExpression)
                {
                    return GetTypeSkippingParenthesizeAndBaseEnumCasts(model, binaryExpression.Left);
                }
            }

            return type;
        }
        else if (type.TypeKind == TypeKind.Class ||
                 type.TypeKind == TypeKind.Struct)
        {
            // A class or struct counts as the enum type that its first implicit conversion
            // operator to an enum returns. If there is no such operator, the result is null and
            // the caller makes no report. Enum types themselves have TypeKind.Enum and reach the
            // final return unchanged.
            return type.GetConversionOperatorsDefinitions(TypeSymbolExtensions.ConversionOperatorOfOptions.Implicit)
                .Where(operatorDefinition => operatorDefinition.ReturnType.TypeKind == TypeKind.Enum)
                .Select(operatorDefinition => operatorDefinition.ReturnType)
                .FirstOrDefault();
        }

        return type;
    }

    private string GetTypeNameWithContainingNamespace(ITypeSymbol type)
    {
        // The full name is split at dots and only the last two segments are kept. For example,
        // "Ns.Inner.Color" gives "Inner.Color". A one-segment name makes Skip receive -1, which
        // skips nothing, so "Color" stays "Color".
        var fullnameParts = type.FullName().Split('.');
        var namepath = fullnameParts.Skip(fullnameParts.Length - 2);
        var result = string.Join(".", namepath);

        return result;
    }
}
