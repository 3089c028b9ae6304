/*
 * Flags a disposing call made in a try block on an object created with `new` in that same try,
 * unless the same variable is also disposed in a finally or catch-all clause of that try.
 * VisitTryStatement sets a shared inside-try flag and registers an after-visit handler. That
 * handler restores the flag and reports each pending entry whose creation node and call both lie
 * inside the try. VisitInvocationExpression adds pending entries to a dictionary keyed by the
 * creation node. It removes entries when a disposing call on the same variable appears in a
 * finally or catch-all clause of the entry's try, so removals made before the handler runs
 * suppress the report.
 */
#nullable enable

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
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3226CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule, IVisitTryStatementRule
{
    public string ErrorCode => "V3226";

    public uint Level => 3u;

    public uint CWEId => 404u;

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    /// <summary>
    /// Maps the creation node of a disposed object to the disposing call recorded for it. An entry
    /// leaves either when it is cancelled by a finally or catch-all call, or when the handler of a
    /// try that contains both ends reports it.
    /// </summary>
    private Dictionary<SyntaxNode, InvocationExpressionSyntax> _disposeMethodsInTry = new();

    /// <summary>
    /// This is a single flag, not a depth counter. An inner try's end restores the value it had
    /// before that try began.
    /// </summary>
    private bool _isInsideTry;

    public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
    {
        // Disposing calls outside any try are never recorded.
        if (!_isInsideTry)
        {
            return;
        }

        var annotation = model.GetMethodAnnotation(node);

        if (annotation is null)
        {
            return;
        }

        if (!annotation.Disposing)
        {
            return;
        }

        var caller = SyntaxNodeUtils.GetCaller(node);

        // When GetCaller finds no receiver, the call is ignored.
        if (caller is null)
        {
            return;
        }

        var finallyClause = node.UpTo<FinallyClauseSyntax>();

        if (finallyClause is not null)
        {
            // if method is directly in finally block - not a potential memory leak
            foreach (var e in _disposeMethodsInTry.Where(x => SyntaxNodeUtils.AreNodesTheSameVariable(model, caller, SyntaxNodeUtils.GetCaller(x.Value), SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true))
                .Where(x => x.Key.UpTo<TryStatementSyntax>()?.Contains(finallyClause) ?? false).ToArray())
            {
                _disposeMethodsInTry.Remove(e.Key);
            }

            // A call in a finally never becomes a pending entry itself; it only cancels earlier
            // ones.
            return;
        }

        var catchNode = node.UpTo<CatchClauseSyntax>();

        // A catch with a specific exception type other than Exception cancels nothing. Unlike the
        // finally case, this path does not return, so the call still goes through the checks
        // below.
        if (catchNode is not null)
        {
            // catch without exception type and with C# "Exception" or the underlying "System.Exception"
            if (catchNode.Declaration is null || model.GetSymbol(catchNode.Declaration.Type)?.OriginalDefinition.Name == "Exception")
            {
                
                // if method is directly in catch block - not a potential memory leak
                foreach (var e in _disposeMethodsInTry.Where(x => SyntaxNodeUtils.AreNodesTheSameVariable(model, caller, SyntaxNodeUtils.GetCaller(x.Value), SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true))
                    .Where(x => x.Key.UpTo<TryStatementSyntax>()?.Contains(catchNode) ?? false).ToArray())
                {
                    _disposeMethodsInTry.Remove(e.Key);
                }
            }
        }

        var callerVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, caller);
        var originAnnotations = callerVirtualValue.FindAnnotations(OriginType.Value);

        // If no origin is found for the disposed object, nothing is recorded.
        if (originAnnotations.Count() == 0)
        {
            return;
        }

        // Every origin must pass all checks, and the first failing one ends the visit with nothing
        // recorded.
        foreach (var virtualValue in originAnnotations)
        {
            // check if identifier is used in using declaration/statement → if it's resource is managed
            if (virtualValue.OriginatingNode?.IsInsideUsingDeclaration() ?? false)
            {
                return;
            }

            if (!ContainsBaseObjectCreationExpression(virtualValue.OriginatingNode))
            {
                return;
            }

            var tryStatement = virtualValue.OriginatingNode?.UpTo<TryStatementSyntax>();

            if (tryStatement is null)
            {
                return;
            }

            var upToNearestLoop = virtualValue.OriginatingNode?.UpToKind(SyntaxKind.ForStatement, SyntaxKind.ForEachStatement, SyntaxKind.WhileStatement, SyntaxKind.DoStatement);
            var upToNearestCatch = virtualValue.OriginatingNode?.UpToKind(SyntaxKind.CatchClause);
            var upToCatchIn = node.UpToKind(SyntaxKind.CatchClause);

            // The call must lie in the try found above the origin, and that try must not contain a
            // loop or catch clause found above the origin. For example, an object created in a for
            // loop inside the try is skipped.
            if (!tryStatement.Contains(node) ||
                tryStatement.Contains(upToNearestLoop) ||
                tryStatement.Contains(upToNearestCatch))
            {
                return;
            }

            // if catch clauses differ - skip
            if (upToCatchIn is not null && upToCatchIn != upToNearestCatch)
            {
                return;
            }
        }

        // skip when the creation and the dispose call are too close
        if (node.GetLineNumber() - originAnnotations.FirstOrDefault().OriginatingNode.GetLineNumber() < 3)
        {
            return;
        }

        // A creation node that already has a pending call keeps its first recorded call.
        if (!_disposeMethodsInTry.ContainsKey(originAnnotations.FirstOrDefault().OriginatingNode!))
        {
            _disposeMethodsInTry.Add(originAnnotations.FirstOrDefault().OriginatingNode!, node);
        }
    }

    public void VisitTryStatement(SemanticModelAdapter model, VisitInfo visitInfo, TryStatementSyntax node, AnalysisResults results)
    {
        // A try inside code marked as a unit test neither sets the flag nor reports.
        if (node.IsInsideUnitTestMarked(model))
        {
            return;
        }

        var wasInsideTry = _isInsideTry;
        _isInsideTry = true;

        visitInfo.AfterNodeVisit += ((object e, AfterBlockVisitEventArgs obj) =>
        {
            _isInsideTry = wasInsideTry;
            // Matches are collected first and removed afterwards, because a Dictionary cannot be
            // changed while it is being enumerated.
            var dictionaryItemsToDelete = new Dictionary<SyntaxNode, InvocationExpressionSyntax>();
            foreach (var item in _disposeMethodsInTry)
            {
                // Both ends must be inside this try, so an entry whose creation lies in an
                // enclosing try waits for that try's handler. Each entry is reported once, since
                // it is removed right after.
                if (node.Contains(item.Value) && node.Contains(item.Key))
                {
                    results.AppendError(this, item.Value,
                        AnalyzerResources.V3226Message,
                        string.Format(AnalyzerResources.V3226MessageVerbose, item.Value.GetMethodName()), securityTags: new string[] { "SEC-LEAKS" });
                    dictionaryItemsToDelete.Add(item.Key, item.Value);
                }
            }

            foreach (var item in dictionaryItemsToDelete)
            {
                _disposeMethodsInTry.Remove(item.Key);
            }
        });
    }

    public bool ContainsBaseObjectCreationExpression(SyntaxNode? originatingNode)
    {
        // Accepts a declarator initialized with `new T(...)` or target-typed `new(...)`, or a
        // creation expression itself. Any other origin, such as a factory call, returns false.
        if (originatingNode is VariableDeclaratorSyntax variableDeclarator && variableDeclarator.Initializer?.Value is BaseObjectCreationExpressionSyntax)
        {
            return true;
        }

        if (originatingNode is BaseObjectCreationExpressionSyntax)
        {
            return true;
        }

        return false;
    }
}
