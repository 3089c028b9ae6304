using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;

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

        var walker = new UsageAnalysisWalker(model, firstNode, firstNode, lastNode, new List<SyntaxNode>(), options);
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

        var walker = new UsageAnalysisWalker(model, node, null, null, new List<SyntaxNode>(), options);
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

        var walker = new UsageAnalysisWalker(model, node, node, null, new List<SyntaxNode>(), options);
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
