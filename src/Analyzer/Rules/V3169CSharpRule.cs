/*
 * Reports a function whose only return statement returns a local variable that the virtual-value
 * analysis finds to be null. Each visit of a method, accessor, local function, anonymous method or
 * lambda pushes a record onto a shared stack and hooks a callback that pops the record once that
 * node's subtree has been visited. Return statements met in between update the record on top of
 * the stack, so they count toward the innermost enclosing function. The first return decides
 * whether there is a candidate, and any later return cancels it. Reporting happens only in the pop
 * callback.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Core.VirtualValues;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3169CSharpRule : ISingleErrorCodeRule,
                               IVisitReturnStatementRule,
                               IVisitMethodDeclarationRule,
                               IVisitAccessorDeclarationRule,
                               IVisitLocalFunctionStatementRule,
                               IVisitAnonymousMethodExpressionRule,
                               IVisitParenthesizedLambdaExpressionRule,
                               IVisitSimpleLambdaExpressionRule
{
    public string ErrorCode => "V3169";
    public uint Level => 2;
    public uint CWEId => 0;
    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    /// <summary>
    /// One entry per function currently being visited; nested lambdas or local functions sit above
    /// their outer method, and the push and pop pairs stay balanced as long as every push registers
    /// its pop handler.
    /// </summary>
    private Stack<V3169MethodInfo> _methodInfos = new Stack<V3169MethodInfo>();

    /// <summary>
    /// SuspiciousReturnStatement holds the returned identifier, AlreadyVisitedMethod means a return
    /// has already been seen, and MultipleReturns means a second one followed.
    /// </summary>
    private sealed class V3169MethodInfo
    {
        public ExpressionSyntax? SuspiciousReturnStatement { get; set; }
        public bool MultipleReturns { get; set; }
        public bool AlreadyVisitedMethod { get; set; }
    }

    public void VisitMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, MethodDeclarationSyntax node, AnalysisResults results)
    {
        // The push happens before the children are visited; the handler registered on the next
        // line pops this same entry afterwards.
        _methodInfos.Push(new V3169MethodInfo());
        visitInfo.AfterNodeVisit += (s, e) => AfterBlockVisit(model, results);
    }

    public void VisitAccessorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, AccessorDeclarationSyntax node, AnalysisResults results)
    {
        _methodInfos.Push(new V3169MethodInfo());
        visitInfo.AfterNodeVisit += (s, e) => AfterBlockVisit(model, results);
    }

    public void VisitLocalFunctionStatement(SemanticModelAdapter model, VisitInfo visitInfo, LocalFunctionStatementSyntax node, AnalysisResults results)
    {
        _methodInfos.Push(new V3169MethodInfo());
        visitInfo.AfterNodeVisit += (s, e) => AfterBlockVisit(model, results);
    }

    public void VisitAnonymousMethodExpression(SemanticModelAdapter model, VisitInfo visitInfo, AnonymousMethodExpressionSyntax node, AnalysisResults results)
    {
        _methodInfos.Push(new V3169MethodInfo());
        visitInfo.AfterNodeVisit += (s, e) => AfterBlockVisit(model, results);
    }

    public void VisitParenthesizedLambdaExpression(SemanticModelAdapter model, VisitInfo visitInfo, ParenthesizedLambdaExpressionSyntax node, AnalysisResults results)
    {
        _methodInfos.Push(new V3169MethodInfo());
        visitInfo.AfterNodeVisit += (s, e) => AfterBlockVisit(model, results);
    }

    public void VisitSimpleLambdaExpression(SemanticModelAdapter model, VisitInfo visitInfo, SimpleLambdaExpressionSyntax node, AnalysisResults results)
    {
        _methodInfos.Push(new V3169MethodInfo());
        visitInfo.AfterNodeVisit += (s, e) => AfterBlockVisit(model, results);
    }

    public void VisitReturnStatement(SemanticModelAdapter model, VisitInfo visitInfo, ReturnStatementSyntax node, AnalysisResults results)
    {
        ApplyRule3169(model, visitInfo, node);
    }

    private void ApplyRule3169(SemanticModelAdapter model, VisitInfo visitInfo, ReturnStatementSyntax node)
    {
        if (_methodInfos.Count == 0)
            return;

        var methodInfo = _methodInfos.Peek();

        // A second return in the same function only sets the flag, and the pop handler then skips
        // reporting.
        if (methodInfo.AlreadyVisitedMethod)
        {
            methodInfo.MultipleReturns = true;
            return;
        }

        // This is set before the expression checks, so even a bare return or a non-local return
        // counts as the function's first return.
        methodInfo.AlreadyVisitedMethod = true;

        var expression = node.Expression;
        if (expression == null)
            return;

        // Only a plain identifier naming a local is considered; for example, return null or return
        // x.Value are skipped.
        if (!expression.IsKind(SyntaxKind.IdentifierName) ||
            !expression.IsLocal(model))
        {
            return;
        }

        var symbol = model.GetSymbol(expression);
        // Locals whose declaring syntax is not a variable declarator are skipped, and the
        // declarator is needed for the initializer checks below.
        if (symbol?.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() is not VariableDeclaratorSyntax declaration)
        {
            return;
        }

        if (SyntaxNodeUtils.IsCaptured(model, (IdentifierNameSyntax)expression, symbol))
            return;

        // These are the two exemptions: a null-initialized local returned by the very next
        // statement, and an override passing on the result of its base call.
        if (IsReturnedAsNullRightAfterDeclar(declaration, node) ||
            IsAssignedNullFromOverridden(model, declaration, node))
        {
            return;
        }

        // The value is tracked for the returned expression within the visit's parent container;
        // only a definite IsNull result marks the return.
        var referenceValue = VirtualValuesUtils.GetReferenceVirtualValue(
            model, visitInfo.ParentContainer, expression);

        if (referenceValue?.IsNull == true &&
            methodInfo.SuspiciousReturnStatement is null)
        {
            methodInfo.SuspiciousReturnStatement = expression;
        }
    }

    private static bool IsAssignedNullFromOverridden(
        SemanticModelAdapter model,
        VariableDeclaratorSyntax declarator,
        ReturnStatementSyntax returnNode)
    {
        // This is the nearest method declaration, so for a lambda inside an override it is the
        // outer method that is checked.
        var methodDecl = returnNode.UpTo<MethodDeclarationSyntax>();
        if (model.GetSymbol(methodDecl) is not IMethodSymbol { IsOverride: true })
            return false;

        // For example, inside override Load, a local initialized by var r = base.Load() makes this
        // true, and returning r is not reported.
        if (declarator.Initializer?.Value is InvocationExpressionSyntax
            {
                Expression: MemberAccessExpressionSyntax
                {
                    Expression: BaseExpressionSyntax,
                    Name.Identifier.Text: var methodName
                }
            })
        {
            return methodDecl?.Identifier.Text == methodName;
        }

        return false;
    }

    private static bool IsReturnedAsNullRightAfterDeclar(VariableDeclaratorSyntax declarNode, ReturnStatementSyntax returnStatement)
    {
        if (!IsDeclaredAsNull(declarNode))
            return false;

        // For example, string s = null; followed directly by return s; in the same block gives
        // indexes n and n + 1, so the pair is exempt.
        var declarStatement = declarNode.UpTo<StatementSyntax>();
        var parentBlock = returnStatement.Parent as BlockSyntax;

        // A return that is not directly inside a block, such as the body of an if statement
        // without braces, is never exempt here.
        if (parentBlock != null)
        {
            int returnIndex = parentBlock.Statements.IndexOf(returnStatement);
            int declarIndex = parentBlock.Statements.IndexOf(declarStatement);

            if (declarIndex != -1 && returnIndex == declarIndex + 1)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsDeclaredAsNull(VariableDeclaratorSyntax variableDeclarator)
    {
        var value = variableDeclarator.Initializer?.Value;
        // Accepts null, the default literal, and default(T).
        return value is not null &&
               (value.IsKind(SyntaxKind.NullLiteralExpression) ||
                value.IsKind(SyntaxKind.DefaultLiteralExpression) ||
                value.IsKind(SyntaxKind.DefaultExpression));
    }

    private void AfterBlockVisit(SemanticModelAdapter model, AnalysisResults results)
    {
        if (_methodInfos.Count == 0)
            return;

        // The record is popped even when nothing is reported, which keeps the stack aligned with
        // the nesting of functions.
        var methodInfo = _methodInfos.Pop();
        if (methodInfo.MultipleReturns || methodInfo.SuspiciousReturnStatement is null)
            return;

        var returnStatement = methodInfo.SuspiciousReturnStatement;

        // The nearest enclosing function-like node provides the word used in the message and the
        // scope searched for #if directives.
        var containedNode = returnStatement.UpToKind(
            SyntaxKind.ParenthesizedLambdaExpression,
            SyntaxKind.SimpleLambdaExpression,
            SyntaxKind.AnonymousMethodExpression,
            SyntaxKind.LocalFunctionStatement,
            SyntaxKind.MethodDeclaration,
            SyntaxKind.GetAccessorDeclaration);

        if (containedNode is null)
            return;

        // When any #if directive appears inside the function, other build configurations may
        // compile different statements, so no report is made.
        if (!containedNode.DescendantTrivia().Any(trivia => trivia.IsKind(SyntaxKind.IfDirectiveTrivia)))
        {
            // Only a get accessor is called a property; lambdas, anonymous methods and local
            // functions are all reported as methods.
            var type = containedNode.IsKind(SyntaxKind.GetAccessorDeclaration)
                ? "property"
                : "method";

            var errorMessage = string.Format(AnalyzerResources.V3169Message, type);
            var verboseMessage = string.Format(AnalyzerResources.V3169MessageVerbose, type, returnStatement.GetNormalizedText());

            results.AppendError(this, returnStatement, errorMessage, verboseMessage);
        }
    }
}
