/*
 * Reports string comparisons whose two operands are known to be in conflicting letter cases, for
 * example a lowercase value compared with an uppercase one. The two visitor entry points send
 * method calls and `==`/`!=` expressions to their own appliers. Each applier picks the two string
 * operands and drops calls that pass a case-ignoring option. It then gets case-tracked virtual
 * values for both operands and asks IsError whether their cases conflict. When they do,
 * AppendError builds the messages and records one report on the visited node.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;

using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

/// <summary>
/// Implements both visit interfaces, so calls and binary expressions are fed to this one rule under
/// the single code V3122.
/// </summary>
public class V3122CSharpRule : ISingleErrorCodeRule, IVisitBinaryExpressionRule, IVisitInvocationExpressionRule
{
    public const string errorCode = "V3122";
    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
    public string ErrorCode => errorCode;
    /// <summary>
    /// Every report is recorded at this level, which starts at 1 and can only be changed inside the
    /// class.
    /// </summary>
    public uint Level { get; private set; } = 1u;
    public uint CWEId => 570u;

    /// <summary>
    /// Case labels for the messages; the first operand's label keeps its capital in the short
    /// message, and all other uses are lowercased.
    /// </summary>
    private const string UpperMsg = "Uppercase";
    private const string LowerMsg = "Lowercase";
    private const string MixedMsg = "Mixed case";

    private const string InvocationForAnalyseCompareTo = "CompareTo";
    private const string InvocationForAnalyseContains = "Contains";
    private const string InvocationForAnalyseReplace = "Replace";
    private const string InvocationForAnalyseEndsWith = "EndsWith";
    private const string InvocationForAnalyseStartsWith = "StartsWith";
    private const string InvocationForAnalyseEquals = "Equals";
    private const string InvocationForAnalyseIndexOf = "IndexOf";
    private const string InvocationForAnalyseLastIndexOf = "LastIndexOf";
    private const string InvocationForAnalyseCompare = "Compare";
    private const string InvocationForAnalyseCompareOrdinal = "CompareOrdinal";

    /// <summary>
    /// Calls are matched against these names by identifier text alone, so a method with the same
    /// name on any type passes this filter; the later IsStringType checks drop calls whose operands
    /// are not strings.
    /// </summary>
    private string[] _invocationsForAnalyse = new string[]
    {
        InvocationForAnalyseCompareTo,
        InvocationForAnalyseContains,
        InvocationForAnalyseReplace,
        InvocationForAnalyseEndsWith,
        InvocationForAnalyseStartsWith,
        InvocationForAnalyseEquals,
        InvocationForAnalyseIndexOf,
        InvocationForAnalyseLastIndexOf,
        InvocationForAnalyseCompare,
        InvocationForAnalyseCompareOrdinal
    };

    public void VisitInvocationExpression(SemanticModelAdapter model,
        VisitInfo visitInfo,
        InvocationExpressionSyntax node,
        AnalysisResults results)
    {
        ApplyRuleV3122_Invocation(model, visitInfo, node, results);
    }

    public void VisitBinaryExpression(SemanticModelAdapter model,
        VisitInfo visitInfo,
        BinaryExpressionSyntax node,
        AnalysisResults results)
    {
        ApplyRuleV3122_Binary(model, visitInfo, node, results);
    }

    private void ApplyRuleV3122_Invocation(SemanticModelAdapter model,
        VisitInfo visitInfo,
        InvocationExpressionSyntax node,
        AnalysisResults results)
    {
        int argumentsCount = node.ArgumentList.Arguments.Count;

        // With no arguments there is no second operand to compare against.
        if (argumentsCount == 0)
            return;

        // Only the `receiver.Name(...)` form is handled; a bare method name or a
        // conditional-access call stops here.
        if (node.Expression.Kind() != SyntaxKind.SimpleMemberAccessExpression)
            return;

        if (node.Expression is not MemberAccessExpressionSyntax memberAccess)
            return;

        if (!_invocationsForAnalyse.Any((invocationName) => memberAccess.Name.Identifier.Text == invocationName))
            return;

        // this logic can add position issues (Arguments[0] and string.CompareTo overload), but in this realization is critical
        bool hasStringType = memberAccess.Expression
            .GetNormalizedText().ToLower() == "string"; // string.CompareTo === static overload

        // By default the receiver is compared with the first argument, and a null option
        // expression means that option check is skipped.
        ExpressionSyntax instanceExpression = memberAccess.Expression;
        ExpressionSyntax argument1Expression = node.ArgumentList.Arguments[0].Expression;
        ExpressionSyntax? ignoreCaseExpression = null;
        ExpressionSyntax? compareOptionsExpression = null;
        ExpressionSyntax? ordinalIgnoreCaseExpression = null;
        // When set, IsError also checks the operands in swapped order.
        bool IsBidirectional = false;

        switch (memberAccess.Name.Identifier.Text)
        {
            case InvocationForAnalyseCompareTo:
                // "CompareTo" is bidirectional
                IsBidirectional = true;
                break;

            case InvocationForAnalyseContains:
                // In the two-argument form, the second argument is the candidate StringComparison.
                if (argumentsCount == 2)
                {
                    // overload with StringComparison
                    ignoreCaseExpression = node.ArgumentList.Arguments[1].Expression;
                }

                break;

            case InvocationForAnalyseReplace:
                // With three arguments, the third is checked as a StringComparison; with four, the
                // third is checked as a bool ignoreCase.
                if (argumentsCount == 3)
                {
                    // overload with StringComparison
                    ignoreCaseExpression = node.ArgumentList.Arguments[2].Expression;
                }
                else if (argumentsCount == 4)
                {
                    // overload with bool ignoreCase
                    ordinalIgnoreCaseExpression = node.ArgumentList.Arguments[2].Expression;
                }

                break;

            // EndsWith shares the StartsWith logic.
            case InvocationForAnalyseEndsWith: // no break
            case InvocationForAnalyseStartsWith:
                // With two arguments, the second is checked as a StringComparison; with three, the
                // second is checked as a bool ignoreCase.
                if (argumentsCount == 2)
                {
                    // overload with StringComparison
                    ignoreCaseExpression = node.ArgumentList.Arguments[1].Expression;
                }
                else if (argumentsCount == 3)
                {
                    // overload with bool ignoreCase
                    ordinalIgnoreCaseExpression = node.ArgumentList.Arguments[1].Expression;
                }

                break;

            case InvocationForAnalyseEquals:
                // "Object.Equals" is bidirectional
                IsBidirectional = true;

                // For static `string.Equals`, the two operands are arguments 0 and 1 rather than
                // the receiver and argument 0.
                if (hasStringType && argumentsCount >= 2)
                {
                    // static Boolean Equals(String? a, String? b)
                    // static Boolean Equals(String? a, String? b, StringComparison comparisonType)
                    instanceExpression = node.ArgumentList.Arguments[0].Expression;
                    argument1Expression = node.ArgumentList.Arguments[1].Expression;

                    if (argumentsCount == 3)
                    {
                        // overload with StringComparison
                        ignoreCaseExpression = node.ArgumentList.Arguments[2].Expression;
                    }
                }
                else if (argumentsCount == 2)
                {
                    // overload with StringComparison
                    ignoreCaseExpression = node.ArgumentList.Arguments[1].Expression;
                }

                break;

            // string, StringComparison comparisonType
            // string, int startIndex
            // string, char, StringComparison comparisonType
            // string, int startIndex, int count
            // string, int startIndex, StringComparison comparisonType
            // string, int startIndex, int count, StringComparison comparisonType
            case InvocationForAnalyseIndexOf:
            case InvocationForAnalyseLastIndexOf:
                if ((argumentsCount >= 2) && (argumentsCount <= 4))
                {
                    // The last argument is always taken as the candidate; when it is an int or a
                    // char, as in `IndexOf("x", 3)`, IsExceptionStringComparison rejects it
                    // because it is not a StringComparison field, so nothing is suppressed.
                    ignoreCaseExpression = node.ArgumentList.Arguments[argumentsCount - 1].Expression;
                }

                break;

            case InvocationForAnalyseCompare:
                // "Compare" is bidirectional
                IsBidirectional = true;

                // Only the static form with at least two arguments is analysed; an instance call
                // named Compare ends here.
                if (!hasStringType || argumentsCount < 2)
                    return;
                // int Compare(String? strA, String? strB)
                // int Compare(String? strA, String? strB, Boolean ignoreCase)
                // int Compare(String? strA, String? strB, StringComparison comparisonType)
                // int Compare(String? strA, String? strB, Boolean ignoreCase, Globalization.CultureInfo? culture)
                // int Compare(String? strA, String? strB, CultureInfo? culture, CompareOptions options)
                // int Compare(String? strA, Int32 indexA, String? strB, Int32 indexB, Int32 length)
                // int Compare(String? strA, Int32 indexA, String? strB, Int32 indexB, Int32 length, Boolean ignoreCase)
                // int Compare(String? strA, Int32 indexA, String? strB, Int32 indexB, Int32 length, Boolean ignoreCase, Globalization.CultureInfo? culture)
                // int Compare(String? strA, Int32 indexA, String? strB, Int32 indexB, Int32 length, CultureInfo? culture, CompareOptions options)
                instanceExpression = node.ArgumentList.Arguments[0].Expression;
                // The index-based overloads place strB third, so `Compare(a, 0, b, 0, 3)` compares
                // a with b.
                argument1Expression = (argumentsCount >= 5)
                    ? node.ArgumentList.Arguments[2].Expression
                    : node.ArgumentList.Arguments[1].Expression;
                switch (argumentsCount)
                {
                    // The third argument may be a bool or a StringComparison, so it is stored in
                    // both slots, and each checker ignores a value of the wrong type.
                    case 3: // ignoreCase / comparisonType
                        ignoreCaseExpression = node.ArgumentList.Arguments[2].Expression;
                        ordinalIgnoreCaseExpression = node.ArgumentList.Arguments[2].Expression;
                        break;

                    case 4: // ignoreCase / options
                        // Index 2 is a bool or a CultureInfo and index 3 is a CultureInfo or
                        // CompareOptions; the type checks in the option helpers discard the
                        // mismatches.
                        ordinalIgnoreCaseExpression = node.ArgumentList.Arguments[2].Expression;
                        compareOptionsExpression = node.ArgumentList.Arguments[3].Expression;
                        break;

                    // The sixth argument is a bool ignoreCase; it is also offered to the
                    // StringComparison check, which rejects it by type. A five-argument call sets
                    // no option.
                    case 6:
                        ordinalIgnoreCaseExpression =
                            node.ArgumentList.Arguments[5].Expression; // ignoreCase / comparisonType
                        ignoreCaseExpression = node.ArgumentList.Arguments[5].Expression;
                        break;

                    case 7:
                        ordinalIgnoreCaseExpression =
                            node.ArgumentList.Arguments[5].Expression; // ignoreCase
                        // For the culture overload, index 6 is a CultureInfo and
                        // IsExceptionCompareOptions rejects it by type.
                        compareOptionsExpression = node.ArgumentList.Arguments[6].Expression; // options
                        break;
                }

                break;

            case InvocationForAnalyseCompareOrdinal:
                IsBidirectional = true; // "CompareOrdinal" is bidirectional

                // Same restriction as Compare; CompareOrdinal has no case option, so only the
                // operands are chosen.
                if (!hasStringType || argumentsCount < 2)
                    return;
                // static int CompareOrdinal(string? strA, string? strB)
                // static int CompareOrdinal(string? strA, int indexA, string strB, int indexB, int length)
                instanceExpression = node.ArgumentList.Arguments[0].Expression;
                argument1Expression = (argumentsCount >= 5)
                    ? node.ArgumentList.Arguments[2].Expression
                    : node.ArgumentList.Arguments[1].Expression;
                break;

            default:
                return;
        }

        // Both chosen operands must have the type System.String, which drops Equals calls that
        // take object arguments, for example.
        if (instanceExpression == null || !IsStringType(model, instanceExpression) ||
            argument1Expression == null || !IsStringType(model, argument1Expression))
        {
            return;
        }

        // If any option makes the call case-insensitive, the cases cannot conflict, so nothing is
        // reported.
        if (IsExceptionStringComparison(model, ignoreCaseExpression))
            return;

        if (IsExceptionCompareOptions(model, compareOptionsExpression))
            return;

        if (IsExceptionIgnoreCase(model, ordinalIgnoreCaseExpression))
            return;

        // Virtual values are computed in the enclosing container, and the Case of each value
        // drives IsError.
        var expr1Value = VirtualValuesUtils.GetStringVirtualValue(model, visitInfo.ParentContainer,
            instanceExpression);
        var expr2Value = VirtualValuesUtils.GetStringVirtualValue(model, visitInfo.ParentContainer,
            argument1Expression);

        if (IsError(expr1Value, expr2Value, IsBidirectional))
        {
            AppendError(node, results, expr1Value, expr2Value, instanceExpression, argument1Expression);
        }
    }

    private void ApplyRuleV3122_Binary(SemanticModelAdapter model,
        VisitInfo visitInfo,
        BinaryExpressionSyntax node,
        AnalysisResults results)
    {
        // Only `==` and `!=` are checked.
        if (node.Kind() != SyntaxKind.EqualsExpression && node.Kind() != SyntaxKind.NotEqualsExpression)
        {
            return;
        }

        var expr1 = node.Left;
        var expr2 = node.Right;

        if (!IsStringType(model, expr1) || !IsStringType(model, expr2))
        {
            return;
        }

        // A comparison is skipped only when both sides are constants, as in `"A" == "a"`; one
        // constant side is still analysed.
        if (model.GetConstantValue(expr1).HasValue && model.GetConstantValue(expr2).HasValue)
        {
            return;
        }

        var expr1Value = VirtualValuesUtils.GetStringVirtualValue(model, visitInfo.ParentContainer, expr1);
        var expr2Value = VirtualValuesUtils.GetStringVirtualValue(model, visitInfo.ParentContainer, expr2);

        // Equality is symmetric, so both operand orders are checked.
        if (IsError(expr1Value, expr2Value, IsBidirectional: true))
        {
            AppendError(node, results, expr1Value, expr2Value, expr1, expr2);
        }
    }

    private void AppendError(
        SyntaxNode node,
        AnalysisResults results,
        StringVirtualValue value1,
        StringVirtualValue value2,
        ExpressionSyntax expression1,
        ExpressionSyntax expression2
    )
    {
        // For Upper vs Lower the short message gets "Uppercase" and "lowercase"; any case other
        // than Upper or Lower, including the Never cases, is labelled as mixed case.
        var testMessage = string.Format(AnalyzerResources.V3122Message,
            (value1.Case == StringVirtualValueCase.Upper) ? UpperMsg :
            (value1.Case == StringVirtualValueCase.Lower) ? LowerMsg : MixedMsg,
            (value2.Case == StringVirtualValueCase.Upper) ? UpperMsg.ToLower() :
            (value2.Case == StringVirtualValueCase.Lower) ? LowerMsg.ToLower() : MixedMsg.ToLower());

        // The verbose message pairs each expression's normalized text with its lowercased case
        // label.
        var verboseMessage = string.Format(AnalyzerResources.V3122VerboseMessage,
            expression1.GetNormalizedText(),
            ((value1.Case == StringVirtualValueCase.Upper) ? UpperMsg :
            (value1.Case == StringVirtualValueCase.Lower) ? LowerMsg : MixedMsg).ToLower(),
            expression2.GetNormalizedText(),
            (value2.Case == StringVirtualValueCase.Upper) ? UpperMsg.ToLower() :
            (value2.Case == StringVirtualValueCase.Lower) ? LowerMsg.ToLower() : MixedMsg.ToLower());

        results.AppendError(
            this,
            node: node,
            testMessage,
            verboseMessage,
            Level
        );
    }

    private bool IsStringType(SemanticModelAdapter model, ExpressionSyntax expression)
    {
        return model.GetTypeSymbol(expression).GetSpecialType() == SpecialType.System_String;
    }

    /// <summary>
    /// The check is asymmetric because IsErrorPart needs its first case to be exactly Lower or
    /// Upper. A Mixed receiver with a Lower argument fails that order. For one-directional calls
    /// such as Contains the call is not reported. Bidirectional checks also try the swapped order,
    /// where IsErrorPart(Lower, Mixed) is true.
    /// </summary>
    private bool IsError(StringVirtualValue value1, StringVirtualValue value2, bool IsBidirectional)
    {
        if (IsErrorPart(value1.Case, value2.Case))
            return true;

        if (IsBidirectional && IsErrorPart(value2.Case, value1.Case))
            return true;

        return false;
    }

    /// <summary>
    /// Conflict table: Lower clashes with Upper, Mixed or NeverLower, and Upper clashes with Lower,
    /// Mixed or NeverUpper. Every other pair, such as Lower with Lower or Lower with NeverUpper, is
    /// not an error.
    /// </summary>
    private bool IsErrorPart(StringVirtualValueCase case1, StringVirtualValueCase case2)
    {
        if (case1 == StringVirtualValueCase.Lower)
        {
            if (case2 == StringVirtualValueCase.Upper ||
                case2 == StringVirtualValueCase.Mixed ||
                case2 == StringVirtualValueCase.NeverLower)
            {
                return true;
            }
        }

        if (case1 == StringVirtualValueCase.Upper)
        {
            if (case2 == StringVirtualValueCase.Lower ||
                case2 == StringVirtualValueCase.Mixed ||
                case2 == StringVirtualValueCase.NeverUpper)
            {
                return true;
            }
        }

        return false;
    }

    private bool IsExceptionStringComparison(SemanticModelAdapter model, ExpressionSyntax? optionExpression)
    {
        if (optionExpression == null)
            return false;

        // The option must resolve to a field with a constant value, such as an enum member; a
        // local variable or a parameter holding an ignore-case value does not suppress the report.
        if (model.GetSymbol(optionExpression) is not IFieldSymbol symbol)
            return false;

        // The type is matched by comparing full names, not by symbol identity.
        if (symbol.Type.FullName() != typeof(StringComparison).FullName ||
            symbol.ConstantValue == null)
            return false;

        var value = ((StringComparison)symbol.ConstantValue);

        // comparison types that ignore case
        if (value is StringComparison.CurrentCultureIgnoreCase ||
            value is StringComparison.InvariantCultureIgnoreCase ||
            value is StringComparison.OrdinalIgnoreCase)
            return true;

        return false;
    }

    private bool IsExceptionCompareOptions(SemanticModelAdapter model, ExpressionSyntax? optionExpression)
    {
        if (optionExpression == null)
            return false;

        if (model.GetSymbol(optionExpression) is not IFieldSymbol symbol)
            return false;

        // The same field-and-constant requirement applies, here with the CompareOptions type.
        if (symbol.Type.FullName() != typeof(CompareOptions).FullName || symbol.ConstantValue == null)
            return false;

        var compareOptions = ((CompareOptions)symbol.ConstantValue);

        // HasFlag lets combined values such as `IgnoreCase | IgnoreWidth` count as ignoring case.
        return (compareOptions.HasFlag(CompareOptions.IgnoreCase) ||
            compareOptions.HasFlag(CompareOptions.OrdinalIgnoreCase));
    }

    private bool IsExceptionIgnoreCase(SemanticModelAdapter model, ExpressionSyntax? ignoreCaseExpression)
    {
        if (ignoreCaseExpression == null)
            return false;

        // A non-bool argument, such as a CultureInfo in the same position, never suppresses the
        // report.
        if (model.GetTypeSymbol(ignoreCaseExpression)?.FullName() != typeof(bool).FullName)
            return false;

        // Only the literal text "true" counts; a bool variable or named constant holding true does
        // not suppress the report.
        return ignoreCaseExpression.GetNormalizedText() == "true";
    }
}
