/*
 * Reports calls in Unity code to methods returning System.Collections.IEnumerator whose result is
 * thrown away. A flag marks the current code as Unity code. A using directive of a namespace
 * starting with UnityEngine sets it until the next compilation unit resets it. A class deriving
 * from a UnityEngine type sets it only while that class is visited. VisitInvocationExpression
 * reads the flag through IsCoroutine, skips calls whose result is used, and lets Exception_1 drop
 * calls whose declaring syntax is an expression body or a block without yield.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3206CSharpRule :
    ISingleErrorCodeRule,
    IRule,
    IVisitInvocationExpressionRule,
    IVisitUsingDirectiveRule,
    IVisitCompilationUnitRule,
    IVisitClassDeclarationRule
{
    public const string errorCode = "V3206";

    public string ErrorCode => errorCode;

    public uint Level => 1;

    public uint CWEId => 0;

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    private bool _isUnityScript;

    public void VisitUsingDirective(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        UsingDirectiveSyntax node,
        AnalysisResults results)
    {
        if (model.TryGetSymbol(node.Name, out INamespaceSymbol? op) && op.Name.StartsWith("UnityEngine"))
            _isUnityScript = true;
    }

    public void VisitClassDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ClassDeclarationSyntax node, AnalysisResults results)
    {
        // Once a using directive has set the flag, class declarations are skipped, so no reset is
        // registered and the flag stays set until the next compilation unit.
        if (_isUnityScript || !model.TryGetSymbol(node, out INamedTypeSymbol? typeSymbol))
            return;

        bool isUnityComponent = typeSymbol.GetAllBaseType().Any(
            bt => bt.FullName().StartsWith("UnityEngine"));

        if (isUnityComponent)
        {
            _isUnityScript = true;
            // The handler clears the flag after this class node is visited, so code after the
            // class in the same file is no longer treated as Unity code.
            visitInfo.AfterNodeVisit += (_, _) => _isUnityScript = false;
        }
    }

    public void VisitCompilationUnit(SemanticModelAdapter model, VisitInfo visitInfo, CompilationUnitSyntax node, AnalysisResults results)
    {
        _isUnityScript = false;
    }

    public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
    {
        if (IsCoroutine(node, model))
        {
            // Only discarded results count: a bare call statement, an assignment to `_`, or a
            // declaration of a variable named `_`. A call whose enumerator is stored, returned or
            // passed on returns here.
            if (node.Parent is not ExpressionStatementSyntax
                && !(node.Parent is AssignmentExpressionSyntax { Left: {} left }
                     && left.GetNormalizedText() == "_")
                && !(node.Parent is EqualsValueClauseSyntax { Parent: VariableDeclaratorSyntax { } varDeclClause }
                     && varDeclClause.Identifier.Text == "_"))
            {
                return;
            }

            if (Exception_1(node, model))
                return;

            AppendError(node, model, results);
        }
    }

    private bool IsCoroutine(InvocationExpressionSyntax node, SemanticModelAdapter model)
    {
        return _isUnityScript
               && model.TryGetSymbol(node, out IMethodSymbol? method)
               && method.ReturnType.TypeKind == TypeKind.Interface
               && method.ReturnType.FullName() == typeof(System.Collections.IEnumerator).FullName;
    }

    private bool Exception_1(InvocationExpressionSyntax node, SemanticModelAdapter model)
    {
        var declaringSyntax = node.GetDeclaringSyntax(model);

        // Case: using an invocation as an expression-bodied method body
        if (declaringSyntax is ArrowExpressionClauseSyntax)
            return true;

        // The search does not descend into local functions, expressions or expression statements.
        // A block with no yield returns true and suppresses the report. A body containing yield is
        // an iterator whose statements run only when it is enumerated, so a call whose result is
        // discarded runs none of them.
        if (declaringSyntax is MethodDeclarationSyntax { Body: { } block })
        {
            var descendants = block.DescendantNodes(dn =>
                dn is not LocalFunctionStatementSyntax
                and not ExpressionSyntax
                and not ExpressionStatementSyntax);

            return !descendants.Any(dn => dn is YieldStatementSyntax);
        }
        else
        {
            // Any other declaring syntax, including none at all, keeps the report.
            return false;
        }
    }

    private void AppendError(InvocationExpressionSyntax node, SemanticModelAdapter model, AnalysisResults results)
    {
        string shortMessage = AnalyzerResources.V3206Message,
            verboseMessage = AnalyzerResources.V3206MessageVerbose;

        // No report is added when the invoked method symbol cannot be resolved; otherwise the
        // method name fills the verbose message.
        if (model.TryGetSymbol(node, out IMethodSymbol? methodSymbol))
        {
            string expression = methodSymbol.Name;
            verboseMessage = string.Format(verboseMessage, expression);

            results.AppendError(this, node.Expression, shortMessage, verboseMessage, verbMsgFormatString: AnalyzerResources.V3206MessageVerbose);
        }
    }
}
