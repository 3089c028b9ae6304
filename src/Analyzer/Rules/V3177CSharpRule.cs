/*
 * Reports a null-coalescing expression whose right operand is a logical, bitwise, equality or
 * inequality binary expression whose leftmost operand is a true or false literal. An example is x
 * ?? true || y, which parses as x ?? (true || y) because ?? binds more weakly than those
 * operators. The operator kind is checked only at the top of the right operand, and the leftmost
 * operand is found by walking down the Left children.
 */
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3177CSharpRule : ISingleErrorCodeRule, IVisitBinaryExpressionRule
{
    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    public string ErrorCode => "V3177";

    public uint Level => 1;

    public uint CWEId => 783;

    public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node, AnalysisResults results)
    {
        if (node.Kind() != SyntaxKind.CoalesceExpression)
        {
            return;
        }

        // ValidateExpression looks only at the top operator of the right operand; any binary kind
        // beneath it may appear on the path GetFirstLeftNode follows.
        if (node.Right is BinaryExpressionSyntax rightNode && ValidateExpression(rightNode))
        {
            var firstLeftNode = GetFirstLeftNode(rightNode);

            if (firstLeftNode.IsKind(SyntaxKind.TrueLiteralExpression) || firstLeftNode.IsKind(SyntaxKind.FalseLiteralExpression))
            {
                var literalNode = firstLeftNode as LiteralExpressionSyntax;
                var message = AnalyzerResources.V3177Message;
                // The verbose text is filled with the literal and the right operand's operator,
                // e.g. true and ||.
                var messageVerbose = string.Format(AnalyzerResources.V3177MessageVerbose, literalNode!.ToString(), rightNode.OperatorToken.Text);

                results.AppendError(this, node, message, messageVerbose, Level, CWEId, AnalyzerResources.V3177MessageVerbose);
            }
        }
    }

    /// <summary>
    /// Recurses through Left children to the leftmost operand, e.g. true &amp;&amp; a == b yields
    /// true; parentheses are stripped only from the final operand, so a parenthesized group such as
    /// (true &amp;&amp; a) || b is returned whole rather than entered, and it is not reported.
    /// </summary>
    private ExpressionSyntax GetFirstLeftNode(ExpressionSyntax expression)
    {
        if (expression is BinaryExpressionSyntax binaryExpression)
        {
            return GetFirstLeftNode(binaryExpression.Left);
        }

        return expression.SkipParenthesize();
    }

    /// <summary>
    /// Accepts exactly seven kinds, namely &amp;&amp;, ||, &amp;, |, ^, == and !=; arithmetic or
    /// relational operators such as + or &lt; are not reported.
    /// </summary>
    private bool ValidateExpression(ExpressionSyntax expression)
    {
        var kind = expression.Kind();

        return (kind == SyntaxKind.LogicalAndExpression) ||
            (kind == SyntaxKind.LogicalOrExpression) ||
            (kind == SyntaxKind.BitwiseAndExpression) ||
            (kind == SyntaxKind.BitwiseOrExpression) ||
            (kind == SyntaxKind.ExclusiveOrExpression) ||
            (kind == SyntaxKind.EqualsExpression) ||
            (kind == SyntaxKind.NotEqualsExpression);
    }
}
