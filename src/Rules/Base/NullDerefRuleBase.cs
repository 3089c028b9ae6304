/*
 * Extension helpers for null-dereference rules that decide whether an access is separated from a
 * contract or condition node by a branching construct, and whether a member access resolves to an
 * extension method whose receiver need not be reported. Both connection checks go through
 * AreConnectedNodes. IsExtension builds its own virtual-value finder and evaluator for the
 * enclosing invocation.
 */
#nullable enable
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FindSymbols;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Rules.Base;

public static class NullDerefRuleBase
{
    public static bool CheckConnectedVariablesException(this ReferenceVirtualValue virtualValue,
                                                        SyntaxNode node,
                                                        bool checkPotentialNullOnly = true)
    {
        if (virtualValue == null || node == null || virtualValue.ContractExpression == null)
        {
            return false;
        }

        // With the default flag, a value known to be definitely null is rejected here, so only
        // potentially null values reach the connection test.
        if (checkPotentialNullOnly && virtualValue.IsNull == true)
        {
            return false;
        }

        // Contracts of the Invocation kind never count as connected, whatever the syntax layout.
        return virtualValue.ContractType != ContractType.Invocation && AreConnectedNodes(node, virtualValue.ContractExpression);
    }

    public static bool
        CheckNullableSuppressedAndConnectedVariables(this ReferenceVirtualValue virtualValue, SyntaxNode conditionNode, SyntaxNode accessNode)
    {
        if (virtualValue == null || conditionNode == null || accessNode == null)
        {
            return false;
        }

        // A plain member access qualifies on its own; any other access node qualifies only when
        // the value is null-suppressed.
        return (accessNode.IsKind(SyntaxKind.SimpleMemberAccessExpression) || virtualValue.IsNullSuppressedValue(false)) &&
            AreConnectedNodes(accessNode, conditionNode);
    }

    private static bool AreConnectedNodes(SyntaxNode accessNode, SyntaxNode contractNode)
    {
        if (accessNode == null || contractNode == null)
        {
            return false;
        }

        // True when some ancestor of the access is an if statement, or a conditional expression,
        // for loop or foreach whose condition or collection does not hold the access, and that
        // ancestor does not enclose the contract node; a for loop without a condition never
        // matches.
        return accessNode.Ancestors()
            .Any(anc => (anc is IfStatementSyntax ||
                            anc is ConditionalExpressionSyntax { Condition: { } conditionExpr } &&
                            !conditionExpr.Contains(accessNode) ||
                            anc is ForStatementSyntax { Condition: { } forCondition } &&
                            forCondition.Contains(accessNode) == false ||
                            anc is ForEachStatementSyntax { Expression: var collectionExpr } &&
                            collectionExpr.Contains(accessNode) == false) &&
                            !anc.Contains(contractNode));
    }

    public static bool IsExtension(SemanticModelAdapter model, VisitInfo visitInfo, MemberAccessExpressionSyntax node,
                                   out ReferenceVirtualValue? thisArgumentVal)
    {
        thisArgumentVal = null;
        if (TypeUtils.IsExtensionMethod(model, node))
        {
            // An extension member that is not invoked, such as a method group, counts as an
            // extension with no receiver value.
            if (node.Parent is not InvocationExpressionSyntax invocation)
            {
                return true;
            }
            var vvFinder = VirtualValuesFinder.Create(model, visitInfo.ParentContainer!,
                invocation, visitInfo.ParentContainer!.Walker.TimeoutAndGlobalCancellationToken);
            var vvEvaluator = new VirtualValuesEvaluator(model, invocation, vvFinder.GetVirtualValuesContainer(invocation));

            var annotatedVars = vvEvaluator.GetAnnotatedVariables(invocation);

            // The receiver value is taken from the annotated reference variable whose node is the
            // member access's expression; it stays null when none matches.
            thisArgumentVal = annotatedVars.OfType<ReferenceVariable>()
                .FirstOrDefault(annotatedVar => annotatedVar.Node == node.Expression)?.Value;

            // Returns false only when the receiver is null or potentially null and carries a
            // Dereference annotation at that expression; thisArgumentVal keeps the found value in
            // that case too.
            if (thisArgumentVal?.IsNullOrPotentialNull != true ||
                !thisArgumentVal.ContainsAnnotation(UtilizationEventType.Dereference, node.Expression))
            {
                return true;
            }
        }
        return false;
    }
}
