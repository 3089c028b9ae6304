/*
 * Reports a simple assignment written like "a =- b", where = is followed directly by a minus that
 * is itself followed by a space or tab, so it reads like the compound a -= b.
 */
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3036CSharpRule : ISingleErrorCodeRule, IVisitAssignmentExpressionRule
    {
        public const string errorCode = "V3036";
        private const uint defaultLevel = 2;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public string ErrorCode => errorCode;
        public uint Level => defaultLevel;
        public uint CWEId => 480;

        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results)
        {
            if (node.Kind() != SyntaxKind.SimpleAssignmentExpression)
                return;

            // Any whitespace right after = rules the line out, as in "a = - b".
            if(node.OperatorToken.TrailingTrivia.Count == 0)
            {
                // Whitespace after the minus is required, so "a =-1" and "a =-b" are not reported.
                if (node.Right.ToFullString().StartsWith("- ") || node.Right.ToFullString().StartsWith("-\t"))
                {
                    // Exempts negating the target itself, e.g. "x =- x", with the operands
                    // compared by value.
                    if (node.Right is PrefixUnaryExpressionSyntax rightNode 
                        && SyntaxNodeUtils.CompareExpressions(model, node.Left, rightNode.Operand, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                    {
                        return;
                    }
                    results.AppendError(this, node, AnalyzerResources.V3036Message,
                        string.Format(AnalyzerResources.V3036VerboseMessage, node.GetNormalizedText()));
                }
            }  
        }
    }
}
