/*
 * Reports a member or element access inside an && or || expression whose receiver is null-checked
 * only later in the same expression. VisitBinaryExpression calls ApplyRuleV3027, which flattens
 * the expression's descendants in document order. It gathers the null checks (comparisons with
 * null, IsNullOrEmpty or IsNullOrWhiteSpace calls, and HasValue on a Nullable) and the accesses,
 * then compares positions in that list. IsPreviousNullCheck widens the view to the outermost
 * enclosing binary chain, so a guard that appears earlier outside the visited node suppresses the
 * report. The instance field level is rewritten on each match, before the rule is passed to
 * AppendError.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3027CSharpRule : ISingleErrorCodeRule, IVisitBinaryExpressionRule
{
    public const string errorCode = "V3027";
    private const uint defaultLevel = 1;
    private uint level = defaultLevel;
    public AnalyzerType AnalyzerType => AnalyzerType.Common;
    public string ErrorCode => errorCode;
    public uint Level => level;
    /// <summary>
    /// The level starts at this default and is overwritten with 1 or 2 whenever a match is found.
    /// </summary>
    public uint CWEId => 476;

    public void VisitBinaryExpression(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        BinaryExpressionSyntax node,
        AnalysisResults results
    )
    {
        // Key is the accessed receiver and Value is the later null check, and both nodes are
        // attached to the report.
        if (ApplyRuleV3027(model, visitInfo, node, out var errNodes))
        {
            results.AppendError(
                currentRuleInfo: this,
                nodes: new List<SyntaxNode>() {errNodes.Key, errNodes.Value},
                message: AnalyzerResources.V3027Message,
                verboseMessage: string.Format(AnalyzerResources.V3027VerboseMessage, errNodes.Key.GetNormalizedText())
            );
        }
    }
    private bool ApplyRuleV3027(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node,
        out KeyValuePair<SyntaxNode, SyntaxNode> errNodes
    )
    {
        errNodes = default;
        if (!node.IsKind(SyntaxKind.LogicalAndExpression) && !node.IsKind(SyntaxKind.LogicalOrExpression))
        {
            return false;
        }

        // DescendantNodes yields nodes in pre-order, so a smaller index means the node starts
        // earlier in the source. The index comparisons below rely on that ordering.
        List<SyntaxNode> allExprs = node.DescendantNodes().ToList();

        List<ExpressionSyntax> nullCheckExprs = GetNullCheckedExprs(model, allExprs);

        if (nullCheckExprs.Count == 0)
        {
            return false;
        }

        foreach (ExpressionSyntax expr in GetMemberAccessExprs(allExprs))
        {
            ExpressionSyntax? accessedExpr = GetMemberAccessedExpr(expr);

            if (accessedExpr is null)
            {
                continue;
            }

            // An access whose receiver the value tracking already proves non-null is not worth
            // reporting, whatever checks follow it.
            if (model.GetReferenceVirtualValue(visitInfo.ParentContainer, accessedExpr, true).IsNull == false)
            {
                continue;
            }

            // For example, in x.Length > 0 && x != null, the receiver x comes before the check x
            // != null, so it passes the index test below and is reported.
            foreach (ExpressionSyntax exprNullCheck in nullCheckExprs)
            {
                if (!IsExprInNullCheckExpr(model, accessedExpr, exprNullCheck))
                {
                    continue;
                }

                int indexMemberAccess = allExprs.IndexOf(accessedExpr);
                int indexNullCheck = allExprs.IndexOf(exprNullCheck);
                if (indexMemberAccess == -1 || indexNullCheck == -1)
                {
                    return false;
                }

                // When the access starts at or after the check, that check guards it. The loop
                // then moves on to the next access and does not look at the other checks.
                if (indexMemberAccess >= indexNullCheck)
                {
                    break;
                }

                // This covers a visited node nested in a larger chain. In a != null && (a.B > 0 ||
                // a == null), visiting the inner || finds the later a == null, but the climb
                // reaches the outer && where a != null comes first, so nothing is reported.
                bool? isPreviousNullCheck = IsPreviousNullCheck(model, accessedExpr);
                if (isPreviousNullCheck == null)
                {
                    return false;
                }

                if (isPreviousNullCheck.Value)
                {
                    break;
                }

                errNodes = new KeyValuePair<SyntaxNode, SyntaxNode>(accessedExpr, exprNullCheck);
                // A match against string.IsNullOrEmpty or string.IsNullOrWhiteSpace is reported at
                // level 2. Every other null check is reported at level 1.
                if (
                    model.TryGetSymbol(exprNullCheck, out IMethodSymbol? symbol) &&
                    TypeUtils.AreTypesEqual(symbol.ContainingType, typeof(string)) &&
                    (symbol.Name == "IsNullOrEmpty" || symbol.Name == "IsNullOrWhiteSpace")
                )
                {
                    level = 2;
                }
                else
                {
                    level = 1;
                }

                return true;
            }
        }

        return false;
    }

    private List<ExpressionSyntax> GetNullCheckedExprs(
        SemanticModelAdapter model,
        List<SyntaxNode> exprs
    )
    {
        // Equality or inequality where either operand is the null literal counts as a null check.
        List<ExpressionSyntax> explicitCheckNulls = exprs.Where(
            p => p.IsKind(SyntaxKind.EqualsExpression) || p.IsKind(SyntaxKind.NotEqualsExpression)
        ).Cast<BinaryExpressionSyntax>().Where(
            p => p.Left.IsKind(SyntaxKind.NullLiteralExpression) ||
                 p.Right.IsKind(SyntaxKind.NullLiteralExpression)
        ).Cast<ExpressionSyntax>().ToList();

        // Only the invoked member's name is compared here, so any call named IsNullOrEmpty or
        // IsNullOrWhiteSpace is collected, whatever type declares it.
        List<ExpressionSyntax> extensionCheckNulls = exprs.Where(p => p.IsKind(SyntaxKind.InvocationExpression))
            .Cast<InvocationExpressionSyntax>().Where(p =>
                IsMemberCheckForNull(model, p, nameof(string.IsNullOrEmpty)) ||
                IsMemberCheckForNull(model, p, nameof(string.IsNullOrWhiteSpace))
            ).Cast<ExpressionSyntax>().ToList();

        // Names inside nameof are excluded because they are never evaluated at runtime.
        List<ExpressionSyntax> nullableCheckNulls = exprs
            .Where(p => p.IsKind(SyntaxKind.SimpleMemberAccessExpression) && !p.IsInsideNameof())
            .Cast<MemberAccessExpressionSyntax>()
            .Where(p => IsMemberCheckForNull(model, p, "HasValue"))
            .Cast<ExpressionSyntax>().ToList();

        List<ExpressionSyntax> stateCheckingExprs =
            new List<ExpressionSyntax>(explicitCheckNulls.Count + extensionCheckNulls.Count + nullableCheckNulls.Count);
        stateCheckingExprs.AddRange(explicitCheckNulls);
        stateCheckingExprs.AddRange(extensionCheckNulls);
        stateCheckingExprs.AddRange(nullableCheckNulls);
        return stateCheckingExprs;
    }

    private List<ExpressionSyntax> GetMemberAccessExprs(List<SyntaxNode> exprs)
    {
        // Nodes inside nameof are dropped because nameof(x.Y) never dereferences x.
        return exprs.Where(
            p => !p.IsInsideNameof() && (p.IsKind(SyntaxKind.ElementAccessExpression) ||
                                     p.IsKind(SyntaxKind.SimpleMemberAccessExpression))
        ).Select(p => p as ExpressionSyntax).ToList();
    }

    private ExpressionSyntax? GetMemberAccessedExpr(ExpressionSyntax expr)
    {
        ExpressionSyntax? memberAccessedExpr = null;

        if (expr is MemberAccessExpressionSyntax)
        {
            memberAccessedExpr = (expr as MemberAccessExpressionSyntax).Expression;
        }
        else if (expr is InvocationExpressionSyntax)
        {
            memberAccessedExpr = (expr as InvocationExpressionSyntax).Expression;
        }
        else if (expr is ElementAccessExpressionSyntax)
        {
            memberAccessedExpr = (expr as ElementAccessExpressionSyntax).Expression;
        }

        return memberAccessedExpr;
    }

    private bool IsExprInNullCheckExpr(
        SemanticModelAdapter model,
        ExpressionSyntax expr,
        ExpressionSyntax nullCheckExpr
    )
    {
        ExpressionSyntax? checkedExpr = null;

        if (nullCheckExpr is BinaryExpressionSyntax)
        {
            var binaryNullCheckExpr = nullCheckExpr as BinaryExpressionSyntax;

            // Whichever operand is not the null literal is the checked expression; for x == null
            // that is x.
            checkedExpr =
                binaryNullCheckExpr.Left.IsKind(SyntaxKind.NullLiteralExpression) ?
                    binaryNullCheckExpr.Right :
                    binaryNullCheckExpr.Left;
        }
        else if (nullCheckExpr is InvocationExpressionSyntax)
        {
            var invocationNullCheckExpr = nullCheckExpr as InvocationExpressionSyntax;

            SeparatedSyntaxList<ArgumentSyntax> args = invocationNullCheckExpr.ArgumentList.Arguments;
            // A call with two or more arguments cannot be matched to a single checked value, so it
            // is rejected.
            if (args.Count > 1)
            {
                return false;
            }

            // With no arguments the receiver is the checked value, as in s.IsNullOrEmpty(). With
            // exactly one argument, as in string.IsNullOrEmpty(s), the argument is the checked
            // value.
            checkedExpr = args.Count == 0 ? (
                    invocationNullCheckExpr.Expression as
                        MemberAccessExpressionSyntax
                ).Expression :
                args.Single().Expression;
        }
        else if (nullCheckExpr is MemberAccessExpressionSyntax)
        {
            checkedExpr = (nullCheckExpr as MemberAccessExpressionSyntax).Expression;
        }
        else
        {
            return false;
        }

        // Both sides are compared by value, so separately written occurrences of the same
        // variable, such as the x in x.Length and the x in x != null, count as the same
        // expression.
        return SyntaxNodeUtils.CompareExpressions(
            model,
            expr,
            checkedExpr,
            SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways
        );
    }

    /// <summary>
    /// The result is null when no binary ancestor exists, and the caller then abandons the whole
    /// rule for this node.
    /// </summary>
    private bool? IsPreviousNullCheck(SemanticModelAdapter model, ExpressionSyntax node)
    {
        BinaryExpressionSyntax? topBinaryNode = UpToTopBinary(node);

        if (topBinaryNode is null)
        {
            return null;
        }

        List<SyntaxNode> allExprs = topBinaryNode.DescendantNodes().ToList();
        List<ExpressionSyntax> nullCheckExprs = GetNullCheckedExprs(model, allExprs);

        int currentNodeIndex = allExprs.IndexOf(node);

        // A check counts as earlier when its pre-order index is below the node's index within the
        // outermost chain.
        return nullCheckExprs.Any(p => IsExprInNullCheckExpr(model, node, p) && allExprs.IndexOf(p) < currentNodeIndex);
    }

    private BinaryExpressionSyntax? UpToTopBinary(SyntaxNode? node)
    {
        // The first loop finds the nearest binary ancestor of the node.
        while (node is not null && node is not BinaryExpressionSyntax)
        {
            node = node.Parent;
        }

        if (node is null)
        {
            return null;
        }

        // The second loop climbs through directly nested binaries and through parentheses that
        // wrap a binary operand. In a && (b || c), that climb lifts c to the whole && expression.
        while (node.Parent is BinaryExpressionSyntax ||
               node.Parent is ParenthesizedExpressionSyntax && node.Parent.Parent is BinaryExpressionSyntax)
        {
            node = node.Parent;
        }

        return node as BinaryExpressionSyntax;
    }

    private bool IsMemberCheckForNull(
        SemanticModelAdapter model,
        ExpressionSyntax node,
        string nullCheckMethodName
    )
    {
        MemberAccessExpressionSyntax? memberAccessExpr = null;

        if (node.IsKind(SyntaxKind.InvocationExpression))
        {
            memberAccessExpr = (node as InvocationExpressionSyntax).Expression
                    is MemberAccessExpressionSyntax
                    maes
                ? maes
                : null;
        }
        else if (node.IsKind(SyntaxKind.SimpleMemberAccessExpression))
        {
            memberAccessExpr = node as MemberAccessExpressionSyntax;
        }

        if (memberAccessExpr is null)
        {
            return false;
        }

        string? currentMethodName = memberAccessExpr.Name.ToString();

        if (nullCheckMethodName == "HasValue" && currentMethodName == "HasValue")
        {
            // p.HasValue() is a method call rather than the Nullable property, so it is not
            // treated as a null check.
            if (node.Parent.IsKind(SyntaxKind.InvocationExpression))
            {
                return false;
            }

            ISymbol? symbol = model.GetTypeSymbol(memberAccessExpr.Expression);
            if (symbol is null)
            {
                return false;
            }

            // Only the type's simple name is compared, so any type named Nullable passes this
            // test.
            return symbol.Name == "Nullable";
        }

        return currentMethodName == nullCheckMethodName;
    }
}
