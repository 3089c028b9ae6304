/*
 * Reports a variable that is dereferenced with plain member or element access when the same
 * variable is also accessed with the null-conditional operator. There are two paths. A member or
 * element access asks the virtual-value tracker whether its receiver is in the NullCondition
 * state, then cites the latest earlier conditional access on that variable. A conditional access
 * scans its full expression for unconditional accesses to the same variable. Both paths skip
 * volatile or cross-thread-dependent receivers, nameof operands and null-forgiven values, and each
 * report points at both the dereference and the conditional access.
 */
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

public class V3042CSharpRule :
    ISingleErrorCodeRule,
    IVisitMemberAccessExpressionRule,
    IVisitElementAccessExpressionRule,
    IVisitConditionalAccessExpressionRule
{
    public const string errorCode = "V3042";

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    public string ErrorCode => errorCode;

    public uint Level => 1;

    public uint CWEId => 476;

    public void VisitMemberAccessExpression(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        MemberAccessExpressionSyntax node,
        AnalysisResults results)
    {
        // Nullable members and extension method calls are excluded, since an extension method
        // receives its receiver as an argument rather than dereferencing it.
        if (TypeUtils.IsNullableMemberOrExtensionMethod(model, node))
            return;

        ApplyRuleV3042(model, visitInfo, node.Expression, results);
    }

    public void VisitElementAccessExpression(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ElementAccessExpressionSyntax node,
        AnalysisResults results)
    {
        ApplyRuleV3042(model, visitInfo, node.Expression, results);
    }

    /// <summary>
    /// Reports only when the tracked state is NullCondition, the receiver is not written with the
    /// null-forgiving operator, and its value is not marked null-suppressed.
    /// </summary>
    private void ApplyRuleV3042(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ExpressionSyntax expression,
        AnalysisResults results)
    {
        if (expression.IsInsideNameof())
            return;

        if (IsVolatile(model, expression))
            return;

        // The tracked value is taken relative to the enclosing container from visitInfo, so the
        // state reflects flow up to this expression.
        var value = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, expression, true);

        if (value.State == VirtualState.NullCondition &&
            !expression.IsKind(SyntaxKind.SuppressNullableWarningExpression) &&
            !value.IsNullSuppressedValue(false))
        {
            var lastConditionalAccess = expression
                .UpToDeclaration()?
                .DescendantNodes()
                .OfType<ConditionalAccessExpressionSyntax>()
                .Where(cae => cae.GetLineNumber() <= expression.GetLineNumber())
                .Where(cae => SyntaxNodeUtils.AreNodesTheSameVariable(model, cae.Expression, expression))
                .OrderByDescending(cae => cae.GetLineNumber())
                .FirstOrDefault();

            // Without a matching conditional access in the enclosing declaration there is nothing
            // to point at, so no report is made.
            if (lastConditionalAccess is null)
                return;

            results.AppendError(
                this,
                new List<SyntaxNode> { expression, lastConditionalAccess.Expression },
                AnalyzerResources.V3042Message,
                string.Format(
                    AnalyzerResources.V3042VerboseMessage,
                    expression.GetNormalizedText()));
        }
    }


    public void VisitConditionalAccessExpression(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ConditionalAccessExpressionSyntax node,
        AnalysisResults results)
    {
        if (IsCheckedBySwitchExpression(node))
            return;

        if (IsVolatile(model, node.Expression))
            return;

        var block = node.GetFullExpression();

        // Gathers the receivers of every member and element access in the full expression that
        // match the conditional receiver. If the block is null, the whole chain yields null and
        // the check below ends the visit.
        var nodes = block?.DescendantNodesAndSelf()
            .OfType<MemberAccessExpressionSyntax>()
            .Where(memberAccess =>
                SyntaxNodeUtils.AreNodesTheSameVariable(
                    model,
                    memberAccess.Expression,
                    node.Expression,
                    SyntaxNodeUtils.NodesComparrisonOptions.CompareStructConditionalAccessAndMemberAccess)
                && !memberAccess.IsInsideNameof()
                && !TypeUtils.IsNullableMemberOrExtensionMethod(model, memberAccess))
            .Select(memberAccess => memberAccess.Expression)
            .Concat(block?.DescendantNodesAndSelf()
                .OfType<ElementAccessExpressionSyntax>()
                .Where(elementAccess =>
                    SyntaxNodeUtils.AreNodesTheSameVariable(
                        model,
                        elementAccess.Expression,
                        node.Expression,
                        SyntaxNodeUtils.NodesComparrisonOptions.CompareStructConditionalAccessAndMemberAccess)
                    && !elementAccess.IsInsideNameof())
                .Select(elementAccess => elementAccess.Expression) ?? Enumerable.Empty<ExpressionSyntax>())
            .ToList();

        if (nodes is null)
            return;

        foreach (var expression in nodes)
        {
            // A candidate nested inside a conditional access on the same variable is already
            // guarded. The first such candidate ends the whole loop, not just that iteration.
            if (IsCheckConditionalNull(model, expression, node))
                return;

            var value = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, expression, true);

            // A value known to be set and non-null cannot fail here.
            if (value.State == VirtualState.Set &&
                value.IsNull == false)
            {
                continue;
            }

            // The Empty state means nothing is known about the value, so it is not reported.
            if (value.State != VirtualState.Empty &&
                !expression.IsKind(SyntaxKind.SuppressNullableWarningExpression) &&
                !value.IsNullSuppressedValue(false))
            {
                results.AppendError(
                    this,
                    new List<SyntaxNode> { expression, node.Expression },
                    AnalyzerResources.V3042Message,
                    string.Format(
                        AnalyzerResources.V3042VerboseMessage,
                        expression.GetNormalizedText()));
            }
        }
    }

    /// <summary>
    /// Climbs through expression parents. It returns true when the conditional access, or an
    /// expression wrapping it, is the governing expression of a switch expression, as in x?.Kind
    /// switch { null =&gt; 0, _ =&gt; 1 }.
    /// </summary>
    private bool IsCheckedBySwitchExpression(ExpressionSyntax node)
    {
        var exprSyntax = node.Parent as ExpressionSyntax;
        while (exprSyntax is not null)
        {
            if (exprSyntax is SwitchExpressionSyntax switchExpr &&
                switchExpr.GoverningExpression == node)
            {
                return true;
            }

            // The node moves up with each step, so the comparison always uses the child of the
            // current parent.
            node = exprSyntax;
            exprSyntax = exprSyntax.Parent as ExpressionSyntax;
        }
        return false;
    }

    /// <summary>
    /// Walks every ancestor up to the root, not just expressions, looking for a conditional access
    /// whose receiver is the same variable as the visited one.
    /// </summary>
    private static bool IsCheckConditionalNull(
        SemanticModelAdapter model,
        SyntaxNode accessExpression,
        ConditionalAccessExpressionSyntax node)
    {
        while (accessExpression.Parent is not null)
        {
            if (accessExpression.Parent is ConditionalAccessExpressionSyntax caExpr &&
                SyntaxNodeUtils.AreNodesTheSameVariable(model, node.Expression, caExpr.Expression))
            {
                return true;
            }

            accessExpression = accessExpression.Parent;
        }
        return false;
    }

    /// <summary>
    /// A cross-thread-dependent or volatile member can change between reads, so flow-based nullness
    /// does not apply to it. An unresolved symbol counts as not volatile.
    /// </summary>
    private static bool IsVolatile(SemanticModelAdapter model, ExpressionSyntax expression)
    {
        var symbol = model.GetSymbol(expression);

        if (symbol is null)
            return false;

        if (symbol is IPropertySymbol propertySymbol)
        {
            var propertyAnnotation = model.GetPropertyAnnotation(propertySymbol);

            if (propertyAnnotation is not null &&
                propertyAnnotation.IsCrossThreadDependent)
            {
                return true;
            }

            return TypeUtils.IsVolatileProperty(symbol);
        }

        return TypeUtils.IsVolatileField(symbol);
    }
}
