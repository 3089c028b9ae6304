/*
 * Reports a return of a variable that a using statement or using declaration holds, so the value
 * leaves the scope that disposes it. Both paths strip casts, as-casts and parentheses from each
 * return expression and ask the semantic model adapter whether what remains is the same variable
 * as a resource. The first such return is reported together with the using node, and the message
 * names Dispose or DisposeAsync depending on whether the using is awaited. Using statements search
 * only their own body, while using declarations search their parent and keep only returns on later
 * lines.
 */
using System;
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

public class V3071CSharpRule
    : DisposableCSharpRuleBase,
      ISingleErrorCodeRule,
      IVisitUsingStatementRule,
      IVisitLocalDeclarationStatementRule
{
    public const string errorCode = "V3071";

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    public string ErrorCode => errorCode;

    public uint Level => 1;

    public uint CWEId => 0;

    public void VisitLocalDeclarationStatement(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        LocalDeclarationStatementSyntax node,
        AnalysisResults results
    )
    {
        // A declaration without using has a default keyword token whose Value is null, so it stops
        // here.
        if (node.UsingKeyword.Value is null)
        {
            return;
        }

        // Returns are collected from the whole parent, including any above the declaration; the
        // query is lazy, so it runs again in document order for each declarator.
        var matches = node.Parent!
            .DescendantNodes()
            .OfType<ReturnStatementSyntax>();

        foreach (VariableDeclaratorSyntax variable in node.Declaration.Variables)
        {
            // FirstOrDefault picks the earliest return that names this declarator on a later line
            // than the declaration, e.g. using var a = ..., b = ...; return b; reports b but not
            // a.
            ReturnStatementSyntax? returnStatementSyntax = matches
                .Where(
                    x => model.AreNodesTheSameVariable(
                        variable,
                        x.Expression.RetrieveExpression(
                            WrappingExpressions.Cast
                                | WrappingExpressions.CastAs
                                | WrappingExpressions.Parenthesize
                        )
                        !,
                        SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile
                            | SyntaxNodeUtils.NodesComparrisonOptions
                                .NoCompareObjectCreationExpressions
                            | SyntaxNodeUtils.NodesComparrisonOptions
                                .NoCompareInvocations
                    )
                    && x.GetLineNumber() > node.GetLineNumber()
                )
                .FirstOrDefault();

            if (returnStatementSyntax is not null)
            {
                // An await using has a non-None AwaitKeyword and so picks DisposeAsync; a plain
                // using picks Dispose.
                string v = node.AwaitKeyword.IsKind(SyntaxKind.None)
                    ? "Dispose"
                    : "DisposeAsync";

                // The report carries both the return and the using node; the verbose text adds the
                // returned expression's normalized text.
                results.AppendError(
                    this,
                    [returnStatementSyntax, node],
                    String.Format(
                        AnalyzerResources.V3071Message,
                        v
                    ),
                    String.Format(
                        AnalyzerResources.V3071VerboseMessage,
                        returnStatementSyntax.Expression.GetNormalizedText(),
                        v
                    )
                );
            }
        }
    }

    public void VisitUsingStatement(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        UsingStatementSyntax node,
        AnalysisResults results
    )
    {
        ReturnStatementSyntax? returnStatementSyntax = ApplyRuleV3071(model, node);

        if (returnStatementSyntax is not null)
        {
            string v = node.AwaitKeyword.IsKind(SyntaxKind.None)
                ? "Dispose"
                : "DisposeAsync";

            results.AppendError(
                this,
                [returnStatementSyntax, node],
                String.Format(
                    AnalyzerResources.V3071Message,
                    v
                ),
                String.Format(
                    AnalyzerResources.V3071VerboseMessage,
                    returnStatementSyntax.Expression.GetNormalizedText(),
                    v
                )
            );
        }
    }

    /// <summary>
    /// Walks returns in the using body in document order and gives back the first whose unwrapped
    /// expression is the same variable as any value from GetUsingValues, e.g. using (var s =
    /// Open()) { if (x) return 1; return (Stream)s; } gives the second return; null when none
    /// match.
    /// </summary>
    private ReturnStatementSyntax? ApplyRuleV3071(SemanticModelAdapter model, UsingStatementSyntax node)
    {
        var nodeAddObjectValues = GetUsingValues(node);

        foreach (
            var returnStatement in node.Statement
                .DescendantNodes()
                .OfType<ReturnStatementSyntax>()
        )
        {
            bool haveNodeReturnVariable = nodeAddObjectValues.Any(
                av => model.AreNodesTheSameVariable(
                    returnStatement.Expression.RetrieveExpression(
                        WrappingExpressions.Cast
                            | WrappingExpressions.CastAs
                            | WrappingExpressions.Parenthesize
                    )
                    !,
                    av,
                    options: SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile
                        | SyntaxNodeUtils.NodesComparrisonOptions.NoCompareObjectCreationExpressions
                        | SyntaxNodeUtils.NodesComparrisonOptions.NoCompareInvocations
                )
            );

            if (haveNodeReturnVariable)
            {
                return returnStatement;
            }
        }

        return null;
    }
}
