/*
 * Warns about CancellationToken parameters of local functions and of methods that are not virtual,
 * overrides or interface implementations. Each visitor hands the parameter list and the block or
 * expression body to ApplyRuleToFunction. That method skips bodies inside unit-test-marked code,
 * bodies that only throw, and bodies whose invocations are all allowed. For each remaining
 * non-discard token parameter it asks SyntaxNodeUtils.AnalyzeUsageValueInBlock for a verdict and
 * reports the parameter when the answer is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3167CSharpRule : ISingleErrorCodeRule, IVisitMethodDeclarationRule, IVisitLocalFunctionStatementRule
    {
        /// <summary>
        /// Each parameter's type symbol is compared against this type through
        /// TypeUtils.AreTypesEqual.
        /// </summary>
        private readonly Type _cancellationTokenType = typeof(System.Threading.CancellationToken);

        /// <summary>
        /// Non-async methods from that class are allowed to be used in methods containing parameters of type CancellationToken:
        /// -----------------------------
        /// | Type                    | Method      |
        /// |:------------------------|:------------|
        /// | System.Threading.Tasks.Task | FromResult  |
        /// </summary>
        private (Type type, string methodName)[] _allowedMethods = new[]
        {
            (typeof(System.Threading.Tasks.Task), "FromResult")
        };

        /// <summary>
        /// A parameter with this name is excluded from the check.
        /// </summary>
        private const string DiscardSymbol = "_";

        public string ErrorCode => "V3167";
        public uint Level => 3;
        public uint CWEId => 0;
        public AnalyzerType AnalyzerType => AnalyzerType.SemanticCSharp;

        public void VisitLocalFunctionStatement(SemanticModelAdapter model, VisitInfo visitInfo, LocalFunctionStatementSyntax localFunctionStatement,
            AnalysisResults results)
        {
            ApplyRuleToFunction(
                model,
                localFunctionStatement.ParameterList.Parameters,
                functionBody: (CSharpSyntaxNode)localFunctionStatement.Body ?? localFunctionStatement.ExpressionBody,
                results);
        }

        public void VisitMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, MethodDeclarationSyntax methodDeclaration,
            AnalysisResults results)
        {
            // Virtual methods, overrides and interface implementations are skipped here, while
            // local functions get no such filter.
            if (methodDeclaration.IsVirtual(model) || methodDeclaration.IsOverrideOrImplementationForInterface(model))
                return;

            ApplyRuleToFunction(
                model,
                methodDeclaration.ParameterList.Parameters,
                functionBody: (CSharpSyntaxNode)methodDeclaration.Body ?? methodDeclaration.ExpressionBody,
                results);
        }

        private void ApplyRuleToFunction(
            SemanticModelAdapter model,
            IEnumerable<ParameterSyntax>? parametersNodes,
            CSharpSyntaxNode? functionBody,
            AnalysisResults results,
            uint? level = default)
        {
            if (parametersNodes is null || functionBody is null)
                return;

            // The query is deferred, so parameter types are looked up only if the checks below let
            // the loop run.
            var cancellationTokenParameters = parametersNodes.Where(
                parameterNode =>
                    TypeUtils.AreTypesEqual(model.GetTypeSymbol(parameterNode), _cancellationTokenType) &&
                        parameterNode.Identifier.ValueText != DiscardSymbol);

            if (functionBody.IsInsideUnitTestMarked(model))
                return;

            // Comparing with false skips both a throw-only body (true) and an unrecognized body
            // kind (null).
            if (DoesFunctionContainOnlyThrow(functionBody) != false)
                return;

            // The helper returns true when every invocation is allowed or there are none. The
            // check therefore continues only when the body calls something outside the list, and a
            // body that just returns Task.FromResult(x) is skipped.
            if (DoesFunctionContainInvocationsOtherThanAllowed(model, functionBody))
                return;

            // Neither caller passes a level, so the rule's Level of 3 is always used.
            level ??= Level;

            foreach (var cancellationTokenParameter in cancellationTokenParameters)
            {
                var usageValue = SyntaxNodeUtils.AnalyzeUsageValueInBlock(
                    model,
                    cancellationTokenParameter,
                    functionBody,
                    out var usageNode,
                    SyntaxNodeUtils.UsageAnalysisOptions.ReadWriteValue);

                // Only an exact true is reported; false and null leave the parameter unreported.
                if (usageValue == true)
                {
                    results.AppendError(
                        this,
                        cancellationTokenParameter,
                        AnalyzerResources.V3167Message,
                        verboseMessage: "",
                        level,
                        securityTags: ["SEC-SYNCHRONIZATION"]);
                }
            }
        }

        private bool? DoesFunctionContainOnlyThrow(CSharpSyntaxNode functionBody)
        {
            switch (functionBody)
            {
                case BlockSyntax block:
                    // A block counts only when its single statement is a throw, e.g. { throw new
                    // NotImplementedException(); }; any additional statement gives false.
                    return block.Statements.Count == 1 && block.Statements[0] is ThrowStatementSyntax;
                case ArrowExpressionClauseSyntax arrow:
                    return arrow.Expression is ThrowExpressionSyntax;
                case ExpressionSyntax expression:
                    return expression is ThrowExpressionSyntax;
                default:
                    return null; // unexpected type; do not run the check
            }
        }

        /// <summary>
        /// Returns false at the first invocation that IsCalleeMethodAnyOf does not confirm as
        /// allowed, treating a null answer the same as false.
        /// </summary>
        private bool DoesFunctionContainInvocationsOtherThanAllowed(
            SemanticModelAdapter model,
            CSharpSyntaxNode functionBody)
        {
            foreach (var invocationSyntaxNode in functionBody.DescendantNodesAndSelf().OfType<InvocationExpressionSyntax>())
            {
                if (SyntaxNodeUtils.IsCalleeMethodAnyOf(invocationSyntaxNode, model, _allowedMethods) != true)
                    return false;
            }

            return true;
        }
    }
}
