/*
 * Flags null-coalescing expressions (`a ?? b`) and coalescing assignments (`a ??= b`) whose two
 * operands are judged to be the same value, since the right side then adds nothing. Both visitor
 * hooks filter by syntax kind and hand the operands to ApplyRuleV3170. That method rejects
 * operands that differ in kind or could yield different values on each evaluation, then defers to
 * a value-based structural comparison. Matches are reported through AppendError, which builds
 * messages from the operator text and the left operand.
 */
using System;
using System.Linq;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using EvbenorReportsLibrary.AnalyzerReport.Enums;

using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Rules {
    public class V3170CSharpRule
        : ISingleErrorCodeRule
        , IVisitBinaryExpressionRule
        , IVisitAssignmentExpressionRule {
        /// <summary>
        /// Exposed as a constant so the code can be referenced without an instance; ErrorCode
        /// returns the same value.
        /// </summary>
        public const string errorCode = "V3170";

        public string ErrorCode => errorCode;

        public uint Level => 1;

        /// <summary>
        /// CWE identifier attached to reports from this rule.
        /// </summary>
        public uint CWEId => 670;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        public void VisitBinaryExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            BinaryExpressionSyntax node,
            AnalysisResults results
        ) {
            // Every other binary operator, such as `+` or `&&`, is ignored here.
            if (node.Kind() != SyntaxKind.CoalesceExpression) {
                return;
            }

            if (ApplyRuleV3170(model, node.Left, node.Right)) {
                AppendError(results, node);
            }
        }

        public void VisitAssignmentExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            AssignmentExpressionSyntax node,
            AnalysisResults results
        ) {
            // Plain `=` and compound assignments like `+=` are skipped, so only `??=` reaches the
            // comparison.
            if (node.Kind() != SyntaxKind.CoalesceAssignmentExpression) {
                return;
            }

            if (ApplyRuleV3170(model, node.Left, node.Right)) {
                AppendError(results, node);
            }
        }

        /// <summary>
        /// Accepts either node type and reads the operator token, giving "??" or "??=", and the
        /// left operand for the verbose message; any other node leaves both unset and nothing is
        /// reported.
        /// </summary>
        private void AppendError(AnalysisResults results, ExpressionSyntax node) {
            ExpressionSyntax? leftValue = null;
            string operatorTokenText = string.Empty;

            if (node is AssignmentExpressionSyntax aes) {
                leftValue = aes.Left;
                operatorTokenText = aes.OperatorToken.ValueText;
            }

            if (node is BinaryExpressionSyntax bes) {
                leftValue = bes.Left;
                operatorTokenText = bes.OperatorToken.ValueText;
            }

            if (String.IsNullOrEmpty(operatorTokenText)) {
                return;
            }

            if (leftValue is null) {
                return;
            }

            results.AppendError(this, node,
                String.Format(AnalyzerResources.V3170Message, operatorTokenText),
                String.Format(AnalyzerResources.V3170MessageVerbose, operatorTokenText, leftValue.GetNormalizedText())
            );
        }

        /// <summary>
        /// Returns true only when no side effect or varying result can make the operands differ and
        /// the comparer finds them equal; for `x ?? x` both sides are identifiers and pass.
        /// </summary>
        private bool ApplyRuleV3170(SemanticModelAdapter model, ExpressionSyntax left, ExpressionSyntax right) {
            left = left.SkipParenthesize();
            right = right.SkipParenthesize();

            // Operands of different syntax kinds, such as `a ?? b.c`, are never reported.
            if (left.Kind() != right.Kind()) {
                return false;
            }

            // Because the kinds already match, both sides share the wrapper, so the await, checked
            // or default wrapper is stripped and the inner expressions or types are compared.
            if (left is AwaitExpressionSyntax laes) {
                if (right is AwaitExpressionSyntax raes) {
                    left = laes.Expression;
                    right = raes.Expression;
                }
            }

            if (left is CheckedExpressionSyntax lces) {
                if (right is CheckedExpressionSyntax rces) {
                    left = lces.Expression;
                    right = rces.Expression;
                }
            }

            if (left is DefaultExpressionSyntax ldes) {
                if (right is DefaultExpressionSyntax rdes) {
                    left = ldes.Type;
                    right = rdes.Type;
                }
            }

            var lDescendants = left.DescendantNodesAndSelf();
            var rDescendants = right.DescendantNodesAndSelf();

            // An increment or decrement changes state between evaluations, so `x++ ?? x++` is not
            // treated as a repeat.
            if (lDescendants.Any(n => n.IsIncrementOrDecrement()) || rDescendants.Any(n => n.IsIncrementOrDecrement())) {
                return false;
            }

            // The check uses `!= true`, so an invocation whose purity is unknown also blocks a
            // report, as does a known state-changing one.
            if (lDescendants.OfType<InvocationExpressionSyntax>().Any(m => model.IsImmutableStateMethod(m) != true)) {
                return false;
            }

            if (rDescendants.OfType<InvocationExpressionSyntax>().Any(m => model.IsImmutableStateMethod(m) != true)) {
                return false;
            }

            // Property getters that are not confirmed trivial may return a different value on each
            // read, so such identifiers stop the match.
            if (lDescendants.Where(n => n is IdentifierNameSyntax).Select(n => model.GetSymbol(n)).OfType<IPropertySymbol>().Any(symbol => model.IsTrivialProperty(symbol) != true)) {
                return false;
            }

            if (rDescendants.Where(n => n is IdentifierNameSyntax).Select(n => model.GetSymbol(n)).OfType<IPropertySymbol>().Any(symbol => model.IsTrivialProperty(symbol) != true)) {
                return false;
            }

            // A user-defined operator runs arbitrary code, so equal-looking operands using one may
            // still evaluate differently.
            if (left.DescendantNodesAndSelf().OfType<BinaryExpressionSyntax>().Where(n => {
                if (model.GetSymbol(n) is IMethodSymbol symbol) {
                    if (symbol.MethodKind == MethodKind.UserDefinedOperator) { // == != < > ...
                        return true;
                    }
                }
                return false;
            }).Any()) {
                return false;
            }

            if (right.DescendantNodesAndSelf().OfType<BinaryExpressionSyntax>().Where(n => {
                if (model.GetSymbol(n) is IMethodSymbol symbol) {
                    if (symbol.MethodKind == MethodKind.UserDefinedOperator) {
                        return true;
                    }
                }
                return false;
            }).Any()) {
                return false;
            }

            // The options make constants, enum members and literals compare by value, while object
            // creations are excluded from counting as equal.
            return SyntaxNodeUtils.CompareExpressions(model, left, right, SyntaxNodeUtils.NodesComparrisonOptions.CompareByExpressionValue
                | SyntaxNodeUtils.NodesComparrisonOptions.CompareEnumsByValue
                | SyntaxNodeUtils.NodesComparrisonOptions.CompareConstByValue
                | SyntaxNodeUtils.NodesComparrisonOptions.CompareLiteralByValue
                | SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueRest
                | SyntaxNodeUtils.NodesComparrisonOptions.CompareStructCast
                | SyntaxNodeUtils.NodesComparrisonOptions.CompareStructAssignment
                | SyntaxNodeUtils.NodesComparrisonOptions.NoCompareObjectCreationExpressions
            );
        }
    }
}
