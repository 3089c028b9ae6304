using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Core.Utils;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

public static partial class SyntaxNodeUtils
{
    /// <summary>
    /// Whether the variable of firstNode is left alone (per the options: not read, not written)
    /// in the code after firstNode up to lastNode: true when it is, false when a use is found,
    /// null when a call or property on the object may change it out of view. With
    /// requireLastNode, a walk that never reaches lastNode gives null.
    /// </summary>
    public static bool? AnalyzeUsageBetween(this SemanticModelAdapter model, SyntaxNode firstNode, SyntaxNode lastNode,
        UsageAnalysisOptions options, NodesComparrisonOptions comparisonOptions = NodesComparrisonOptions.CompareByValueAlways,
        bool requireLastNode = false)
    {
        if (firstNode is null || lastNode is null)
        {
            return null;
        }

        var root = firstNode.Parent;
        while (root is not null && !root.Contains(lastNode))
        {
            root = root.Parent;
        }

        if (root is null)
        {
            return null;
        }

        var walker = new UsageAnalysisWalker(model, firstNode, firstNode, lastNode, GetKeyNodes(firstNode), options);
        WalkAfter(walker, root, firstNode);
        if (requireLastNode && !walker.IsFindLastNode)
        {
            return null;
        }

        return GetUsageResult(walker);
    }

    /// <summary>
    /// Whether the variable of node is left alone (per the options) in the whole block, as
    /// AnalyzeUsageBetween tells it; changeSite is the innermost node where a use was found.
    /// </summary>
    public static bool? AnalyzeUsageValueInBlock(this SemanticModelAdapter model, SyntaxNode node, SyntaxNode block, out SyntaxNode? changeSite,
        UsageAnalysisOptions options)
    {
        changeSite = null;
        if (node is null || block is null)
        {
            return null;
        }

        var walker = new UsageAnalysisWalker(model, node, null, null, GetKeyNodes(node), options);
        walker.Visit(block);
        changeSite = walker.ValueChangeSite;
        return GetUsageResult(walker);
    }

    /// <summary>
    /// Whether the variable of node is left alone (per the options) in the part of the block
    /// after node, as AnalyzeUsageBetween tells it.
    /// </summary>
    public static bool? AnalyzeUsageInBlockAfterValue(this SemanticModelAdapter model, SyntaxNode node, SyntaxNode block, UsageAnalysisOptions options)
    {
        if (node is null || block is null)
        {
            return null;
        }

        var walker = new UsageAnalysisWalker(model, node, node, null, GetKeyNodes(node), options);
        if (block.Contains(node))
        {
            WalkAfter(walker, block, node);
        }
        else if (block.SpanStart >= node.Span.End)
        {
            walker.Visit(block);
        }

        return GetUsageResult(walker);
    }

    /// <summary>
    /// Whether the variables that lastNode reads keep their values from firstNode up to lastNode,
    /// as the declaration info of the enclosing member tells it: false when one of them may be
    /// reassigned there (an assignment, an increment, a ref or out argument, a library call on
    /// it, or a call of a member of the source that changes it), and when lastNode is missing.
    /// </summary>
    public static bool AnalyzeUsageBetweenWithInfoDeclaration(SemanticModelAdapter model, SyntaxNode firstNode, SyntaxNode lastNode)
    {
        if (firstNode is null || lastNode is null)
        {
            return false;
        }

        var changes = firstNode.GetInfoOfContainingDeclaration(model).ChangePositionsOfDependencies;
        foreach (var name in lastNode.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>())
        {
            // Only the values that lastNode reads matter: a plain assignment target or an out
            // argument there is written, not read.
            var target = name.Parent is MemberAccessExpressionSyntax access && access.Name == name ? (ExpressionSyntax)access : name;
            if (target.Parent is AssignmentExpressionSyntax { RawKind: (int)SyntaxKind.SimpleAssignmentExpression } assignment && assignment.Left == target ||
                target.Parent is ArgumentSyntax argument && argument.RefKindKeyword.IsKind(SyntaxKind.OutKeyword))
            {
                continue;
            }

            if (model.GetSymbol(name) is not { } symbol || !changes.TryGetValue(symbol, out var positions))
            {
                continue;
            }

            if (positions.Any(position => (position.Item3 & ValueChangeFlags.PotentialReassignment) != 0 &&
                                          position.Item1.SyntaxTree == firstNode.SyntaxTree &&
                                          position.Item1.Span.Start >= firstNode.SpanStart &&
                                          position.Item1.Span.Start < lastNode.SpanStart))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The nodes whose writes change the value of node: node itself and, for an expression, the
    /// accesses and names it is built from (for "a.b[i]": "a.b", "a" and "i").
    /// </summary>
    private static List<SyntaxNode> GetKeyNodes(SyntaxNode node)
    {
        var keyNodes = new List<SyntaxNode> { node };
        if (node is ExpressionSyntax)
        {
            var walker = new ExpressionWalkerForEqualValues();
            walker.Visit(node);
            keyNodes.AddRange(walker.KeyNodes.Where(keyNode => keyNode != node));
        }

        return keyNodes;
    }

    private static bool? GetUsageResult(UsageAnalysisWalker walker)
        => walker.IsChangedValue ? false : walker.MaybeTrue ? true : null;

    /// <summary>
    /// Visits the parts of node that come after start, in source order, down to start itself.
    /// </summary>
    private static void WalkAfter(UsageAnalysisWalker walker, SyntaxNode node, SyntaxNode start)
    {
        foreach (var child in node.ChildNodes())
        {
            if (walker.IsFindLastNode || walker.IsChangedValue)
            {
                return;
            }

            if (child.Span.End <= start.SpanStart)
            {
                continue;
            }

            if (child != start && child.Contains(start))
            {
                WalkAfter(walker, child, start);
            }
            else if (child != start)
            {
                walker.Visit(child);
            }
        }
    }
}
