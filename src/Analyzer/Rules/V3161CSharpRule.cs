/*
 * Reports calls to object.ReferenceEquals with two arguments when at least one argument is
 * classified as something other than a reference type. GetExpressionTypeKind classifies each
 * argument after stripping parentheses. For reference-typed expressions it walks back through
 * casts and as-expressions to the operand's own type, unless a user-defined explicit conversion
 * links the two types. A null literal paired with a nullable value type is exempt. Otherwise the
 * pair of kinds selects the report level and, through ConstructErrorMessageInfo, which argument or
 * arguments the message names.
 */
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using Microsoft.CodeAnalysis;
using System.Diagnostics.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3161CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule
{
    /// <summary>
    /// UnknownType shares ReferenceType's underlying value, so an unknown kind compares equal to
    /// ReferenceType everywhere.
    /// </summary>
    private enum ExpressionTypeKind { NonNullableValueType, NullableValueType, AnyType, ReferenceType, UnknownType = ReferenceType }

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
    public string ErrorCode => "V3161";
    public uint Level => 1;

    public uint CWEId => 686;

    public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo,
        InvocationExpressionSyntax node, AnalysisResults results)
    {
        // ReferenceEquals
        var referenceEqualsMethodSymbol = model.GetSymbol(node.Expression);
        // Stops unless the invoked symbol is a member named ReferenceEquals declared on
        // System.Object; a call written through a derived class name still resolves to that
        // declaration.
        if (referenceEqualsMethodSymbol is null ||
            referenceEqualsMethodSymbol.ContainingType?.SpecialType != SpecialType.System_Object ||
            !string.Equals(referenceEqualsMethodSymbol.Name, nameof(object.ReferenceEquals)))
        {
            return;
        }

        // two arguments
        // step 1 collect the CSharpSyntaxNodes
        if (!TryGetArguments(node, out ArgumentSyntax? firstArgument, out ArgumentSyntax? secondArgument))
        {
            return;
        }

        var firstArgumentExpression = firstArgument.Expression;
        var secondArgumentExpression = secondArgument.Expression;

        // Classification looks through parentheses and reference casts, and the out expression is
        // what the verbose message shows: for ReferenceEquals((object)i, o) with int i, the first
        // kind is NonNullableValueType and the text shown is 'i'.
        var firstArgumentTypeKind = GetExpressionTypeKind(model, firstArgumentExpression,
            out ExpressionSyntax? firstArgumentExpressionBeforeCast);
        var secondArgumentKind = GetExpressionTypeKind(model, secondArgumentExpression,
            out ExpressionSyntax? secondArgumentExpressionBeforeCast);

        // step 2 diagnostic exceptions
        if (firstArgumentExpression.IsKind(SyntaxKind.NullLiteralExpression) &&
            secondArgumentKind == ExpressionTypeKind.NullableValueType ||
            firstArgumentTypeKind == ExpressionTypeKind.NullableValueType &&
            secondArgumentExpression.IsKind(SyntaxKind.NullLiteralExpression))
        {
            // Exempts a null literal against a NullableValueType argument, in either argument
            // order.
            return;
        }

        // step 3 report
        if (firstArgumentTypeKind != ExpressionTypeKind.ReferenceType ||
            secondArgumentKind != ExpressionTypeKind.ReferenceType)
        {
            // The default level applies whenever a NonNullableValueType argument is present unless
            // the AnyType case below matches, e.g. int against object stays at Level.
            uint level = Level;
            // AnyType paired with AnyType or ReferenceType gives level 3, e.g. an unconstrained T
            // against object. Pairs with no NonNullableValueType, such as int? against string or T
            // against int?, fall to level 2.
            if (firstArgumentTypeKind == ExpressionTypeKind.AnyType && !IsValueType(secondArgumentKind) ||
                secondArgumentKind == ExpressionTypeKind.AnyType && !IsValueType(firstArgumentTypeKind))
            {
                level = 3;
            }
            else if (firstArgumentTypeKind != ExpressionTypeKind.NonNullableValueType &&
                secondArgumentKind != ExpressionTypeKind.NonNullableValueType)
            {
                level = 2;
            }

            // The expressions recovered from before the casts, not the raw arguments, are quoted
            // in the verbose message.
            var errorMessage = ConstructErrorMessageInfo(firstArgumentTypeKind, secondArgumentKind,
                firstArgumentExpressionBeforeCast, secondArgumentExpressionBeforeCast);

            results.AppendError(this, node,
                errorMessage.message, errorMessage.verboseMessage, level,
                verbMsgFormatString: errorMessage.verboseMessageFormat);
        }
    }

    private static bool IsValueType(ExpressionTypeKind typeKind) =>
        typeKind == ExpressionTypeKind.NullableValueType || typeKind == ExpressionTypeKind.NonNullableValueType;

    /// <summary>
    /// Try get two first arguments of invocation
    /// </summary>
    /// <returns>true if and only if method has exactly two arguments and the arguments are not null references</returns>
    private static bool TryGetArguments(InvocationExpressionSyntax invocationSyntax,
        out ArgumentSyntax? firstArgument,
        out ArgumentSyntax? secondArgument)
    {
        // Both outs start null, so a false return for a wrong argument count leaves them null.
        firstArgument = secondArgument = null;
        var arguments = invocationSyntax.ArgumentList.Arguments;

        // Calls with any argument count other than two are ignored.
        if (arguments.Count != 2)
        {
            return false;
        }

        firstArgument = arguments[0];
        secondArgument = arguments[1];

        return firstArgument != null && secondArgument != null;
    }

    /// <summary>
    /// Skip casts to reference and parentheses in <paramref name="startExpression"/> and return kind of expression.
    /// </summary>
    /// <param name="expressionBeforeCastToReference">
    /// Expression before casts to any reference type. 
    /// It used for error message constructing.
    /// Depending on expression this will be expression inside parentheses or inside cast or the input expression.
    /// </param>
    private static ExpressionTypeKind GetExpressionTypeKind(
        SemanticModelAdapter model, ExpressionSyntax startExpression,
        out ExpressionSyntax expressionBeforeCastToReference)
    {
        // Each recursion level strips parentheses again and resets the out expression, so the
        // deepest operand reached becomes the message text.
        var workExpression = startExpression.SkipParenthesize();
        expressionBeforeCastToReference = workExpression;

        // `null` expression
        if (workExpression.IsKind(SyntaxKind.NullLiteralExpression))
        {
            // A null literal counts as a reference, so ReferenceEquals(x, null) is judged by x
            // alone.
            return ExpressionTypeKind.ReferenceType;
        }

        var workExpressionTypeSymbol = model.GetTypeSymbol(workExpression);
        if (workExpressionTypeSymbol == null)
        {
            // An unresolved type is treated as a reference and on its own never causes a report.
            return ExpressionTypeKind.ReferenceType;
        }

        if (workExpressionTypeSymbol.IsReferenceType)
        {
            // For a reference-typed expression, only an explicit cast or an as-expression lets the
            // walk continue to its operand; anything else stays ReferenceType.
            workExpression = SkipOneCastAndAsOrReturnNull(workExpression);
            if (workExpression != null)
            {
                var castExpressionSymbol = model.GetTypeSymbol(workExpression);
                if (castExpressionSymbol == null)
                {
                    return ExpressionTypeKind.ReferenceType;
                }

                // A user-defined explicit conversion from the operand type to the cast's type
                // stops the walk, and the argument stays ReferenceType.
                if (IsCastOverridden(castExpressionSymbol, workExpressionTypeSymbol))
                {
                    return ExpressionTypeKind.ReferenceType;
                }

                // Recurses on the operand, so (object)(object)i peels both casts (object has no
                // conversion operators) and classifies i.
                return GetExpressionTypeKind(model, workExpression,
                    out expressionBeforeCastToReference);
            }

            return ExpressionTypeKind.ReferenceType;
        }

        if (workExpressionTypeSymbol.IsValueType)
        {
            // Type parameters that are value types, and types for which IsNullable holds, are both
            // grouped as NullableValueType.
            if (workExpressionTypeSymbol.TypeKind == TypeKind.TypeParameter ||
                workExpressionTypeSymbol.IsNullable())
            {
                return ExpressionTypeKind.NullableValueType;
            }

            return ExpressionTypeKind.NonNullableValueType;
        }

        // Reached when the type is neither a reference nor a value type, as with an unconstrained
        // type parameter.
        return ExpressionTypeKind.AnyType;
    }

    /// <summary>
    /// Check that <paramref name="typeCastFrom"/> has user-defined explicit cast to non-class/non-interface type <paramref name="typeCastTo"/>
    /// </summary>
    private static bool IsCastOverridden(ITypeSymbol typeCastFrom, ITypeSymbol typeCastTo)
    {
        // Checks both directions: an explicit operator declared on the source type that returns
        // the target, or one declared on the target type that takes exactly one parameter of the
        // source type.
        foreach (var operatorFrom in typeCastFrom.GetConversionOperatorsDefinitions(
                     TypeSymbolExtensions.ConversionOperatorOfOptions.Explicit))
        {
            if (operatorFrom.ReturnType?.EqualsSymbol(typeCastTo) == true)
            {
                return true;
            }
        }

        foreach (var operatorTo in typeCastTo.GetConversionOperatorsDefinitions(
                     TypeSymbolExtensions.ConversionOperatorOfOptions.Explicit))
        {
            var parameters = operatorTo.Parameters;
            if (parameters.Length == 1 &&
                parameters[0].Type?.EqualsSymbol(typeCastFrom) == true)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// If <paramref name="expression"/> is a <c>cast expression</c> or an <c>as expression</c> then return its operand; otherwise return <c>null</c>.
    /// </summary>
    private static ExpressionSyntax? SkipOneCastAndAsOrReturnNull(ExpressionSyntax expression)
    {
        // skip parenthesizes: (((target)))
        expression = expression.SkipParenthesize();

        // (Type)x
        if (expression is CastExpressionSyntax castExpression)
        {
            return castExpression.Expression;
        }

        // x as Type
        if (expression.Kind() == SyntaxKind.AsExpression)
        {
            // An as-expression is a BinaryExpressionSyntax whose Left is the operand being
            // converted.
            if (expression is BinaryExpressionSyntax binaryExpression)
            {
                return binaryExpression.Left;
            }
        }

        return null;
    }

    /// <summary>
    /// Construct error message, verbose error message and verbose message format.
    /// </summary>
    private static ErrorMessageInfo ConstructErrorMessageInfo(ExpressionTypeKind firstArgumentKind,
        ExpressionTypeKind secondArgumentKind, ExpressionSyntax firstArgument, ExpressionSyntax secondArgument)
    {
        // NonNullableValueType takes priority over NullableValueType, which takes priority over
        // AnyType; the chosen kind decides who is named, so int against int? names only the first
        // argument.
        if (firstArgumentKind == ExpressionTypeKind.NonNullableValueType ||
            secondArgumentKind == ExpressionTypeKind.NonNullableValueType)
        {
            return BuildErrorMessageInfo(AnalyzerResources.V3161MessageBase, firstArgumentKind, secondArgumentKind,
                ExpressionTypeKind.NonNullableValueType);
        }

        if (firstArgumentKind == ExpressionTypeKind.NullableValueType ||
            secondArgumentKind == ExpressionTypeKind.NullableValueType)
        {
            return BuildErrorMessageInfo(AnalyzerResources.V3161MessageBase, firstArgumentKind, secondArgumentKind,
                ExpressionTypeKind.NullableValueType);
        }

        return BuildErrorMessageInfo(AnalyzerResources.V3161MessageBaseGeneric, firstArgumentKind, secondArgumentKind,
            ExpressionTypeKind.AnyType, AnalyzerResources.V3161MessageBaseGenericPlural);

        // Local function that reads firstArgument and secondArgument from the enclosing method;
        // the AnyType call alone supplies a separate plural message.
        ErrorMessageInfo BuildErrorMessageInfo(string baseMessage, ExpressionTypeKind firstKind,
            ExpressionTypeKind secondKind, ExpressionTypeKind kindForComparison, string? baseMessagePlural = null)
        {
            if (baseMessagePlural == null)
            {
                baseMessagePlural = baseMessage;
            }

            string argumentsText, argumentsFormat, argumentsValue;
            // When both kinds match the chosen one, both expressions are quoted and the plural
            // base is used; otherwise the first argument is named if it matches, else the second.
            if (firstKind == kindForComparison && secondKind == kindForComparison)
            {
                argumentsText = AnalyzerResources.V3161MessageBothArguments;
                argumentsFormat = "'{0}' and '{1}'";
                argumentsValue = string.Format(argumentsFormat, firstArgument, secondArgument);
                baseMessage = baseMessagePlural;
            }
            else if (firstKind == kindForComparison)
            {
                argumentsText = AnalyzerResources.V3161MessageTheFirstArgument;
                argumentsFormat = "'{0}'";
                argumentsValue = string.Format(argumentsFormat, firstArgument);
            }
            else
            {
                argumentsText = AnalyzerResources.V3161MessageTheSecondArgument;
                argumentsFormat = "'{0}'";
                argumentsValue = string.Format(argumentsFormat, secondArgument);
            }

            // All three strings come from one base: message names positions in words,
            // verboseMessage inserts the quoted expressions, and verboseMessageFormat keeps the
            // '{0}' and '{1}' placeholders literally for verbMsgFormatString.
            return new ErrorMessageInfo
            {
                message = string.Format(baseMessage, argumentsText),
                verboseMessage = string.Format(baseMessage, argumentsValue),
                verboseMessageFormat = string.Format(baseMessage, argumentsFormat)
            };
        }
    }

    # region structures
    private struct ErrorMessageInfo
    {
        public string message;
        public string verboseMessage;
        public string verboseMessageFormat;
    }

    # endregion structures
}
