/*
 * Flags a method call or constructor call whose arguments may have been passed in the wrong order.
 * The check compares argument variable names against the callee's parameter names. Invocations and
 * object creations both go through ApplyLogic. It narrows the candidates with name filters, a size
 * limit on the enclosing declaration, and a proximity check against other calls to the same
 * target. It then maps arguments to parameter slots and asks PatternManager for exactly one
 * confused order. VisitBlock separately sets a flag, exposed through Disable, while a block with
 * more than 250 statements is visited.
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
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3066CSharpRule : ISingleErrorCodeRule,IVisitInvocationExpressionRule, IVisitObjectCreationExpressionRule, IVisitBlockRule, IDisableableRule
{
    /// <summary>
    /// Set by VisitBlock for blocks over 250 statements and cleared again once that node's visit
    /// ends.
    /// </summary>
    private bool _disabled;

    public AnalyzerType AnalyzerType => AnalyzerType.UserDefined;
    public string ErrorCode => "V3066";
    public uint Level => 2;
    public bool Disable => _disabled;

    /// <summary>
    /// Used as an exclusive bound on line distance. A same-target call 14 lines away suppresses the
    /// report; one 15 lines away does not.
    /// </summary>
    int MultiInvokeRange => 15;

    /// <summary>
    /// Matched as case-sensitive substrings of both the callee name and the enclosing member's
    /// name, so a name such as GetMaximum is skipped via Max.
    /// </summary>
    List<string> IgnoreMethods => new List<string>()
    {
        "Equal", "Some", "Compare", "Sum", "Less", "Greater", "Cross", "Dot", "Swap", "Exchange", "Inverse", "Invert",
        "Min", "Max", "Compatible", "Format"
    };
    
    /// <summary>
    /// A parameter is excluded when its name contains one of these or starts with one ignoring
    /// case. For example, rowEnd matches by containment and endIndex matches by the
    /// case-insensitive prefix.
    /// </summary>
    List<string> IgnoreParameters => new List<string>()
    {
        "Start", "Begin", "End", "Width", "Height"
    };

    public uint CWEId => 683;

    public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
    {
        ApplyLogic(model, visitInfo, node, node.ArgumentList, results);
    }

    public void VisitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ObjectCreationExpressionSyntax node, AnalysisResults results)
    {
        ApplyLogic(model, visitInfo, node, node.ArgumentList, results);
    }

    private void ApplyLogic(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax node, ArgumentListSyntax argsList, AnalysisResults results)
    {
        // An object creation written with only an initializer has no argument list and is skipped
        // here.
        if (model.GetSymbol(node) is not IMethodSymbol mainSymbol ||
            argsList is null)
            return;

        // For constructors the created type's name is used, so messages name the class instead of
        // the constructor symbol.
        var fncName = node.IsKind(SyntaxKind.ObjectCreationExpression) ? mainSymbol.ReceiverType.Name : mainSymbol.Name;
        
        if (IgnoreMethods.Any(x => fncName.Contains(x)))
            return;

        var own = BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeExtensions.UpToDeclaration(node);
        if (own is null)
            return;

        // Declarations with more than 250 statements are skipped, the same limit VisitBlock uses.
        var statements = own.DescendantNodes().OfType<StatementSyntax>().Count();
        if (statements > 250)
            return;
        
        // Recursive calls, where the enclosing member is the callee itself, are not checked.
        if (model.GetSymbol(own) is not IMethodSymbol ownSymbol ||
            ownSymbol.EqualsSymbol(mainSymbol))
            return;

        var ownFncName = own.IsKind(SyntaxKind.ConstructorDeclaration) ? ownSymbol.ReceiverType.Name : ownSymbol.Name;
        
        if (IgnoreMethods.Any(x => ownFncName.Contains(x)))
            return;
        
        // Key that other calls in the declaration are compared against when deciding whether a
        // nearby call targets the same thing.
        var typeSymbolFullName = own.IsKind(SyntaxKind.ConstructorDeclaration) ? ownSymbol.ReceiverType.Name : SymbolNameCache.GetCachedSymbolString(mainSymbol);
        
        var nodeLine = node.GetLineNumber();

        var invokeOnSameLines = own
            .DescendantNodes()
            .Where(x => x.IsKind(SyntaxKind.InvocationExpression) || x.IsKind(SyntaxKind.ObjectCreationExpression))
            .Where(x => x != node)
            .Where(x => model.GetSymbol(x) is IMethodSymbol xSymbol && typeSymbolFullName.Equals(SymbolNameCache.GetCachedSymbolString(xSymbol), StringComparison.InvariantCulture))
            .Select(x => x.GetLineNumber());
        
        if (invokeOnSameLines.Any(x => x > nodeLine - MultiInvokeRange && x < nodeLine + MultiInvokeRange) )
            return;
        
        // Ignored parameters become null entries, so no argument can ever be paired with them.
        var patternInvocationParams = mainSymbol.Parameters
            .Select(x =>
                IgnoreParameters.Any(y => x.Name.Contains(y) || x.Name.StartsWith(y, StringComparison.InvariantCultureIgnoreCase))
                    ? null
                    : x.Name
            ).ToArray();

        var patternArguments = new string[patternInvocationParams.Length];

        // Extra arguments beyond the parameter count are never mapped.
        for (int i = 0; i < argsList.Arguments.Count; ++i)
        {
            if (i >= patternInvocationParams.Length)
                break;

            var argument = argsList.Arguments[i];

            var expressionSyntax = argument.Expression;

            // Only the trailing name of a member access is resolved, but the whole expression text
            // is what gets recorded.
            if (argument.Expression is MemberAccessExpressionSyntax memberAccessExpression)
                expressionSyntax = memberAccessExpression.Name;
            
            if (expressionSyntax is IdentifierNameSyntax identifierSyntax)
            {
                var symbol = model.GetSymbol(identifierSyntax);
                if (symbol is not null)
                {
                    if (symbol.Kind == SymbolKind.Property ||
                        symbol.Kind == SymbolKind.Local ||
                        symbol.Kind == SymbolKind.Field ||
                        symbol.Kind == SymbolKind.Parameter)
                    {
                        // Positional arguments fill their own index; named arguments are placed at
                        // the index of the parameter they name.
                        var parameterName = argument.NameColon?.Name?.Identifier.Text;

                        if (string.IsNullOrEmpty(parameterName))
                        {
                            patternArguments[i] = argument.Expression.GetNormalizedText();
                        }
                        else
                        {
                            // A named argument for an ignored parameter finds no match, because
                            // that slot is null, and is dropped.
                            var index = Array.IndexOf(patternInvocationParams, parameterName);
                            if (index != -1)
                                patternArguments[index] = argument.Expression.GetNormalizedText();
                        }
                    }
                }
            }
        }
        var manager = new PatternManager(
            patternArguments,
            patternInvocationParams
        );
        
        var possibleConfusedOrders = manager.ConfusedOrders(3, 4, PatternManager.MatchSideType.First);

        // Ambiguous results, or a pattern with several confused partners, produce no report.
        if (possibleConfusedOrders.Count() != 1)
            return;
        
        var orderPattern = possibleConfusedOrders.First();
        
        if (orderPattern.Confused.Count() != 1)
            return;
        
        
        var argVariable = SyntaxNodeUtils.FindVariableInCurrentViewArea(model, visitInfo, orderPattern.Node.First);
        var paramVariable = SyntaxNodeUtils.FindVariableInCurrentViewArea(model, visitInfo, orderPattern.Confused.First().First);

        // The report is suppressed only when both variables are found and their types' full names
        // differ.
        if (argVariable is not null && paramVariable is not null)
        {
            var argType = argVariable.GetTypeSymbol();
            var paramType = paramVariable.GetTypeSymbol();

            if (
                argType is not null &&
                paramType is not null &&
                !argType.FullName().Equals(paramType.FullName(), StringComparison.InvariantCulture)
                )
                return;
        }
        
        var invokeType = node.IsKind(SyntaxKind.ObjectCreationExpression) ? "constructor" : "method";

        var description = string.Format(AnalyzerResources.V3066Message, fncName, invokeType);
        
        var verbose = string.Format(AnalyzerResources.V3066VerboseMessage, fncName, invokeType, orderPattern.Node.First, orderPattern.Confused.First().First);
        
        results.AppendError(this, node, description, verbose);
    }

    /// <summary>
    /// A handler is added to AfterNodeVisit on every block visit, and each one clears the flag.
    /// </summary>
    public void VisitBlock(SemanticModelAdapter model, VisitInfo visitInfo, BlockSyntax node, AnalysisResults results)
    {
        var statements = node.DescendantNodes().OfType<StatementSyntax>().Count();
        if (statements > 250)
        {
            _disabled = true;
        }

        visitInfo.AfterNodeVisit += (s, e) => _disabled = false;
    }
}
