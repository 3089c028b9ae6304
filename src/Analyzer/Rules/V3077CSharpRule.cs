/*
 * Reports property setters and event add or remove accessors whose bodies never use the implicit
 * value parameter. Both visit methods pass the declaration and its name to ApplyRuleV3077. That
 * method skips declarations with fewer than two accessors or an Obsolete attribute, then calls
 * ApplyRule for each set, add or remove accessor. ApplyRule first removes Contracts and Debug
 * calls from the body through Exception_1. It then rules out bodies that are empty, only return,
 * throw, are interpreted by the virtual values evaluator, mention value in a comment, or hold #if
 * directives. Anything left is reported unless an identifier resolves to the value parameter or
 * cannot be resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Standalone;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3077CSharpRule : ISingleErrorCodeRule, IVisitPropertyDeclarationRule, IVisitEventDeclarationRule
    {
        public AnalyzerType AnalyzerType { get; } = AnalyzerType.Evbenor;
        public string ErrorCode { get; } = "V3077";

        public uint Level { get; } = 2;

        public uint CWEId => 0;

        public void VisitPropertyDeclaration(
    SemanticModelAdapter model,
    VisitInfo visitInfo,
    PropertyDeclarationSyntax node,
    AnalysisResults results)
        {
            ApplyRuleV3077(model, visitInfo, node, results, node.Identifier);
        }

        public void VisitEventDeclaration(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            EventDeclarationSyntax node,
            AnalysisResults results)
        {
            ApplyRuleV3077(model, visitInfo, node, results, node.Identifier);
        }

        public void ApplyRuleV3077(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            BasePropertyDeclarationSyntax node,
            AnalysisResults results,
            SyntaxToken identifier)
        {
            // A get-only or set-only property has a single accessor and is skipped here, as is an
            // expression-bodied property, which has no AccessorList.
            if (node.AccessorList == null || node.AccessorList.Accessors.Count < 2)
                return;

            var obsoleteAttributeName = "ObsoleteAttribute";
            // The match is on the attribute's resolved type name, so [Obsolete] and
            // [System.Obsolete] both suppress the check.
            if (node.AttributeLists.Any(attributeList => 
                    attributeList.Attributes.Any(attribute => 
                        model.GetTypeSymbol(attribute)?.Name == obsoleteAttributeName)))
                return;

            // ApplyRule overwrites this through ref with each accessor's own line before any other
            // check, so each report points at the accessor that was tested.
            int lineAccessor_1 = 1;

            foreach (var acc in node.AccessorList.Accessors)
            {
                // Each accessor matches at most one of the three kinds, so ApplyRule runs at most
                // once per accessor. A get accessor matches none and is never tested.
                if (acc.IsKind(SyntaxKind.SetAccessorDeclaration) &&
                    ApplyRule(model, visitInfo, acc, ref lineAccessor_1))
                {
                    results.AppendError(
                        this,
                        new[] { lineAccessor_1 },
                        AnalyzerResources.V3077SetMessage,
                        string.Format(AnalyzerResources.V3077SetVerboseMessage,
                            identifier.ToString()));
                }

                if (acc.IsKind(SyntaxKind.AddAccessorDeclaration) &&
                    ApplyRule(model, visitInfo, acc, ref lineAccessor_1))
                {
                    results.AppendError(
                        this,
                        new[] { lineAccessor_1 },
                        string.Format(AnalyzerResources.V3077EventMessage, "add"),
                        string.Format(AnalyzerResources.V3077EventVerboseMessage, "add", identifier.ToString()));
                }

                if (acc.IsKind(SyntaxKind.RemoveAccessorDeclaration) &&
                    ApplyRule(model, visitInfo, acc, ref lineAccessor_1))
                {
                    results.AppendError(
                        this,
                        new[] { lineAccessor_1 },
                        string.Format(AnalyzerResources.V3077EventMessage, "remove"),
                        string.Format(AnalyzerResources.V3077EventVerboseMessage, "remove", identifier.ToString()));
                }
            }
        }

        public bool ApplyRule(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            AccessorDeclarationSyntax accessor,
            ref int line)
        {
            // The line is set even when the method returns false, so the caller always holds the
            // line of the last accessor looked at.
            line = accessor.GetLineNumber();

            // An auto-implemented accessor such as set; has neither kind of body and is never
            // reported.
            if (accessor.Body == null && accessor.ExpressionBody == null)
            {
                return false;
            }

            SyntaxNode body = null;
            if (accessor.Body != null)
            {
                body = accessor.Body;
            }

            if (accessor.ExpressionBody != null)
            {
                body = accessor.ExpressionBody;
            }


            if (body == null)
                return false;

            // For a block body this lists its statements. For an expression body such as set => _x
            // = 5; it holds just the expression, not a statement.
            var bodylist = body.ChildNodes().ToList();

            static bool MethodNameContainsThrow(InvocationExpressionSyntax invocation)
            {
                if (invocation == null)
                    return false;

                // The match is a case-insensitive substring, so a call to ThrowIfNull or
                // ThrowHelper.Fail both count as throwing.
                return invocation.GetMethodName()?.ToLower().Contains("throw") ?? false;
            }

            // This runs before the count checks. A setter whose only statement is
            // Debug.Assert(...) is left with zero nodes and returns false.
            Exception_1(model, bodylist);

            if (bodylist.Count == 0)
                return false;

            // A single return; or ; statement, or a lone call whose name contains throw, counts as
            // a deliberately empty accessor.
            if (bodylist.Count == 1)
            {
                if (bodylist[0] is ReturnStatementSyntax)
                    return false;

                if (bodylist[0] is EmptyStatementSyntax)
                    return false;

                if (bodylist[0] is ExpressionStatementSyntax exprStatement &&
                    MethodNameContainsThrow(exprStatement.Expression as InvocationExpressionSyntax))
                {
                    return false;
                }


                // This catches an expression body that is itself such a call, as in set =>
                // ThrowNotSupported();.
                if (MethodNameContainsThrow(bodylist[0] as InvocationExpressionSyntax))
                    return false;
            }

            if (accessor.Body?.Statements.Any(x => x is ThrowStatementSyntax) == true)
                return false;

            // For an expression body, the throw expression is the single node in bodylist, as in
            // set => throw new NotSupportedException();.
            if (bodylist.Any(x => x is ThrowExpressionSyntax))
                return false;

            // Only block bodies are walked. If the virtual values evaluator reports any expression
            // statement as interpreted, the accessor is not reported.
            foreach (var exprStatement in accessor.Body?.Statements.OfType<ExpressionStatementSyntax>() ?? Array.Empty<ExpressionStatementSyntax>())
            {
                var vvfinder = VirtualValuesFinder.Create(model, visitInfo.ParentContainer, exprStatement.Expression,
                    visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
                var virtualValuesContainer = vvfinder.GetVirtualValuesContainer(exprStatement.Expression);
                var virtualValueEvaluator = new VirtualValuesEvaluator(model, exprStatement.Expression,
                    virtualValuesContainer.Clone());
                virtualValueEvaluator.MergeInterproceduralIndirectResults(exprStatement.Expression, false, out var isInterpreted,
                    null);
                if (isInterpreted)
                    return false;
            }

            if (accessor.Body?.Statements.Any(x => x is ThrowStatementSyntax) == true)
                return false;

            // A single-line or multi-line comment inside the accessor that contains value as a
            // whole word suppresses the report.
            if (accessor.DescendantTrivia().Any(x =>
                    (x.IsKind(SyntaxKind.SingleLineCommentTrivia) || x.IsKind(SyntaxKind.MultiLineCommentTrivia)) &&
                    !(x.ToString().IndexOfWholeWord("value", StringComparison.InvariantCulture, SearchMode.WholeWord) == -1)))
                return false;


            // #if or #endif inside the body means some code may be compiled out, so no report is
            // made.
            if (body.DescendantTrivia().Any(x => x.IsKind(SyntaxKind.IfDirectiveTrivia) ||
                                                 x.IsKind(SyntaxKind.EndIfDirectiveTrivia)))
                return false;

            // Example: set { _x = 5; } leaves one statement, _x resolves to a field, and nothing
            // resolves to a parameter named value, so this returns true. An identifier the model
            // cannot resolve also counts as a possible use of value and gives false.
            return !body.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>().Any(v =>
            {
                var symbol = model.GetSymbol(v);
                return symbol == null || (symbol.Name == "value" && symbol.Kind == SymbolKind.Parameter);
            });
        }

        /// <summary>
        /// Removes expression statements that call members defined under
        /// System.Diagnostics.Contracts or System.Diagnostics.Debug. It walks from the end so that
        /// RemoveAt does not shift the indexes still to be visited. Only top-level invocation
        /// statements are removed; a nested call stays in the list.
        /// </summary>
        private void Exception_1(SemanticModelAdapter model, List<SyntaxNode> list)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var node = list[i];

                if (node is ExpressionStatementSyntax exprStatement)
                {
                    if (exprStatement.Expression is InvocationExpressionSyntax invocation)
                    {
                        var symbol = model.GetSymbol(invocation);

                        if (symbol != null)
                        {
                            var symbolString = SymbolNameCache.GetCachedSymbolString(symbol.OriginalDefinition);

                            if (symbolString != null)
                            {
                                if (symbolString.StartsWith("System.Diagnostics.Contracts") ||
                                    symbolString.StartsWith("System.Diagnostics.Debug"))
                                {
                                    list.RemoveAt(i);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
