/*
 * Reports a simple assignment written like "a =+b", with nothing between = and a right side
 * starting with +, which reads like the compound a += b.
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
    public class V3035CSharpRule : ISingleErrorCodeRule, IVisitAssignmentExpressionRule
    {
        public const string errorCode = "V3035";
        private const uint defaultLevel = 2;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public string ErrorCode => errorCode;
        public uint Level => defaultLevel;
        public uint CWEId => 480;

        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results)
        {
            if (node.Kind() != SyntaxKind.SimpleAssignmentExpression)
                return;

            // A space after = is trailing trivia of the operator, so "a = +b" is skipped; unlike
            // the ! and - checks, no operand comparison exempts anything, so "a =+a" is reported.
            if (node.OperatorToken.TrailingTrivia.Count == 0 
                && node.Right.ToFullString().StartsWith("+"))
            {
                // The verbose message carries the normalized assignment text.
                results.AppendError(this, node, AnalyzerResources.V3035Message,
                    string.Format(AnalyzerResources.V3035VerboseMessage, node.GetNormalizedText()));
            }
        }
    }
}
