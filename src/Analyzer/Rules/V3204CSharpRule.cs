/*
 * Flags comparisons of the form `a + b < c` or `c > a + b` where a, b and c are all byte or all
 * ushort, and c is the same expression as a or b. C# promotes byte and ushort operands to int
 * before adding, so such a sum never wraps, and a test like `a + b < a` cannot become true through
 * overflow. VisitBinaryExpression finds the sum side of the comparison. ApplyRule strips wrappers
 * from the operands, classifies each with ExpressionTypeIsTarget and matches the compared operand
 * against a summand. AppendError then reports the whole comparison.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3204CSharpRule :
    ISingleErrorCodeRule,
    IVisitBinaryExpressionRule
{
    public const string errorCode = "V3204";

    public string ErrorCode => errorCode;

    public uint Level => 1;

    public uint CWEId => 192;

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    public void VisitBinaryExpression(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        BinaryExpressionSyntax node,
        AnalysisResults results)
    {
        // Only two shapes are checked: less-than with the sum on the left, and greater-than with
        // the sum on the right. `a + b > c` and `c < a + b` are ignored.
        if (node.IsKind(SyntaxKind.LessThanExpression))
        {
            if (node.Left.SkipParenthesize() is BinaryExpressionSyntax
                {
                    RawKind: (int)SyntaxKind.AddExpression
                } leftExpr)
            {
                ApplyRule(leftExpr, node.Right, node, model, results);
                return;
            }
        }

        if (node.IsKind(SyntaxKind.GreaterThanExpression))
        {
            if (node.Right.SkipParenthesize() is BinaryExpressionSyntax
                {
                    RawKind: (int)SyntaxKind.AddExpression
                } rightExpr)
            {
                ApplyRule(rightExpr, node.Left, node, model, results);
            }
        }
    }

    private void ApplyRule(
        BinaryExpressionSyntax sumExpression,
        ExpressionSyntax otherOperand,
        BinaryExpressionSyntax rootNode,
        SemanticModelAdapter model,
        AnalysisResults results)
    {
        // Parentheses, casts and as are removed from all three operands, so in `(int)a + b < a`
        // the left summand is classified as a itself.
        var leftOperand = sumExpression.Left.SkipParenthesizeCastAndAs();
        var rightOperand = sumExpression.Right.SkipParenthesizeCastAndAs();
        otherOperand = otherOperand.SkipParenthesizeCastAndAs();

        var leftOperandType = ExpressionTypeIsTarget(leftOperand, model);
        var rightOperandType = ExpressionTypeIsTarget(rightOperand, model);
        var otherOperandType = ExpressionTypeIsTarget(otherOperand, model);

        // All three operands must share one category; byte a, byte b and ushort c give Byte, Byte,
        // UShort, so nothing is reported.
        bool operandsHasTheSameType = leftOperandType == rightOperandType && leftOperandType == otherOperandType;

        if (!operandsHasTheSameType || leftOperandType == ExpressionType.Other)
            return;

        // Trace: with byte a and b, `a + b < a` passes the type check, a matches the left summand,
        // and the comparison is reported. `a + b < c` with a distinct byte c returns here.
        if (!SyntaxNodeUtils.CompareExpressions(
                model,
                leftOperand,
                otherOperand,
                SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)
            && !SyntaxNodeUtils.CompareExpressions(
                model,
                rightOperand,
                otherOperand,
                SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
        {
            return;
        }

        AppendError(rootNode, results);
    }

    private enum ExpressionType
    {
        Other,
        Byte,
        UShort,
    }

    /// <summary>
    /// Classifies an expression as Byte or UShort when its value has that type, otherwise as Other.
    /// Names, calls, member accesses, member bindings and element accesses are looked up directly
    /// in the semantic model. Any other expression is classified by recursing into its child
    /// expressions, which must all share one category other than Other.
    /// </summary>
    private ExpressionType ExpressionTypeIsTarget(
        ExpressionSyntax expression,
        SemanticModelAdapter model)
    {
        if (expression is SimpleNameSyntax
            or InvocationExpressionSyntax
            or MemberAccessExpressionSyntax
            or MemberBindingExpressionSyntax
            or ElementAccessExpressionSyntax)
        {
            var valueType = model.GetTypeSymbol(expression);
            if (valueType is {})
            {
                if (valueType.SpecialType == SpecialType.System_UInt16)
                    return ExpressionType.UShort;
                if (valueType.SpecialType == SpecialType.System_Byte)
                    return ExpressionType.Byte;
            }

            return ExpressionType.Other;
        }

        var childNodes = expression.ChildNodes()
            .OfType<ExpressionSyntax>();

        // A node with no child expressions, such as a literal, is Other, so `a + 1 < a` is not
        // reported.
        if (!childNodes.Any())
            return ExpressionType.Other;

        var res = ExpressionType.Other;

        foreach (var child in childNodes)
        {
            var ct = ExpressionTypeIsTarget(child, model);
            // One Other child, or two children of different categories, makes the whole expression
            // Other. For `x + y` with byte x and ushort y, x sets res to Byte, then y gives
            // UShort, which differs, so the result is Other.
            if (ct == ExpressionType.Other || (res != ExpressionType.Other && ct != res))
                return ExpressionType.Other;
            res = ct;
        }

        return res;
    }

    private void AppendError(BinaryExpressionSyntax rootNode, AnalysisResults results)
    {
        string shortMessage = AnalyzerResources.V3204Message;
        string verbose = AnalyzerResources.V3204MessageVerbose;
        string verboseMsg = string.Format(
            verbose,
            rootNode.GetNormalizedText());

        results.AppendError(
            this,
            rootNode,
            shortMessage,
            verboseMsg,
            verbMsgFormatString: AnalyzerResources.V3204MessageVerbose,
            securityTags: new[] { "SEC-OVERFLOW-OR-INT-UINT" });
    }
}
