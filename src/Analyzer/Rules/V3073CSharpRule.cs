/*
 * Reports, for a class that implements IDisposable, fields and properties that its Dispose method
 * does not release. A parameterless Dispose with a body is preferred, with Dispose(bool) as the
 * fallback; without either, nothing is checked. Starting from that method, the checker walks its
 * member nodes and using values, removes released members from one shared list, and follows
 * invoked methods recursively to a bounded depth. Whatever remains at the top-level call is
 * accumulated into the box with a level, and a single error is appended.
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

public class V3073CSharpRule : DisposeFunctionCSharpRuleBase, IVisitClassDeclarationRule
{
    public const string errorCode = "V3073";

    public override AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    public override string ErrorCode => errorCode;

    public override uint Level => 3;

    public override uint CWEId => 0;

    public void VisitClassDeclaration(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ClassDeclarationSyntax node,
        AnalysisResults results
    )
    {
        if (model.GetSymbol(node) is not ITypeSymbol typeSymbol || !typeSymbol.IsSubclassOf(
                model,
                "System",
                "IDisposable"
            )
        )
        {
            return;
        }

        BoxDisposableCSharp box = GetInfoClass(model, node, typeSymbol);

        // Only each method's first syntax reference is examined, and one with no block body,
        // including an expression-bodied Dispose, does not qualify.
        var disposeMethodSymbol = box.AllMethods.Value
            .Where(
                m => m.Kind == SymbolKind.Method
                    && m.Name == "Dispose"
                    && (m.Parameters.Length == 0)
            )
            .Select(m => m.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax())
            .FirstOrDefault(d => d is MethodDeclarationSyntax { Body: not null })
            as MethodDeclarationSyntax;

        if (disposeMethodSymbol is null)
        {
            // Dispose(bool) is matched by comparing the parameter type's full name with that of
            // System.Boolean.
            disposeMethodSymbol = box.AllMethods.Value
                .Where(
                    m => m.Kind == SymbolKind.Method
                        && m.Name == "Dispose"
                        && (m.Parameters.Length == 1
                            && m.Parameters[0].Type.FullName() == typeof(bool).FullName)
                )
                .Select(m => m.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax())
                .FirstOrDefault(d => d is MethodDeclarationSyntax { Body: not null })
                as MethodDeclarationSyntax;

            if (disposeMethodSymbol is null)
            {
                return;
            }
        }

        CheckFieldsDeclaration(box, disposeMethodSymbol, results);

        AppendError(box, AnalyzerResources.V3073Message, results);
    }

    private void CheckFieldsDeclaration(
        BoxDisposableCSharp box,
        MethodDeclarationSyntax disposeMethodSymbol,
        AnalysisResults results,
        bool isRecursiveCall = false,
        int recursionDepth = 5,
        List<VariableDeclaratorInfo>? variableDeclaratorsClass = null
    )
    {
        // The list is built once at the top-level call and then passed down, so removals made
        // while following called methods persist for the caller and for the final report.
        variableDeclaratorsClass ??= GetAllVariableDeclarators(box);

        // Depth counts down only on recursive calls and on a local copy: the top call passes 5,
        // nested calls receive 5, 4, 3, 2, 1, and the call receiving 0 stops, so five levels of
        // methods below Dispose are followed and sibling calls share one depth.
        if (isRecursiveCall)
        {
            if (recursionDepth == 0)
            {
                return;
            }

            recursionDepth--;
        }

        // With every member already released there is nothing left to remove or report, so the
        // walk stops.
        if (variableDeclaratorsClass.Count == 0)
        {
            return;
        }

        foreach (SyntaxNode descendantNode in GetSubInvocationExpressions(
                     box,
                     disposeMethodSymbol
                 )
        )
        {
            // Each node is checked for releases before its invocations are followed into other
            // methods.
            RemoveVariableDeclarators(box, variableDeclaratorsClass, descendantNode);

            IEnumerable<InvocationExpressionSyntax> invocationExpressions = descendantNode
                .DescendantNodesAndSelf()
                .OfType<InvocationExpressionSyntax>();

            foreach (InvocationExpressionSyntax invocationExpression in invocationExpressions)
            {
                MethodDeclarationSyntax? declaringDescendantMethod = null;

                // CheckDescendantMethod fills declaringDescendantMethod by ref when it returns
                // true; only then is that method walked with the same shared list.
                if (CheckDescendantMethod(box, invocationExpression, ref declaringDescendantMethod))
                {
                    CheckFieldsDeclaration(
                        box,
                        declaringDescendantMethod!,
                        results,
                        true,
                        recursionDepth,
                        variableDeclaratorsClass
                    );
                }
            }
        }

        // Only the top-level call reports, after all recursion has finished pruning the list.
        if (!isRecursiveCall)
        {
            foreach (VariableDeclaratorInfo variableDeclaratorInfo in variableDeclaratorsClass)
            {
                // A leftover member gets level 3 when it is uninitialized or when some invocation
                // in the class passes CheckInvocationAndUsing through ForeachValue, and level 2
                // otherwise; an initialized field released nowhere gets 2.
                uint level = !variableDeclaratorInfo.IsInitialized
                    || box.AllInvocations.Value.Any(
                        id => variableDeclaratorInfo.ForeachValue(
                            value => CheckInvocationAndUsing(box, variableDeclaratorInfo, id)
                        )
                    )
                    ? 3U
                    : 2U;

                AccumulatedError(
                    box,
                    variableDeclaratorInfo,
                    disposeMethodSymbol,
                    results,
                    level
                );
            }
        }
    }

    /// <summary>
    /// Drops from the list the fields that the node releases: a disposing call made on the field,
    /// or the field held by a using statement.
    /// </summary>
    private static void RemoveVariableDeclarators(BoxDisposableCSharp box, List<VariableDeclaratorInfo> variableDeclarators, SyntaxNode node)
        => variableDeclarators.RemoveAll(declarator => CheckInvocationAndUsing(box, declarator, node));

    /// <summary>
    /// Concatenates the method's member nodes, parsed with their arguments, with the resource
    /// values of every using statement inside it, so both disposing calls and using-held members
    /// are seen.
    /// </summary>
    private static IEnumerable<SyntaxNode> GetSubInvocationExpressions(
        BoxDisposableCSharp box,
        MethodDeclarationSyntax declaringDescendantMethod
    )
    {
        return
            [
                ..SyntaxNodeUtils.GetMemberNodes(
                    box.Model,
                    declaringDescendantMethod,
                    SyntaxNodeUtils.FindMemberOptions.Method
                        | SyntaxNodeUtils.FindMemberOptions.AlwaysParseArguments
                ),
                ..declaringDescendantMethod
                    .DescendantNodes()
                    .OfType<UsingStatementSyntax>()
                    .SelectMany(us => GetUsingValues(us))
            ];
    }

    private void AccumulatedError(
        BoxDisposableCSharp box,
        VariableDeclaratorInfo variableDeclaratorInfo,
        MethodDeclarationSyntax disposeMethodSymbol,
        AnalysisResults results,
        uint level
    )
    {
        // Stays the default token when neither a declarator nor a property is present; the box
        // then keeps the smallest level seen.
        SyntaxToken value = new();

        if (variableDeclaratorInfo.VariableDeclarator != null)
        {
            value = variableDeclaratorInfo.VariableDeclarator.Identifier;
        }
        else if (variableDeclaratorInfo.PropertyDeclaration != null)
        {
            value = variableDeclaratorInfo.PropertyDeclaration.Identifier;
        }

        box.Accumulate.Add(value);

        box.ResultLevel = Math.Min(
            box.ResultLevel,
            level
        );
    }
}
