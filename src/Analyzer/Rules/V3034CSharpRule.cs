/*
 * Reports a simple assignment written like "a =!b", where nothing follows the = and the right side
 * text begins with !, so it reads like the comparison a != b.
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
    public class V3034CSharpRule : ISingleErrorCodeRule, IVisitAssignmentExpressionRule
    {
        public const string errorCode = "V3034";
        private const uint defaultLevel = 2;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public string ErrorCode => errorCode;
        public uint Level => defaultLevel;
        public uint CWEId => 480;

        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results)
        {
            if (node.Kind() != SyntaxKind.SimpleAssignmentExpression)
                return;

            // A space after = becomes trailing trivia of the operator token, so "a = !b" is not
            // reported while "a =!b" is.
            if (node.OperatorToken.TrailingTrivia.Count == 0 
                && node.Right.ToFullString().StartsWith("!"))
            {
                // Exempts toggles such as "flag =!flag", where the negated operand equals the
                // assigned target by value.
                if (node.Right is PrefixUnaryExpressionSyntax rightNode 
                    && SyntaxNodeUtils.CompareExpressions(model, node.Left, rightNode.Operand, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                {
                    return;
                }
                // The verbose message embeds the whole assignment text.
                results.AppendError(this, node, AnalyzerResources.V3034Message,
                    string.Format(AnalyzerResources.V3034VerboseMessage, node));
            }
        }
    }
}
