/*
 * Reports an `is null` or `is not null` test inside an if condition when the tested expression's
 * type passes IsUnityEngineObject. VisitIsPatternExpression filters by syntax,
 * UnityCheckAndRuleApply by type, and ApplyRule drops cases where the tracked virtual value or its
 * contract already settles nullness, or where the expression text names an instance, singleton or
 * GetComponent access. Whatever is left is reported on the whole is-expression.
 */
using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3212CSharpRule
      : ISingleErrorCodeRule,
        IRule,
        IRuleInfo,
        IVisitIsPatternExpressionRule
    {
        /// <summary>
        /// Being a const, the code can be read without an instance; ErrorCode returns the same
        /// value.
        /// </summary>
        public const string errorCode = "V3212";

        public string ErrorCode => errorCode;

        public uint Level => 3;

        public uint CWEId => 0;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharpUnity;

        public void VisitIsPatternExpression(
          SemanticModelAdapter model,
          VisitInfo visitInfo,
          IsPatternExpressionSyntax node,
          AnalysisResults results)
        {
            // Is-pattern tests outside an if condition, such as in a return statement or an
            // assignment, are never reported.
            if (!node.IsInsideIfCondition())
                return;

            PatternSyntax pattern = node.Pattern;
            // Unwrapping the unary pattern lets `x is not null` reach the same null-constant check
            // as `x is null`, while patterns such as `x is Foo` fall through unreported.
            if (node.Pattern is UnaryPatternSyntax unaryPatternSyntax)
                pattern = unaryPatternSyntax.Pattern;
            if (pattern is ConstantPatternSyntax constantPatternSyntax
                && constantPatternSyntax.Expression.IsKind(SyntaxKind.NullLiteralExpression))
                UnityCheckAndRuleApply(model, visitInfo, node, results, node.Expression);
        }

        private void UnityCheckAndRuleApply(
          SemanticModelAdapter model,
          VisitInfo visitInfo,
          CSharpSyntaxNode node,
          AnalysisResults results,
          ExpressionSyntax expression)
        {
            // Any type that IsUnityEngineObject rejects ends the check here.
            if (!model.GetTypeSymbol(expression).IsUnityEngineObject(model))
                return;

            ApplyRule(model, visitInfo, node, results, expression);
        }

        private void ApplyRule(SemanticModelAdapter model, VisitInfo visitInfo, CSharpSyntaxNode node, AnalysisResults results, ExpressionSyntax expression)
        {
            // When the expression's nullness is already settled by dataflow or by a contract, the
            // test is left alone.
            if (IsValueNullOrUnknown(model, visitInfo, expression))
                return;

            // These are case-insensitive substring searches on the normalized text, so
            // `Player.Instance is null`, `mySingletonRef is null` and `GetComponent<Rigidbody>()
            // is null` are all skipped.
            if (expression.GetNormalizedText().IndexOf("instance", StringComparison.OrdinalIgnoreCase) >= 0
                || expression.GetNormalizedText().IndexOf("singleton", StringComparison.OrdinalIgnoreCase) >= 0
                || expression.GetNormalizedText().IndexOf("getcomponent", StringComparison.OrdinalIgnoreCase) >= 0)
                return;

            AppendErrorAndMessage(expression, node, results);
        }

        private void AppendErrorAndMessage(ExpressionSyntax expression, SyntaxNode node, AnalysisResults results)
        {
            // The error is attached to the is-expression node rather than to the tested
            // expression, with an empty extra argument and the rule's fixed level 3.
            results.AppendError(this, node, AnalyzerResources.V3212Message, "", Level);
        }

        private bool IsValueNullOrUnknown(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax expression)
        {
            ReferenceVirtualValue referenceVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, expression, true);
            // A Set value with any of Null, PotentialNull or NotNull counts as settled, so only an
            // unset value or another null state reaches the contract checks below.
            if (referenceVirtualValue.State == VirtualState.Set && (referenceVirtualValue.ValueNullState == NullState.Null || referenceVirtualValue.ValueNullState == NullState.PotentialNull || referenceVirtualValue.ValueNullState == NullState.NotNull))
                return true;

            switch (referenceVirtualValue.ContractExpression)
            {
                case BinaryExpressionSyntax binaryExpressionSyntax:
                    // A contract comparing with the null literal on either side through == or !=,
                    // for example `null != a`, counts as settled.
                    if (binaryExpressionSyntax.Left.IsKind(SyntaxKind.NullLiteralExpression) || binaryExpressionSyntax.Right.IsKind(SyntaxKind.NullLiteralExpression))
                    {
                        if (binaryExpressionSyntax.IsKind(SyntaxKind.EqualsExpression) || binaryExpressionSyntax.IsKind(SyntaxKind.NotEqualsExpression))
                            return true;
                    }
                    break;
                case AssignmentExpressionSyntax expressionSyntax:
                    // An assignment contract whose right side calls a method named GetComponent on
                    // a type IsUnityEngineObject accepts, such as `a = go.GetComponent<Foo>()`,
                    // also counts as settled.
                    if (expressionSyntax.Right is InvocationExpressionSyntax invocationExpressionSyntax && model.TryGetSymbol(invocationExpressionSyntax, out IMethodSymbol? symbol) && symbol.Name == "GetComponent" && symbol.ContainingType.IsUnityEngineObject(model))
                        return true;
                    break;
            }

            // Any other contract, or none, leaves the value unsettled, so the test is reported
            // unless ApplyRule's text filter drops it.
            return false;
        }
    }
}
