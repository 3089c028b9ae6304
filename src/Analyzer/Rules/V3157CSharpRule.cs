/*
 * Reports integer division and modulo, including compound assignment forms, whose divisor's
 * absolute value always exceeds the dividend's, so the quotient is always zero or the remainder is
 * just the dividend. Binary and assignment visits both go through ApplyRule3157, which strips
 * parentheses, skips non-integer operands and unit-test-marked code, then gets each operand's
 * possible integer ranges from VirtualValuesUtils. IsAlwaysLess compares those ranges, and
 * AppendError picks the modulo or division message for the report.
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
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace BelraVex.ObmeRix.Analyzer.Rules {
    public class V3157CSharpRule: ISingleErrorCodeRule, IVisitBinaryExpressionRule, IVisitAssignmentExpressionRule {
        public const string errorCode = "V3157";
        
        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        public string ErrorCode => errorCode;
        public uint Level => 2;
        public uint CWEId => 682;

        public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node, AnalysisResults results) {
            ApplyRule3157(model, visitInfo, results, node.Left, node.Right, node, node.Kind());
        }

        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results) {
            ApplyRule3157(model, visitInfo, results, node.Left, node.Right, node, node.Kind());
        }

        private void ApplyRule3157(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            AnalysisResults results,
            ExpressionSyntax leftOp,
            ExpressionSyntax rightOp,
            SyntaxNode originalNode,
            SyntaxKind operationKind
        ) {
            // Parentheses are stripped so that (x) and x get the same type lookup and range
            // analysis.
            leftOp = leftOp.SkipParenthesize();
            rightOp = rightOp.SkipParenthesize();

            // This runs before the kind check, so every visited node gets a type lookup, while
            // ranges are computed only for the four division and modulo kinds.
            if (CheckDiagnosticExceptions(model, originalNode, leftOp, rightOp)) return;

            if (IsInterestedOperation(operationKind)) {
                var leftOpValueRanges = VirtualValuesUtils.GetIntegerVirtualValue(
                    model,
                    visitInfo.ParentContainer!,
                    leftOp,
                    default(CancellationToken),
                    true,
                    true
                ).GetRanges();

                var rightOpValueRanges = VirtualValuesUtils.GetIntegerVirtualValue(
                    model,
                    visitInfo.ParentContainer!,
                    rightOp,
                    default(CancellationToken),
                    true,
                    true
                ).GetRanges();

                if (IsAlwaysLess(leftOpValueRanges, rightOpValueRanges)) {
                    AppendError(results, originalNode, operationKind);
                }
            }
        }

        /// <summary>
        /// Returns true only when every right range lies strictly on one side of zero and its
        /// smallest magnitude exceeds the left operand's largest magnitude. For example, left [0,5]
        /// and right [10,20] give 5 &lt; 10, so the result is true. An empty list on either side
        /// means nothing is known, so the result is false.
        /// </summary>
        private static bool IsAlwaysLess(List<IntegerRange> leftValueRanges, List<IntegerRange> rightValueRanges) {
            if (leftValueRanges.Count == 0 || rightValueRanges.Count == 0) return false;

            var leftRange = leftValueRanges.Max(static e => e.High);
            // Despite its name, this holds the left operand's largest possible absolute value. For
            // example, ranges [-7,3] give max(|-7|, |3|) = 7.
            var leftMinRange = BigInteger.Max(BigInteger.Abs(leftValueRanges.Min(static e => e.Low)), BigInteger.Abs(leftRange));

            foreach (var currentValue in rightValueRanges) {
                if (currentValue.Low > 0 && currentValue.High > 0) {
                    // For a wholly positive range, Low is the divisor value closest to zero.
                    if (leftMinRange >= currentValue.Low) {
                        return false;
                    }
                } else if (currentValue.Low < 0 && currentValue.High < 0) {
                    // For a wholly negative range, High is the value closest to zero. For example,
                    // a left magnitude of 7 against [-6,-4] gives 7 >= 4, so nothing is reported.
                    if (leftMinRange >= BigInteger.Abs(currentValue.High)) {
                        return false;
                    }
                } else {
                    // A range that touches or spans zero allows divisors no larger than the
                    // dividend, so the result cannot be proven.
                    return false;
                }
            }

            return true;
        }

        private void AppendError(AnalysisResults results, SyntaxNode originalNode, SyntaxKind operationKind) {
            string errorMessage, errorMessageVerbose;

            switch (operationKind) {
                case SyntaxKind.ModuloExpression:
                case SyntaxKind.ModuloAssignmentExpression: {
                    errorMessage = AnalyzerResources.V3157MessageModulo;
                    errorMessageVerbose = string.Format(
                        AnalyzerResources.V3157MessageModuloVerbose,
                        originalNode.GetNormalizedText()
                    );
                    break;
                }
                // Only the two divide kinds reach this branch, because IsInterestedOperation
                // admits just the four division and modulo kinds.
                default: {
                    errorMessage = AnalyzerResources.V3157MessageDivision;
                    errorMessageVerbose = string.Format(
                        AnalyzerResources.V3157MessageDivisionVerbose,
                        originalNode.GetNormalizedText()
                    );
                    break;
                }
            }

            results.AppendError(this, originalNode, errorMessage, errorMessageVerbose);
        }

        private static bool IsInterestedOperation(SyntaxKind operationKind) {
            switch (operationKind) {
                case SyntaxKind.ModuloExpression:
                case SyntaxKind.ModuloAssignmentExpression:
                case SyntaxKind.DivideExpression:
                case SyntaxKind.DivideAssignmentExpression: {
                    return true;
                }
                default: {
                    return false;
                }
            }
        }

        private static bool CheckDiagnosticExceptions(
            SemanticModelAdapter model,
            SyntaxNode binExpr,
            ExpressionSyntax left,
            ExpressionSyntax right
        ) {
            var typeLeft = model.GetTypeSymbol(left)?.SpecialType;
            var typeRight = model.GetTypeSymbol(right)?.SpecialType;

            // The rule applies only when TypeUtils accepts both operands' special types as integer
            // types. A missing type symbol yields a null special type here.
            if (!TypeUtils.IsIntegerType(typeLeft) || !TypeUtils.IsIntegerType(typeRight)) {
                return true;
            }

            if (binExpr.IsInsideUnitTestMarked(model)) {
                return true;
            }

            return false;
        }
    }
}
