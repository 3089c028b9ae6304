/*
 * Flags operands of an &&, ||, & or | expression that reappear inside a parenthesized operand
 * built with the opposite operator of the same family, as in x && (x || y). VisitBinaryExpression
 * runs ApplyRuleV3017 and reports each node it returns. ApplyRuleV3017 collects the outer
 * conditions and gives up if any invocation inside is not judged reentrant. For each parenthesized
 * operand with the counterpart operator, it collects that operand's conditions and compares every
 * outer condition against them by value.
 */
using Microsoft.CodeAnalysis;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Collections.Generic;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3017CSharpRule : ISingleErrorCodeRule, IVisitBinaryExpressionRule
    {
        public const string errorCode = "V3017";

        const uint defaultLevel = 2;

        /// <summary>
        /// Only these four kinds are examined; any other binary expression makes ApplyRuleV3017
        /// return false straight away.
        /// </summary>
        static readonly SyntaxKind[] InterestedExpressions =
        {
            SyntaxKind.LogicalAndExpression,
            SyntaxKind.LogicalOrExpression,
            SyntaxKind.BitwiseAndExpression,
            SyntaxKind.BitwiseOrExpression,
        };


        public AnalyzerType AnalyzerType => AnalyzerType.EVBENOR_CS_GENERAL;
        public string ErrorCode => errorCode;
        public uint Level => defaultLevel;
        public uint CWEId => 0;


        /// <summary>
        /// One error is appended per matched node, with the outer operator first and the inner
        /// operator second in both message formats.
        /// </summary>
        public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node,
            AnalysisResults results)
        {
            if (ApplyRuleV3017(model, node, out var errNodes, out var fOp, out var sOp))
            {
                foreach (var errNode in errNodes)
                {
                    results.AppendError(
                        currentRuleInfo: this,
                        node: errNode,
                        message: string.Format(
                            AnalyzerResources.V3017Message, fOp, sOp
                        ),
                        verboseMessage: string.Format(
                            AnalyzerResources.V3017VerboseMessage, errNode.GetNormalizedText(), fOp, sOp
                        )
                    );
                }
            }
        }

        private bool ApplyRuleV3017(SemanticModelAdapter model, BinaryExpressionSyntax node,
            out List<SyntaxNode> errNodes, out string fOp, out string sOp)
        {
            // The out values are set before the early returns, so a caller that gets false still
            // sees an empty list and empty operator strings.
            errNodes = new List<SyntaxNode>();
            fOp = sOp = string.Empty;
            if (!InterestedExpressions.Any(p => node.IsKind(p)))
                return false;

            var conditions = new List<ExpressionSyntax>();
            var notConditions = new List<ExpressionSyntax>();

            SyntaxNodeUtils.ParseBooleanBinaryExpression(model, conditions, notConditions, node, node.OperatorToken);
            //skipping calls to non-reentrant methods
            if (node.DescendantNodes().OfType<InvocationExpressionSyntax>()
                .Any(p => !(SyntaxNodeUtils.IsReentrantMethod(model, p) ?? false)))
                return false;

            // Only conditions whose direct parent is a parenthesized expression become candidates,
            // and the parentheses node itself is kept so SkipParenthesize can unwrap it below.
            var parenthesizedConds = conditions
                .Where(p => p.Parent.IsKind(SyntaxKind.ParenthesizedExpression))
                .Select(p => p.Parent as ParenthesizedExpressionSyntax)
                .ToList();

            var lconds = new List<ExpressionSyntax>();
            var llnot = new List<ExpressionSyntax>();
            foreach (var parenthesizedCond in parenthesizedConds)
            {
                if (parenthesizedCond.SkipParenthesize() is BinaryExpressionSyntax binExpr &&
                    AreAntiLogicalOrBitwiseOperators(node.Kind(), binExpr.Kind()))
                {
                    // The list is cleared for each candidate, so matches are found only against
                    // the current group's conditions.
                    lconds.Clear();
                    SyntaxNodeUtils.ParseBooleanBinaryExpression(model, lconds, llnot, binExpr, binExpr.OperatorToken);
                    // Nested parenthesized groups inside the inner expression are also added as
                    // whole unwrapped expressions, so they too can match an outer condition.
                    lconds.AddRange(
                        binExpr.DescendantNodes()
                            .OfType<ParenthesizedExpressionSyntax>()
                            .Select(p => p.SkipParenthesize())
                    );
                    ExpressionSyntax skipParenthesizedExpr = null;
                    foreach (var expr in conditions)
                    {
                        skipParenthesizedExpr = expr.SkipParenthesize();

                        // The outer condition that is the group itself is excluded. Other
                        // conditions are compared by value, with enums, constants and literals
                        // compared by value and volatility ignored. For x && (x || y), the
                        // candidate group yields x and y, so the outer x matches and is reported.
                        if (!lconds.Any(s =>
                                expr != binExpr &&
                                SyntaxNodeUtils.CompareExpressions(
                                    model,
                                    skipParenthesizedExpr,
                                    s.SkipParenthesize(),
                                    SyntaxNodeUtils.NodesComparrisonOptions.CompareByExpressionValue |
                                    SyntaxNodeUtils.NodesComparrisonOptions.CompareEnumsByValue |
                                    SyntaxNodeUtils.NodesComparrisonOptions.CompareConstByValue |
                                    SyntaxNodeUtils.NodesComparrisonOptions.CompareLiteralByValue |
                                    SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueRest |
                                    SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile)))
                            continue;

                        // The operator texts are reassigned on every match, so when several groups
                        // match, the strings from the last match are the ones returned.
                        fOp = node.OperatorToken.ValueText;
                        sOp = binExpr.OperatorToken.ValueText;
                        errNodes.Add(expr);
                    }
                }
            }

            return errNodes.Count > 0;
        }

        /// <summary>
        /// Accepts only the &amp;&amp; with || and &amp; with | pairs, in either order; mixing
        /// families, such as &amp;&amp; with |, returns false.
        /// </summary>
        private bool AreAntiLogicalOrBitwiseOperators(SyntaxKind fKind, SyntaxKind sKind)
        {
            return ((fKind == SyntaxKind.LogicalAndExpression) && (sKind == SyntaxKind.LogicalOrExpression)) ||
                   ((fKind == SyntaxKind.LogicalOrExpression) && (sKind == SyntaxKind.LogicalAndExpression)) ||
                   ((fKind == SyntaxKind.BitwiseAndExpression) && (sKind == SyntaxKind.BitwiseOrExpression)) ||
                   ((fKind == SyntaxKind.BitwiseOrExpression) && (sKind == SyntaxKind.BitwiseAndExpression));
        }
    }
}
