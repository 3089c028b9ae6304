using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.Utils;

/// <summary>
/// Tells the code that runs only rarely: error branches that only throw, the initialization
/// branch of a lazily created member (if (_x == null) _x = …; _x ?? (_x = …); _x ??= …) and
/// debug-only calls. The performance rules do not report costs there.
/// </summary>
public static class CodeFrequencyUtils
{
    /// <summary>
    /// A call of Debug or Trace, or of a method compiled only in some configurations
    /// ([Conditional]).
    /// </summary>
    public static bool IsDebugInvocation(SemanticModelAdapter model, InvocationExpressionSyntax invocation)
    {
        if (model.GetSymbol(invocation) is not IMethodSymbol method)
        {
            return false;
        }

        if (method.ContainingType is { Name: "Debug" or "Trace" } type && type.ContainingNamespace?.ToDisplayString() == "System.Diagnostics")
        {
            return true;
        }

        return method.GetAttributes().Any(a => a.AttributeClass?.Name == "ConditionalAttribute");
    }

    /// <summary>
    /// The right side of left ?? right (or left ??= right) runs once, to fill a member that
    /// caches it: left is a field or property, and for ?? the right side assigns it.
    /// </summary>
    public static bool IsRightPartOfCoalescingExecutedRarely(ExpressionSyntax left, ExpressionSyntax right, SemanticModelAdapter model, bool isCoalesceExpression)
    {
        if (model.GetSymbol(left.SkipParenthesize()) is not (IFieldSymbol or IPropertySymbol))
        {
            return false;
        }

        if (!isCoalesceExpression)
        {
            return true;
        }

        return right.DescendantNodesAndSelf().OfType<AssignmentExpressionSyntax>()
                    .Any(assignment => SyntaxNodeUtils.AreNodesTheSameVariable(model, assignment.Left, left));
    }

    /// <summary>
    /// Which branches of the if run rarely: a branch that only throws, or that creates the member
    /// the condition finds missing. The first two flags tell the if branch and the else branch
    /// apart; the last two tell the same for the handling of the branches as a whole.
    /// </summary>
    public static void CheckBranchesFrequency(IfStatementSyntax ifStatement, SemanticModelAdapter model, out bool isNestedIfInBlock,
        out bool isNestedIfReadOnly, out bool isIfStatementHandlerReadOnly, out bool isElseStatementHandlerReadOnly)
    {
        var condition = ifStatement.Condition.SkipParenthesize();
        var ifRare = OnlyThrows(ifStatement.Statement)
                     || IsLazyInitialization(model, condition, ifStatement.Statement, SyntaxKind.EqualsExpression);
        var elseRare = ifStatement.Else is not null
                       && (OnlyThrows(ifStatement.Else.Statement)
                           || IsLazyInitialization(model, condition, ifStatement.Else.Statement, SyntaxKind.NotEqualsExpression));

        isNestedIfInBlock = ifRare;
        isNestedIfReadOnly = elseRare;
        isIfStatementHandlerReadOnly = ifRare;
        isElseStatementHandlerReadOnly = elseRare;
    }

    /// <summary>
    /// A branch of ?: that only throws runs rarely.
    /// </summary>
    public static void CheckBranchesFrequency(ConditionalExpressionSyntax conditional, SemanticModelAdapter model, out bool isWhenTrueRare, out bool isWhenFalseRare)
    {
        isWhenTrueRare = conditional.WhenTrue.SkipParenthesize() is ThrowExpressionSyntax;
        isWhenFalseRare = conditional.WhenFalse.SkipParenthesize() is ThrowExpressionSyntax;
    }

    private static bool OnlyThrows(StatementSyntax? statement)
    {
        return statement switch
        {
            ThrowStatementSyntax => true,
            BlockSyntax { Statements.Count: > 0 } block => block.Statements.Last() is ThrowStatementSyntax
                                                           && block.Statements.All(s => s is ThrowStatementSyntax or ExpressionStatementSyntax or LocalDeclarationStatementSyntax),
            _ => false
        };
    }

    /// <summary>
    /// condition compares a field or property with null (== for the if branch, != for the
    /// else branch) and the branch assigns that member.
    /// </summary>
    private static bool IsLazyInitialization(SemanticModelAdapter model, ExpressionSyntax? condition, StatementSyntax branch, SyntaxKind comparison)
    {
        if (condition is not BinaryExpressionSyntax binary || !binary.IsKind(comparison))
        {
            return false;
        }

        var member = binary.Right.SkipParenthesize().IsKind(SyntaxKind.NullLiteralExpression) ? binary.Left
            : binary.Left.SkipParenthesize().IsKind(SyntaxKind.NullLiteralExpression) ? binary.Right
            : null;
        if (member is null || model.GetSymbol(member.SkipParenthesize()) is not (IFieldSymbol or IPropertySymbol))
        {
            return false;
        }

        return branch.DescendantNodesAndSelf().OfType<AssignmentExpressionSyntax>()
                     .Any(assignment => SyntaxNodeUtils.AreNodesTheSameVariable(model, assignment.Left, member));
    }
}
