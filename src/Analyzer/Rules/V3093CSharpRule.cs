/*
 * Reports a non-short-circuit & or | whose result is bool, as a possible use of the wrong operator
 * (CWE 480). VisitBinaryExpression first filters on operator kind and bool type. HightLevel and
 * ChangesState then decide whether to report at once at level 1. Otherwise ApplyExclusion may drop
 * the report or lower it from the default level 2 to level 3.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3093CSharpRule :
        Base.ISingleErrorCodeRule,
        Base.IVisitBinaryExpressionRule
{
    public const string errorCode = "V3093";

    public AnalyzerType AnalyzerType { get; } = AnalyzerType.CSharp;

    public string ErrorCode { get; } = errorCode;

    public uint Level { get; } = 2;

    /// <summary>
    /// These replace Level in a report: highLevel for the direct path, lowLevel when a called
    /// method's effects cannot be pinned down.
    /// </summary>
    private const uint highLevel = 1;
    private const uint lowLevel = 3;

    public uint CWEId { get; } = 480;

    public void VisitBinaryExpression(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        BinaryExpressionSyntax node,
        AnalysisResults results)
    {
        if (!node.IsKind(SyntaxKind.BitwiseAndExpression)
            && !node.IsKind(SyntaxKind.BitwiseOrExpression))
        {
            return;
        }

        var typeSymbol = model.GetTypeSymbol(node);

        // Only expressions typed as System.Boolean go on, so integer bit masks and unresolved
        // types return here.
        if (typeSymbol is null || typeSymbol.FullName() != typeof(bool).FullName)
            return;

        // The high-level report skips the exclusion checks, except that operands which change state
        // need both sides evaluated and go on to them.
        if (HightLevel(node) && !ChangesState(model, node))
        {
            results.AppendError(
                this,
                node,
                string.Format(AnalyzerResources.V3093Message, node.OperatorToken.ToString()),
                String.Empty,
                highLevel);

            return;
        }

        // The default level 2 may be lowered to 3 through the ref parameter before the report.
        uint level = Level;

        if (ApplyExclusion(model, node, ref level))
        {
            return;
        }

        results.AppendError(
                this,
                node,
                string.Format(AnalyzerResources.V3093Message, node.OperatorToken.ToString()),
                String.Empty,
                level);
    }

    private bool ApplyExclusion(SemanticModelAdapter model, BinaryExpressionSyntax node, ref uint level)
    {
        // Any assignment, increment or decrement in the expression means both operands may be
        // needed for their effects, so the expression is not reported.
        if (node.DescendantNodesAndSelf().Any(x => x is AssignmentExpressionSyntax)
            || node.DescendantNodesAndSelf().Any(x => x.IsKind(SyntaxKind.PreIncrementExpression)
                || x.IsKind(SyntaxKind.PreDecrementExpression))
            || node.DescendantNodesAndSelf().Any(x => x.IsKind(SyntaxKind.PostIncrementExpression)
                || x.IsKind(SyntaxKind.PostDecrementExpression)))
        {
            return true;
        }

        var nodes = SyntaxNodeUtils.GetMemberNodes(
                        model,
                        node,
                        SyntaxNodeUtils.FindMemberOptions.AllMembers);

        // num counts the operands that short-circuiting could skip: calls with a return type and
        // element accesses. With none, the report is suppressed.
        int num = 0;

        foreach (var _node in nodes)
        {
            if (_node is InvocationExpressionSyntax)
            {
                var invocationNode = _node as InvocationExpressionSyntax;

                // A call known to change state suppresses the report. A call whose purity is
                // unknown (null), or whose symbol is unresolved, virtual or an override, only
                // lowers the level to 3.
                if (invocationNode.GetReturnType(model) is not null)
                {
                    if (model.IsImmutableStateMethod(invocationNode) == false)
                        return true;

                    if (model.IsImmutableStateMethod(invocationNode) == null)
                        level = lowLevel;

                    var method = model.GetSymbol(invocationNode);

                    if (method is null || method.IsVirtual || method.IsOverride)
                        level = lowLevel;

                    num++;
                }
                else
                {
                    return true; // return "true" because it is not 100% true
                }
            }
            else
            {
                if (_node is ElementAccessExpressionSyntax)
                {
                    num++;
                }
            }
        }

        return num == 0;
    }

    /// <summary>
    /// An assignment, increment, decrement or call known to change state inside the expression.
    /// </summary>
    private static bool ChangesState(SemanticModelAdapter model, BinaryExpressionSyntax node)
        => node.DescendantNodes().Any(x => x is AssignmentExpressionSyntax
            || x.IsKind(SyntaxKind.PreIncrementExpression) || x.IsKind(SyntaxKind.PreDecrementExpression)
            || x.IsKind(SyntaxKind.PostIncrementExpression) || x.IsKind(SyntaxKind.PostDecrementExpression)
            || x is InvocationExpressionSyntax invocation && model.IsImmutableStateMethod(invocation) == false);

    private bool HightLevel(BinaryExpressionSyntax node)
    {
        // This finds the enclosing condition or statement through UpToKind. Reaching a class
        // declaration or nothing gives false, so the normal path decides.
        var uptoNode = node.UpToKind([SyntaxKind.IfStatement, SyntaxKind.DoStatement,
            SyntaxKind.WhileStatement, SyntaxKind.VariableDeclarator, SyntaxKind.ConditionalExpression,
            SyntaxKind.ReturnStatement, SyntaxKind.ExpressionStatement, SyntaxKind.ClassDeclaration]);

        if (uptoNode is null || uptoNode.IsKind(SyntaxKind.ClassDeclaration))
            return false; // return "false" because it is not 100% true

        SyntaxNode node1 = null;

        // For if, do, while and ?: only the condition is inspected; for return, expression
        // statements and declarators the whole found node is.
        switch (uptoNode.Kind())
        {
            case SyntaxKind.IfStatement:
                node1 = (uptoNode as IfStatementSyntax).Condition;
                break;
            case SyntaxKind.DoStatement:
                node1 = (uptoNode as DoStatementSyntax).Condition;
                break;
            case SyntaxKind.WhileStatement:
                node1 = (uptoNode as WhileStatementSyntax).Condition;
                break;
            case SyntaxKind.ConditionalExpression:
                node1 = (uptoNode as ConditionalExpressionSyntax).Condition;
                break;
            default:
                node1 = uptoNode; break;
        }

        // A scope mixing || and | is high level only if it also has both && and &. With || and |
        // but no &&, the result is false; every other scope gives true. In if (a | b) there is no
        // ||, so the result is true and the report is made at level 1. In if (a || b | c) there is
        // no &&, so the result is false.
        if (node1.DescendantNodesAndSelf().Any(x => x.IsKind(SyntaxKind.LogicalOrExpression))
            && node1.DescendantNodesAndSelf().Any(x => x.IsKind(SyntaxKind.BitwiseOrExpression)))
        {
            if (node1.DescendantNodesAndSelf().Any(x => x.IsKind(SyntaxKind.LogicalAndExpression)))
                return node1.DescendantNodesAndSelf().Any(x => x.IsKind(SyntaxKind.BitwiseAndExpression));
            else
                return false;
        }
        else
            return true;
    }
}
