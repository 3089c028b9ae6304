/*
 * Reports a prefix unary operator applied directly to another prefix unary operator of the same
 * kind, with any parentheses between them ignored. A doubled logical not is reported only when its
 * innermost operand has a known type that is not a reference type, and then at lowLevel instead of
 * Level.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3075CSharpRule : ISingleErrorCodeRule, IVisitPrefixUnaryExpressionRule
    {
        public uint CWEId => 0;
        public uint lowLevel = 3;
        public void VisitPrefixUnaryExpression(SemanticModelAdapter model, Core.Walkers.VisitInfo visitInfo, PrefixUnaryExpressionSyntax node, AnalysisResults results)
        {
            // The level out of ApplyRule is passed to AppendError, so each report can have its own
            // priority.
            if (ApplyRule(model, node, out var level))
            {
                results.AppendError(this, node,
                    string.Format(AnalyzerResources.V3075Message, node.OperatorToken),
                    string.Format(AnalyzerResources.V3075VerboseMessage,
                    node.OperatorToken, node.GetNormalizedText()),
                    level);
            }
        }

        private bool ApplyRule(SemanticModelAdapter model, PrefixUnaryExpressionSyntax node, out uint level)
        {
            level = Level;
            var unwrappedExpr = node.Operand.SkipParenthesize();
            // For example, !(!flag) and - -x match, while -!x does not, because the outer and
            // inner kinds differ.
            if (node.Kind() != unwrappedExpr.Kind()) return false;
            if (unwrappedExpr.IsKind(SyntaxKind.LogicalNotExpression))
            {
                var innerNotExpr = unwrappedExpr.SkipParenthesize() as PrefixUnaryExpressionSyntax;
                if (innerNotExpr == null) return false;
                var unwrappedSub = model.GetTypeSymbol(innerNotExpr.Operand);
                // With no known type or a reference type, no report is made; for a bool operand,
                // !!flag is reported at level 3.
                if (unwrappedSub == null || unwrappedSub.IsReferenceType) return false;
                // Only this report gets the lower priority; the rule's own level stays.
                level = lowLevel;
            }

            return true;
        }
        public AnalyzerType AnalyzerType { get; } = AnalyzerType.CSharp;

        public string ErrorCode { get; } = "V3075";

        /// <summary>
        /// Settable default level used for every report except the doubled logical not.
        /// </summary>
        public uint Level { get; set; } = 2;
    }
}
