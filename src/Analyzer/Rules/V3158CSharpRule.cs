/*
 * Reports integer division or modulo, written as a binary expression or compound assignment, whose
 * two operands each resolve to one exact value of the same magnitude, so the result is a constant.
 * Both visitor entry points feed ApplyRule3158, which strips parentheses and drops cases excluded
 * by CheckDiagnosticExceptions. For the remaining division and modulo operations it fetches each
 * operand's value ranges from VirtualValuesUtils. When IsAlwaysEqual holds, it formats the
 * constant result through GetEqualityValue and hands it to AppendError. The class keeps no state
 * between visits.
 */
using System.Collections.Generic;
using System.Numerics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Rules.RulesUtils;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3158CSharpRule : ISingleErrorCodeRule, IVisitBinaryExpressionRule, IVisitAssignmentExpressionRule
{
    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
    public const string errorCode = "V3158";
    public string ErrorCode => errorCode;
    public uint Level => 2;

    public uint CWEId => 682;

    /// <summary>
    /// Receives every binary expression, passing its kind on so that ApplyRule3158 can ignore all
    /// but division and modulo.
    /// </summary>
    public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node,
        AnalysisResults results) =>
        ApplyRule3158(model, visitInfo, results, node.Left, node.Right, node, node.Kind());

    /// <summary>
    /// Compound assignments such as x /= y or x %= y take the same path, with the assignment target
    /// as the left operand.
    /// </summary>
    public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo,
        AssignmentExpressionSyntax node, AnalysisResults results) =>
        ApplyRule3158(model, visitInfo, results, node.Left, node.Right, node, node.Kind());

    private void ApplyRule3158(SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results,
        ExpressionSyntax leftOp, ExpressionSyntax rightOp, ExpressionSyntax originalNode, SyntaxKind operationKind)
    {
        // Parentheses are removed first so that (a) / (b) is typed and valued exactly like a / b.
        leftOp = leftOp.SkipParenthesize();
        rightOp = rightOp.SkipParenthesize();

        // The exception filter runs before the operator check, and both must pass before any value
        // lookup happens.
        if (CheckDiagnosticExceptions(model, originalNode, leftOp, rightOp)) return;

        if (IsInterestedOperation(operationKind))
        {
            // Each operand's possible values come back as a list of ranges computed within
            // visitInfo.ParentContainer; a single range whose Low equals High means the value is
            // known exactly.
            var leftValueRanges =
                VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfo.ParentContainer!, leftOp).GetRanges();
            var rightValueRanges =
                VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfo.ParentContainer!, rightOp).GetRanges();

            if (IsAlwaysEqual(leftValueRanges, rightValueRanges))
            {
                // IsAlwaysEqual has guaranteed one point range per side here, so Low of the first
                // entry is the operand's value.
                var valueToDiagnostic = GetEqualityValue(operationKind, leftValueRanges[0].Low, rightValueRanges[0].Low);

                AppendError(results, originalNode, valueToDiagnostic);
            }
        }
    }

    /// <summary>
    /// True only when each side is one exact value and the magnitudes match: left 6 with right -6
    /// passes, left 6 with right 3 fails, and any list with several ranges or a non-point range
    /// fails.
    /// </summary>
    private static bool IsAlwaysEqual(List<IntegerRange>? leftValueRanges,
        List<IntegerRange>? rightValueRanges)
    {
        return leftValueRanges.Count == 1 && rightValueRanges.Count == 1 &&
               leftValueRanges[0].Low == leftValueRanges[0].High &&
               rightValueRanges[0].Low == rightValueRanges[0].High &&
               BigInteger.Abs(leftValueRanges[0].Low) == BigInteger.Abs(rightValueRanges[0].Low);
    }

    /// <summary>
    /// The short message carries only the constant result, while the verbose one also embeds the
    /// normalized source text of the whole expression.
    /// </summary>
    private void AppendError(AnalysisResults results, SyntaxNode originalNode, string value)
    {
        var firstMessage = string.Format(AnalyzerResources.V3158Message, value);
        var secondMessage = string.Format(
            AnalyzerResources.V3158MessageVerbose,
            originalNode.GetNormalizedText(),
            value
        );
        results.AppendError(this, originalNode, firstMessage, secondMessage);
    }

    private static bool IsInterestedOperation(SyntaxKind operationKind) =>
        operationKind is SyntaxKind.ModuloExpression or SyntaxKind.ModuloAssignmentExpression
            or SyntaxKind.DivideExpression or SyntaxKind.DivideAssignmentExpression;

    private static bool UsesConstVariable(SemanticModelAdapter model, ExpressionSyntax expression) =>
        ConditionalRuleUtils.IsConstVarUsedInBinaryExpression(expression, model);

    /// <summary>
    /// Returns true to suppress the report when either operand is not of an integer type, when a
    /// const variable is used in the expression, or when the expression lies in code marked as a
    /// unit test.
    /// </summary>
    private static bool CheckDiagnosticExceptions(SemanticModelAdapter model, ExpressionSyntax node,
        ExpressionSyntax left, ExpressionSyntax right)
    {
        if (!TypeUtils.IsIntegerType(model.GetTypeSymbol(left)?.SpecialType) ||
            !TypeUtils.IsIntegerType(model.GetTypeSymbol(right)?.SpecialType))
        {
            return true;
        }

        if (UsesConstVariable(model, node))
        {
            return true;
        }

        if (node.IsInsideUnitTestMarked(model))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Modulo of equal magnitudes gives 0 whatever the signs; division gives 1 when both values are
    /// non-negative or both negative and -1 otherwise, so -5 / 5 yields "-1" and -5 / -5 yields
    /// "1".
    /// </summary>
    private static string GetEqualityValue(SyntaxKind operationKind, BigInteger leftValue, BigInteger rightValue)
    {
        if (operationKind == SyntaxKind.ModuloExpression || operationKind == SyntaxKind.ModuloAssignmentExpression)
        {
            return "0";
        }

        if (leftValue >= 0 && rightValue >= 0 || leftValue < 0 && rightValue < 0)
        {
            return "1";
        }

        return "-1";
    }
}
