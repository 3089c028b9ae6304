/*
 * Reports C# remainder operations, both `a % b` and `a %= b`, whose divisor can be exactly 1 or
 * -1, where the integer result is 0. Both visitor callbacks pass the operands and syntax kind into
 * ApplyRule3154, which ignores every kind except the two modulo forms. For those, it first checks
 * an exception list: non-integer left operands, code inside marked unit tests, and nodes resolving
 * to conversion methods. It then asks the virtual-value analysis for the divisor's possible
 * integer ranges. A report is added when any of those ranges is the single value 1 or the single
 * value -1.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3154CSharpRule : ISingleErrorCodeRule, IVisitBinaryExpressionRule, IVisitAssignmentExpressionRule
    {
        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        public string ErrorCode => ErrorCodes.V3154;

        public uint Level => (uint)RuleLevel.Lvl2;

        public uint CWEId => 682;

        public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node, AnalysisResults results)
        {
            // Every binary expression reaches here; non-modulo kinds fall to the default branch
            // and return false.
            var shouldReport = ApplyRule3154(model, visitInfo, node.Left, node.Right, node, node.Kind());
            if (shouldReport)
            {
                AppendError(results, node, node.OperatorToken.ValueText);
            }
        }

        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results)
        {
            var shouldReport = ApplyRule3154(model, visitInfo, node.Left, node.Right, node, node.Kind());
            if (shouldReport)
            {
                AppendError(results, node, node.OperatorToken.ValueText);
            }
        }

        private bool ApplyRule3154(SemanticModelAdapter model,
                                   VisitInfo visitInfo,
                                   ExpressionSyntax leftOpSrcValue,
                                   ExpressionSyntax rightOpSrcValue,
                                   SyntaxNode originalNode,
                                   SyntaxKind operationKind)
        {
            // Unwrapping parentheses lets `x % (1)` be evaluated like `x % 1`, and makes the
            // left-operand type lookup see the inner expression.
            leftOpSrcValue = leftOpSrcValue.SkipParenthesize();
            rightOpSrcValue = rightOpSrcValue.SkipParenthesize();

            switch (operationKind)
            {
                case SyntaxKind.ModuloAssignmentExpression:
                case SyntaxKind.ModuloExpression:
                {
                    // The exceptions are checked first, so the divisor's virtual value is only
                    // computed for cases that could be reported.
                    if (DiagnosticExceptions(model, originalNode, leftOpSrcValue))
                    {
                        return false;
                    }

                    var integerVV = VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfo.ParentContainer, rightOpSrcValue,
                        default);

                    return CheckRangeByOne(integerVV);
                }

                default:
                {
                    return false;
                }
            }
        }

        private void AppendError(
            AnalysisResults results,
            SyntaxNode originalNode,
            string operatorToken)
        {
            // The short message shows only the operator text (`%` or `%=`), while the verbose one
            // embeds the whole normalized expression.
            var messageEn = string.Format(AnalyzerResources.V3154Message, operatorToken);
            var messageRu = string.Format(AnalyzerResources.V3154MessageVerbose, originalNode.GetNormalizedText());

            results.AppendError(this, originalNode, messageEn, messageRu);
        }

        /// <summary>
        /// A range matches only when Low equals High, so a divisor known to lie in [-1, 1] or [1,
        /// 5] is not reported, while a branch where it is exactly 1 is.
        /// </summary>
        private static bool CheckRangeByOne(IntegerVirtualValue integerVV)
        {
            foreach (var rangeValue in integerVV.GetRanges())
            {
                if (rangeValue.Low == 1 && rangeValue.High == 1 || rangeValue.Low == -1 && rangeValue.High == -1)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool DiagnosticExceptions(SemanticModelAdapter model,
                                                 SyntaxNode node,
                                                 ExpressionSyntax left)
        {
            // Floating-point remainders are excluded because `5.5 % 1` yields 0.5, a meaningful
            // fractional part rather than a constant zero.
            if (!TypeUtils.IsIntegerType(model.GetTypeSymbol(left)?.SpecialType))
            {
                return true;
            }

            if (node.IsInsideUnitTestMarked(model))
            {
                return true;
            }

            if (model.GetSymbol(node) is IMethodSymbol { MethodKind: MethodKind.Conversion })
            {
                return true;
            }

            return false;
        }
    }
}
