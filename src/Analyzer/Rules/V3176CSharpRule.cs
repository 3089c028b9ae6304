/*
 * Reports a compound &= or |= assignment whose right operand always evaluates to one boolean
 * value. The operand is evaluated through virtual values gathered for the enclosing container, and
 * the report carries CWE 571 for a constant true or 570 for a constant false.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using Microsoft.CodeAnalysis.CSharp;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3176CSharpRule : ISingleErrorCodeRule, IVisitAssignmentExpressionRule
    {
        private const uint CWEAlwaysTrue = 571;
        private const uint CWEAlwaysFalse = 570;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public string ErrorCode => "V3176";
        public uint Level => 2;
        public uint CWEId => 0;

        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results)
        {
            if (!node.IsKind(SyntaxKind.AndAssignmentExpression) && !node.IsKind(SyntaxKind.OrAssignmentExpression))
            {
                return;
            }

            // Right operands that are binary expressions, even inside parentheses, are skipped,
            // e.g. flag &= a || b.
            if (node.Right.SkipParenthesize() is BinaryExpressionSyntax)
            {
                return;
            }

            var parent = visitInfo.ParentContainer;
            var virtualValues = VirtualValuesFinder.Create(model, parent, node.Right, parent.Walker.TimeoutAndGlobalCancellationToken);
            var virtualValuesEvaluator = new BooleanVirtualValuesEvaluator(model, node.Right, virtualValues.GetVirtualValuesContainer(node));
            // Evaluate returns no value when the operand's result is not fixed, and then nothing
            // is reported.
            var possibleValue = virtualValuesEvaluator.Evaluate();

            if (!possibleValue.HasValue)
            {
                return;
            }
            // bool.ToString gives True or False, which is lowered to the C# literal spelling; e.g.
            // flag |= true yields the operator |= and the text true.
            var possibleValueAsString = possibleValue.Value.ToString().ToLower();
            var message = string.Format(AnalyzerResources.V3176Message, node.OperatorToken.Text, possibleValueAsString);

            var additionalMessage = string.Empty;
            var cwe = possibleValue.Value ? CWEAlwaysTrue : CWEAlwaysFalse;

            // The verbose text naming the operand is added only when the operand is not written
            // directly as a literal, e.g. flag &= isReady where isReady is known to be false.
            if (!(node.Right is LiteralExpressionSyntax))
            {
                additionalMessage = string.Format(AnalyzerResources.V3176MessageVerbose, node.OperatorToken.Text, node.Right, possibleValueAsString);
            }

            results.AppendError(this, node, message, additionalMessage, cweId: cwe);
        }
    }
}
