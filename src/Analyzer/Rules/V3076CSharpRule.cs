/*
 * Reports comparisons where one side is a float or double constant that evaluates to NaN.
 * VisitBinaryExpression only looks at the six equality and relational operators and asks the
 * semantic model for the constant value of each operand. A NaN on either side marks an error and
 * records the other operand, and its type name, for the message. The report's CWE id depends on
 * the operator: != gets the always-true id and every other comparison gets the always-false id.
 */
using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3076CSharpRule : ISingleErrorCodeRule, IVisitBinaryExpressionRule
    {
        public const string errorCode = "V3076";

        private const uint defaultLevel = 1;

        public AnalyzerType AnalyzerType { get; } = AnalyzerType.Evbenor;

        public string ErrorCode { get; } = errorCode;

        public uint Level { get; } = defaultLevel;

        /// <summary>
        /// This stays 0; each report instead passes CWEIdAlwaysTrue or CWEIdAlwaysFalse, chosen
        /// from the operator.
        /// </summary>
        public uint CWEId => 0;

        private const uint CWEIdAlwaysTrue = 571;
        private const uint CWEIdAlwaysFalse = 570;

        public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node, AnalysisResults results)
        {
            // Only ==, !=, <, >, <= and >= go on; every other binary kind, such as arithmetic or
            // logical operators, returns at once.
            if (node.Kind() != SyntaxKind.EqualsExpression &&
                node.Kind() != SyntaxKind.NotEqualsExpression &&
                node.Kind() != SyntaxKind.LessThanExpression &&
                node.Kind() != SyntaxKind.GreaterThanExpression &&
                node.Kind() != SyntaxKind.LessThanOrEqualExpression &&
                node.Kind() != SyntaxKind.GreaterThanOrEqualExpression)
            {
                return;
            }

            // e and type are read only when hasError is set, and each branch that sets hasError
            // also sets both of them.
            var e = (ExpressionSyntax)node;
            var type = String.Empty;
            var hasError = false;
            #region NaN checks

            // A non-constant operand gives HasValue false, so an expression like x == y is never
            // reported.
            var leftConst = model.GetConstantValue(node.Left);
            if (leftConst.HasValue)
            {
                if (leftConst.Value is Single && Single.IsNaN((Single)leftConst.Value))
                {
                    hasError = true;
                    e = node.Right;
                    type = "float";
                }
                if (leftConst.Value is Double && Double.IsNaN((Double)leftConst.Value))
                {
                    hasError = true;
                    e = node.Right;
                    type = "double";
                }
            }

            // The right side is checked after the left, so when both operands are NaN constants, e
            // ends up as node.Left and type comes from the right constant.
            var rightConst = model.GetConstantValue(node.Right);
            if (rightConst.HasValue)
            {
                if (rightConst.Value is Single && Single.IsNaN((Single)rightConst.Value))
                {
                    hasError = true;
                    e = node.Left;
                    type = "float";
                }
                else if (rightConst.Value is Double && Double.IsNaN((Double)rightConst.Value))
                {
                    hasError = true;
                    e = node.Left;
                    type = "double";
                }
            }
            #endregion

            if (hasError)
            {
                // Under IEEE 754 every comparison with NaN is false except !=, which is true. So x
                // != double.NaN gets 571, while x == double.NaN or x < float.NaN gets 570. The
                // verbose message shows e, the operand compared with NaN.
                results.AppendError(this, node,
                    string.Format(AnalyzerResources.V3076Message, type),
                    string.Format(AnalyzerResources.V3076VerboseMessage, e.GetNormalizedText(), type),
                    cweId: node.IsKind(SyntaxKind.NotEqualsExpression) ? CWEIdAlwaysTrue : CWEIdAlwaysFalse);
            }
        }
    }
}
