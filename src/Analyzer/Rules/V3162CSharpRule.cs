/*
 * Flags the return of an empty local collection that is not otherwise used, and reports it once
 * the enclosing method or property has been visited. Each visited return statement whose
 * expression implements IEnumerable is recorded in a shared list. Returns that pass the
 * per-statement checks go into a second list. Method and property visits attach an AfterNodeVisit
 * handler that calls AfterBlockVisit, which makes the final checks, reports, and then clears both
 * lists. Results therefore depend on return statements being visited before that handler fires,
 * and the lists are shared by everything visited in between.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System.Collections.Generic;
using System.Linq;
using static BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils;
using static BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeExtensions;
using System;

namespace BelraVex.ObmeRix.Analyzer.Rules;

/// <summary>
/// The class containing the implementation of the language_C# V3162 diagnostic rule.
/// </summary>
public class V3162CSharpRule : ISingleErrorCodeRule, IVisitReturnStatementRule, IVisitMethodDeclarationRule, IVisitPropertyDeclarationRule
{
    public string ErrorCode => "V3162";

    public uint Level => 2;

    public uint CWEId => 0;

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    /// <summary>
    /// Return expressions that passed every check made at the return statement and wait for the
    /// final filtering in AfterBlockVisit.
    /// </summary>
    private readonly List<ExpressionSyntax> _warningNodes = [];

    /// <summary>
    /// All nodes of return statements, where node will be some kind of collection.
    /// </summary>
    private readonly List<SyntaxNode> _allReturnExpressions = [];

    public void VisitMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, MethodDeclarationSyntax node, AnalysisResults results)
    {
        // The handler runs after the declaration's subtree has been visited, so all of its returns
        // have already been collected.
        visitInfo.AfterNodeVisit += (s, e) =>
        {
            AfterBlockVisit(model, results);
        };
    }

    public void VisitPropertyDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, PropertyDeclarationSyntax node, AnalysisResults results)
    {
        visitInfo.AfterNodeVisit += (s, e) =>
        {
            AfterBlockVisit(model, results);
        };
    }

    public void VisitReturnStatement(SemanticModelAdapter model, VisitInfo visitInfo, ReturnStatementSyntax node, AnalysisResults results)
    {
        ApplyRule3162(model, visitInfo, node);
    }

    private void ApplyRule3162(SemanticModelAdapter model, VisitInfo visitInfo, ReturnStatementSyntax node)
    {
        var expression = node.Expression;
        if (expression == null ||
            !ImplementsInterestingInterface(model, expression))
        {
            return;
        }

        _allReturnExpressions.Add(expression);

        var expressionSymbol = model.GetSymbol(expression);
        var declaration = expressionSymbol?.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax();

        // Only locals with a declaring syntax are examined. The exception check removes cases this
        // rule does not handle.
        if (declaration == null ||
            !expression.IsLocal(model) ||
            CheckDiagnosticOnExceptions(model, expression, expressionSymbol, declaration))
        {
            return;
        }

        // A warning is kept only when the count range is exactly [0,0] and both usage helpers
        // return false, which means both underlying usage analyses returned true.
        if (CollectionIsEmpty(model, visitInfo, expression) &&
            !NodeWasUsedBetweenDeclarationAndSelf(model, expression, declaration) &&
            !NodeWasUsedAfterSelf(model, expression, declaration))
        {
            _warningNodes.Add(expression);
        }
    }

    private void AfterBlockVisit(SemanticModelAdapter model, AnalysisResults results)
    {
        if (_warningNodes.Count == 0)
        {
            // The lists are cleared even when there is nothing to report, so returns from this
            // declaration do not carry over into the next one.
            ClearData();
            return;
        }

        foreach (var warningNode in _warningNodes)
        {
            var areaInWhichIsLocated = GetAreaInWhichIsLocated(warningNode);

            if (_allReturnExpressions
                .Where(node => AreNodesTheSameVariable(
                    model,
                    node,
                    warningNode,
                    NodesComparrisonOptions.CompareByValueAlways)).Count() <= 1)
            {
                if (warningNode.UpToKind([SyntaxKind.Block]) is BlockSyntax expressionBlock)
                {
                    var expressionSymbol = model.GetSymbol(warningNode);
                    var expressionDefinition = (expressionSymbol?.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax()).UpTo<StatementSyntax>();
                    var warningStatement = warningNode.UpTo<StatementSyntax>();

                    if (expressionDefinition != null)
                    {
                        var warningNodeIndex = expressionBlock.Statements.IndexOf(warningStatement);
                        var definitionNodeIndex = expressionBlock.Statements.IndexOf(expressionDefinition);

                        // If either statement is not a direct child of the block, for example a
                        // return nested inside an if, IndexOf gives -1 and the error is reported.
                        if (warningNodeIndex == -1 || definitionNodeIndex == -1)
                        {
                            AppendError(results, warningNode);
                        }
                        else if (warningNodeIndex - 1 != definitionNodeIndex &&
                                warningNodeIndex != definitionNodeIndex)
                        {
                            AppendError(results, warningNode);
                        }
                    }
                }
            }
        }

        ClearData();
    }

    /// <summary>
    /// Returns true to skip the return when the expression is `this` or data flow cannot be
    /// analyzed. It also skips when the variable is captured by a lambda or local function.
    /// Non-string variables are skipped when their declarator has no initializer or is initialized
    /// by something other than `new ...` or `null`, for example `var items = GetItems();`. String
    /// variables are never skipped by the initializer check.
    /// </summary>
    private bool CheckDiagnosticOnExceptions(SemanticModelAdapter model , ExpressionSyntax expression, ISymbol? expressionSymbol, SyntaxNode? declaration)
    {
        if (expression.IsKind(SyntaxKind.ThisExpression))
        {
            return true;
        }

        var dataFlowAnalysis = model.AnalyzeDataFlow(expression);

        if (dataFlowAnalysis == null ||
            dataFlowAnalysis.Captured.Contains(expressionSymbol, SymbolEqualityComparer.Default))
        {
            return true;
        }

        var expressionTypeSymbol = model.GetTypeSymbol(expression);

        if (expressionTypeSymbol == null ||
            expressionTypeSymbol.SpecialType != SpecialType.System_String)
        {
            if (declaration is VariableDeclaratorSyntax variableDeclarator)
            {
                if (variableDeclarator.Initializer?.Value is not ObjectCreationExpressionSyntax)
                {
                    if (variableDeclarator.Initializer?.Value is not LiteralExpressionSyntax literal ||
                        !literal.Token.IsKind(SyntaxKind.NullKeyword))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    private static bool ImplementsInterestingInterface(SemanticModelAdapter model, ExpressionSyntax node)
    {
        var typeInterfaces = model.GetTypeSymbol(node)?.AllInterfaces;
        if (typeInterfaces is null)
        {
            return false;
        }

        // Checks all interfaces, including inherited ones, so any type implementing non-generic
        // IEnumerable qualifies, including string.
        return typeInterfaces.Value.Any(e => e.SpecialType == SpecialType.System_Collections_IEnumerable);
    }

    private bool CollectionIsEmpty(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax node)
    {
        // The reference's Count virtual value must be a single range from 0 to 0. A range such as
        // [0,5] or several ranges means the collection may hold items.
        var range = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, node).Count.GetRanges();
        return range.Count == 1 && range[0].Low == 0 && range[0].High == 0;
    }

    private static bool NodeWasUsedBetweenDeclarationAndSelf(SemanticModelAdapter model, SyntaxNode node, SyntaxNode nodeDeclaration)
    {
        // Returns true when the usage analysis between the declaration and this node reports false
        // or gives no answer (null).
        return !(SyntaxNodeUtils.AnalyzeUsageBetween(model, nodeDeclaration, node, UsageAnalysisOptions.ReadWriteValue, NodesComparrisonOptions.CompareByValueAlways) ?? false);
    }

    private static bool NodeWasUsedAfterSelf(SemanticModelAdapter model, SyntaxNode node, SyntaxNode nodeDeclaration)
    {
        // Without an enclosing block this returns true, which stops the caller from recording a
        // warning.
        var nodeBlock = nodeDeclaration.UpTo<BlockSyntax>();
        if (nodeBlock == null)
        {
            return true;
        }

        return !(SyntaxNodeUtils.AnalyzeUsageInBlockAfterValue(model, node, nodeBlock, UsageAnalysisOptions.ReadWriteValue) ?? false);
    }

    private static SyntaxNode? GetAreaInWhichIsLocated(SyntaxNode? node)
    {
        // Finds the nearest enclosing method, property, constructor, anonymous method, local
        // function, lambda, struct or class. A null node gives null.
        return node?.UpToKind(
        [
            SyntaxKind.MethodDeclaration,
            SyntaxKind.PropertyDeclaration,
            SyntaxKind.ConstructorDeclaration,
            SyntaxKind.AnonymousMethodExpression,
            SyntaxKind.LocalFunctionStatement,
            SyntaxKind.SimpleLambdaExpression,
            SyntaxKind.ParenthesizedLambdaExpression,
            SyntaxKind.StructDeclaration,
            SyntaxKind.ClassDeclaration
        ]);
    }

    private void AppendError(AnalysisResults results, SyntaxNode node)
    {
        var message = string.Format(AnalyzerResources.V3162Message);
        // The verbose message embeds the normalized text of the returned expression.
        var messageVerbose = string.Format(AnalyzerResources.V3162MessageVerbose, node.GetNormalizedText());

        results.AppendError(this, node, message, messageVerbose);
    }

    /// <summary>
    /// Clear collection of interesting nodes.
    /// </summary>
    private void ClearData()
    {
        _warningNodes.Clear();
        _allReturnExpressions.Clear();
    }
}
